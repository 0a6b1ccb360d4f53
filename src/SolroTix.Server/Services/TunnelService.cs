using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using SolroTix.Server.Infrastructure;

namespace SolroTix.Server.Services;

/// <summary>
/// Keeps frpc running for the route the licence allows: the own server from the settings when the plan
/// includes it, else the relay pass carried in the licence, else none. frpc forwards a port on the far
/// side to this server's HTTPS port.
/// </summary>
public sealed class TunnelService : BackgroundService
{
    private readonly SettingsStore _settings;
    private readonly LicenseService _license;
    private readonly TunnelStatus _status;
    private readonly AppPaths _paths;
    private readonly RuntimeInfo _runtime;
    private readonly ILogger<TunnelService> _log;

    private static volatile string? _activeRelayUrl;

    public TunnelService(SettingsStore settings, LicenseService license, TunnelStatus status, AppPaths paths,
        RuntimeInfo runtime, ILogger<TunnelService> log)
    {
        _settings = settings; _license = license; _status = status; _paths = paths; _runtime = runtime; _log = log;
    }

    // The relay's address while the relay route is up, so clients are told about it.
    public static string? ActiveRelayUrl => _activeRelayUrl;

    public static string FrpcPath => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "frpc.exe" : "frpc");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // The tokens are taken before the values, so a change in between still re-plans.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(
                stoppingToken, _settings.ChangeToken, _license.ChangeToken);
            var tunnel = _settings.Current.Tunnel;
            var license = _license.Current;
            try
            {
                if (tunnel.IsConfigured && license.OwnVpsAllowed)
                    await RunRoute("own", tunnel.ServerAddr, tunnel.ServerPort, tunnel.Token, tunnel.RemotePort,
                        tunnel.PublicUrl, cts.Token);
                else if (license.RelayAllowed is { } pass)
                    await RunRoute("relay", pass.Addr, pass.BindPort, pass.Sig, pass.RemotePort, pass.Url, cts.Token);
                else
                {
                    _status.SetRoute("", null);
                    _status.Set("off", tunnel.IsConfigured ? L.T("srv.tunnelNotInPlan") : L.T("srv.tunnelOff"));
                    await Task.Delay(Timeout.InfiniteTimeSpan, cts.Token);
                }
            }
            catch (OperationCanceledException) { /* settings or licence changed, or shutting down */ }
        }
    }

    // One route: writes frpc's configuration, runs frpc and reports what it says; frpc that exits
    // is started again after a pause, until the token ends the route.
    internal async Task RunRoute(string mode, string serverAddr, int serverPort, string token, int remotePort,
        string url, CancellationToken ct)
    {
        _status.SetRoute(mode, url);
        var config = Path.Combine(_paths.DataDir, "frpc.toml");
        // JSON string literals are valid TOML basic strings.
        File.WriteAllText(config, $"""
            serverAddr = {JsonSerializer.Serialize(serverAddr)}
            serverPort = {serverPort}
            auth.token = {JsonSerializer.Serialize(token)}

            [[proxies]]
            name = {JsonSerializer.Serialize("homephoto-" + _settings.Current.ServerId)}
            type = "tcp"
            localIP = "127.0.0.1"
            localPort = {_runtime.HttpsPort}
            remotePort = {remotePort}

            """);
        try
        {
            while (true)
            {
                if (!File.Exists(FrpcPath))
                    _status.Set("error", L.T("srv.frpcMissing", FrpcPath));
                else
                {
                    _status.Set("connecting", L.T("srv.tunnelConnecting", serverAddr, serverPort));
                    var lastWords = await RunFrpc(config, mode, url, ct);
                    _activeRelayUrl = null;
                    _log.LogWarning("Tunnel: frpc stopped: {Output}", lastWords);
                    _status.Set("error", L.T("srv.tunnelFailed", lastWords));
                }
                await Task.Delay(TimeSpan.FromSeconds(10), ct);
            }
        }
        finally
        {
            _activeRelayUrl = null;
        }
    }

    // Runs frpc until it exits and returns its last line.
    private async Task<string> RunFrpc(string config, string mode, string url, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(FrpcPath)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add(config);
        var last = "";
        using var p = new Process { StartInfo = psi };
        DataReceivedEventHandler line = (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            last = e.Data.Trim();
            if (!e.Data.Contains("start proxy success")) return;
            _log.LogInformation("Tunnel up: {Url}", url);
            if (mode == "relay") _activeRelayUrl = url;
            _status.Set("up", L.T("srv.tunnelUp", url));
        };
        p.OutputDataReceived += line;
        p.ErrorDataReceived += line;
        try { p.Start(); }
        catch (Win32Exception e) { return e.Message; }
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        try
        {
            await p.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            p.Kill(true);
            throw;
        }
        return last;
    }
}
