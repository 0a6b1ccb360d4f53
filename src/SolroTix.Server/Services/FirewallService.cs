using System.Diagnostics;
using SolroTix.Server.Infrastructure;

namespace SolroTix.Server.Services;

/// <summary>Admin status for the firewall rule the program uses on Windows.</summary>
public sealed class FirewallStatus
{
    public volatile bool Ok;
    public volatile string Message = L.T("srv.fwNotChecked");
}

/// <summary>
/// Opens the Windows Firewall for the server's HTTPS port (TCP) and the discovery port (UDP) using netsh,
/// either for private and domain networks only or for any network, depending on the settings.
/// </summary>
public sealed class FirewallService : BackgroundService
{
    private SettingsStore _settings;
    private RuntimeInfo _runtime;
    private FirewallStatus _status;
    private ILogger<FirewallService> _log;

    private const string HttpsRule = "SolroTix HTTPS";
    private const string DiscoveryRule = "SolroTix Discovery";

    public FirewallService(SettingsStore settings, RuntimeInfo runtime, FirewallStatus status,
        ILogger<FirewallService> log)
    {
        _settings = settings; _runtime = runtime; _status = status; _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            _status.Message = L.T("srv.fwNotWindows");
            return;
        }

        string? applied = null;
        while (!stoppingToken.IsCancellationRequested)
        {
            var s = _settings.Current;
            var change = _settings.ChangeToken;
            // Re-write the rules when the policy or a port changes.
            var wanted = $"{s.AllowForeignNetworks}|{_runtime.HttpsPort}|{s.DiscoveryPort}";
            if (wanted != applied)
            {
                var done = await Apply(s.AllowForeignNetworks, _runtime.HttpsPort, s.DiscoveryPort, stoppingToken);
                if (done) applied = wanted;
            }

            try
            {
                // Until the rules are in place, retry every 10 minutes; otherwise wait for a settings change.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, change);
                await Task.Delay(applied == wanted ? Timeout.InfiniteTimeSpan : TimeSpan.FromMinutes(10), cts.Token);
            }
            catch (OperationCanceledException) { /* settings changed or shutting down */ }
        }
    }

    private async Task<bool> Apply(bool anyNetwork, int httpsPort, int discoveryPort, CancellationToken ct)
    {
        var profile = anyNetwork ? "any" : "private,domain";
        var ok = await Rule(HttpsRule, "TCP", httpsPort, profile, ct)
              && await Rule(DiscoveryRule, "UDP", discoveryPort, profile, ct);
        if (ok)
        {
            _status.Ok = true;
            _status.Message = anyNetwork ? L.T("srv.fwAnyNetwork") : L.T("srv.fwPrivateOnly");
            _log.LogInformation("Firewall: ports {Https}/TCP and {Disc}/UDP open for networks: {Profile}",
                httpsPort, discoveryPort, profile);
        }
        else
        {
            _status.Ok = false;
            _status.Message = L.T("srv.fwFailed");
        }
        return ok;
    }

    private async Task<bool> Rule(string name, string protocol, int port, string profile, CancellationToken ct)
    {
        // Delete first (ignoring the result, the rule may not exist yet), then add it fresh.
        await Netsh(ct, "advfirewall", "firewall", "delete", "rule", "name=" + name);
        var (code, output) = await Netsh(ct,
            "advfirewall", "firewall", "add", "rule",
            "name=" + name, "dir=in", "action=allow",
            "protocol=" + protocol, "localport=" + port,
            "profile=" + profile);
        if (code != 0) _log.LogWarning("Firewall: could not create rule {Name}: {Output}", name, output.Trim());
        return code == 0;
    }

    private static async Task<(int Code, string Output)> Netsh(CancellationToken ct, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh")
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            var output = await p.StandardOutput.ReadToEndAsync(ct) + await p.StandardError.ReadToEndAsync(ct);
            await p.WaitForExitAsync(ct);
            return (p.ExitCode, output);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return (-1, e.Message);
        }
    }
}
