namespace SolroTix.Server.Services;

/// <summary>
/// One read of the license plus whether its signature was good, when it was last checked,
/// and why the last check failed
/// </summary>
public sealed record LicenseState(LicenseData Data, bool Signed, DateTime? LastCheck, string? LastError) {
	public string? ExpiredPlan { get; init; }
	/// <summary>
	/// "none" when no mode was picked and remote access was never granted
	/// </summary>
	public string RemoteMode => this.Data.Remote ?? (this.Data.RemoteUntil is not null ? (this.Data.OwnVps ? "both" : "relay") : "none");
	/// <summary>
	/// Always false once RemoteUntil passes, no matter what remote says
	/// </summary>
	private bool RemoteOpen => this.Data.RemoteUntil is { } u && u > DateTime.UtcNow;
	public bool RemoteAllowed => this.RemoteOpen && this.RemoteMode != "none";
	/// <summary>
	/// The or combines patterns, so this reads as open and mode "own" or "both".
	/// </summary>
	public bool OwnRemoteAllowed => this.RemoteOpen && this.RemoteMode is "own" or "both";
	public bool OwnVpsAllowed => this.OwnRemoteAllowed;
	/// <summary>
	/// Returns the pass only while remote is open, the mode includes relay, and the pass itself has
	/// not expired.
	/// </summary>
	public RelayPass? RelayAllowed => this.RemoteOpen && this.RemoteMode is "relay" or "both" && this.Data.Relay is { } r && r.Exp > DateTime.UtcNow ? r : null;
}
