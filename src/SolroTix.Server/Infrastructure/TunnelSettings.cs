namespace SolroTix.Server.Infrastructure;

// The optional outbound tunnel. Disabled by default, so nothing connects
// anywhere until someone chooses to.
public sealed record TunnelSettings
{
    public bool Enabled { get; set; }

    // Where the frp server (frps) is listening.
    public string ServerAddr { get; set; } = "";
    public int ServerPort { get; set; } = 7000;

    // The shared secret. Empty means not configured.
    public string Token { get; set; } = "";

    // The port the relay binds for this server.
    public int RemotePort { get; set; } = 7443;

    /// <summary>
    /// Only the switch, the address and the secret decide this. The ports always have values.
    /// </summary>
    public bool IsConfigured =>
        Enabled && !string.IsNullOrWhiteSpace(ServerAddr) && !string.IsNullOrWhiteSpace(Token);

    // Where the internet reaches this server once the tunnel is up.
    public string PublicUrl
    {
        get
        {
            var host = ServerAddr.Contains(':') ? $"[{ServerAddr}]" : ServerAddr;
            return $"https://{host}:{RemotePort}";
        }
    }
}
