using System.Text.Json.Serialization;

namespace SolroTix.Server.Services;

/// <summary>
/// The payload of this machine's current license
/// </summary>
public sealed record LicenseData {
	/// <summary>
	/// Keys are short wire names; renaming a property is harmless, but changing a key stops
	/// existing payloads from reading. A missing v reads as 1.
	/// </summary>
	[JsonPropertyName("v")]
	public int V { get; init; } = 1;
	/// <summary>
	/// The id the license was issued for
	/// </summary>
	[JsonPropertyName("sid")]
	public string Sid { get; init; } = "";
	/// <summary>
	/// The install id of the machine the license was issued for
	/// </summary>
	[JsonPropertyName("machine")]
	public string Machine { get; init; } = "";
	/// <summary>
	/// A payload without plan or users reads as the free plan for one user.
	/// </summary>
	[JsonPropertyName("plan")]
	public string Plan { get; init; } = "free";
	/// <summary>
	/// The user count the plan allows
	/// </summary>
	[JsonPropertyName("users")]
	public int Users { get; init; } = 1;
	[JsonPropertyName("family")]
	public bool Family { get; init; }
	/// <summary>
	/// With no explicit remote mode, this turns an open RemoteUntil into "both" instead of "relay".
	/// </summary>
	[JsonPropertyName("own_vps")]
	public bool OwnVps { get; init; }
	/// <summary>
	/// Set once the account chose a remote mode
	/// </summary>
	[JsonPropertyName("remote")]
	public string? Remote { get; init; }
	/// <summary>
	/// The end of the paid period
	/// </summary>
	[JsonPropertyName("paid_until")]
	public DateTime? PaidUntil { get; init; }
	[JsonPropertyName("payment_issue")]
	public bool PaymentIssue { get; init; }
	/// <summary>
	/// The account the machine is bound to
	/// </summary>
	[JsonPropertyName("account")]
	public string? Account { get; init; }
	/// <summary>
	/// The end of remote access
	/// </summary>
	[JsonPropertyName("remote_until")]
	public DateTime? RemoteUntil { get; init; }
	[JsonPropertyName("move_available")]
	public string? MoveAvailable { get; init; }
	[JsonPropertyName("move_by_purchase")]
	public bool MoveByPurchase { get; init; }
	[JsonPropertyName("pending_payment")]
	public bool PendingPayment { get; init; }
	[JsonPropertyName("trial")]
	public bool Trial { get; init; }
	[JsonPropertyName("trial_until")]
	public DateTime? TrialUntil { get; init; }
	[JsonPropertyName("relay")]
	public RelayPass? Relay { get; init; }
	/// <summary>
	/// Not nullable, so a payload without iat reads as DateTime.MinValue.
	/// </summary>
	[JsonPropertyName("iat")]
	public DateTime Issued { get; init; }
	[JsonPropertyName("exp")]
	public DateTime? Expires { get; init; }
}

/// <summary>
/// The relay route carried in the license
/// </summary>
public sealed record RelayPass {
	[JsonPropertyName("addr")]
	public string Addr { get; init; } = "";
	[JsonPropertyName("bind_port")]
	public int BindPort { get; init; }
	[JsonPropertyName("remote_port")]
	public int RemotePort { get; init; }
	/// <summary>
	/// Checked separately from RemoteUntil; the relay is withheld once either has passed.
	/// </summary>
	[JsonPropertyName("exp")]
	public DateTime Exp { get; init; }
	[JsonPropertyName("sig")]
	public string Sig { get; init; } = "";
	[JsonPropertyName("url")]
	public string Url { get; init; } = "";
}
