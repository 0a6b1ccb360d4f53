using SolroTix.Server.Services;

namespace SolroTix.Server.Infrastructure;

public sealed class ServerSettings
{
    public string ServerId { get; set; } = "";
    public string ServerName { get; set; } = "HomePhoto";
    // "" = language not chosen yet.
    public string Language { get; set; } = "";
    public int Port { get; set; } = 8765;
    // HTTPS listener (self-signed certificate). Clients pin the cert hash.
    public int HttpsPort { get; set; } = 8443;
    // Persistent tunnel for access outside the LAN.
    public TunnelSettings Tunnel { get; set; } = new();
    public bool DiscoveryEnabled { get; set; } = true;
    public bool AllowForeignNetworks { get; set; } = true;
    public int DiscoveryPort { get; set; } = 8766;
    public string StoragePath { get; set; } = "";
    public List<string> ExternalUrls { get; set; } = [];
    public int StaleUploadDays { get; set; } = 7;
    public string UpdateFolder { get; set; } = "";
    public List<string> TakeoutFolders { get; set; } = [];
    public string LicenseServer { get; set; } = "https://licensing.example";
    public string LicenseSecret { get; set; } = "";
    // UTC timestamp of the first successful license verification on this machine.
    public DateTime? LicenseFirstSeen { get; set; }
    /// <summary>Referral source.</summary>
    public string HeardFrom { get; set; }
    public bool LicenseOffline { get; set; }
    // The version of the running binary.
    public string RunningVersion { get; set; } = "";

    // A copy with its own lists and tunnel settings.
    public ServerSettings Clone()
    {
        // MemberwiseClone shares the lists and the tunnel object, so those are copied below. A
        // null TakeoutFolders becomes an empty list.
        var copy = (ServerSettings)MemberwiseClone();
        copy.ExternalUrls = new List<string>(ExternalUrls);
        copy.TakeoutFolders = new List<string>(TakeoutFolders ?? []);
        // `with { }` makes a shallow copy, so members nested inside the tunnel settings are still
        // shared.
        copy.Tunnel = Tunnel with { };
        return copy;
    }

    // Every way the client can be reached from outside the LAN: the active
    // relay, the persistent tunnel, then the configured direct addresses,
    // without duplicates.
    public List<string> AllExternalUrls()
    {
        var urls = new List<string>();
        // The relay URL is read from a static at call time, so the result can change between calls
        // with no setting changed.
        var active = TunnelService.ActiveRelayUrl;
        if (active is not null) urls.Add(active);
        if (Tunnel.IsConfigured) urls.Add(Tunnel.PublicUrl);
        // A configured URL that equals the relay or tunnel URL is not repeated.
        urls.AddRange(ExternalUrls.Where(u => !urls.Contains(u)));
        return urls;
    }
}
