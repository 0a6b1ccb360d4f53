/*
 * Listens for UDP datagrams whose trimmed UTF-8 text equals RequestText and answers each sender
 * with a JSON advert holding the server id, name, HTTP and HTTPS ports and certificate hash. Each
 * pass of the outer loop takes a fresh settings snapshot and binds a new socket to its discovery
 * port. While discovery is disabled it waits until settings change or the host stops. A socket
 * error is logged and retried after 30 seconds, or sooner if settings change.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SolroTix.Server.Infrastructure;

namespace SolroTix.Server.Services;

/// <summary>
/// The server answers a small UDP broadcast request on the configured discovery port. This is how the app discovers
/// the server on the LAN without the user typing an IP address.
/// </summary>
public sealed class DiscoveryService : BackgroundService
{
    public const string RequestText = "SOLROTIX_DISCOVER";
    private const int SioUdpConnReset = -1744830452; // SIO_UDP_CONNRESET (needed on Windows)

    private readonly SettingsStore _settings;
    private readonly RuntimeInfo _runtime;
    private readonly CertificateService _certs;
    private readonly ILogger<DiscoveryService> _log;

    public DiscoveryService(SettingsStore settings, RuntimeInfo runtime,
        CertificateService certs, ILogger<DiscoveryService> log)
    {
        _settings = settings; _runtime = runtime; _certs = certs; _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var s = _settings.Current;
            // Linking both tokens means either shutdown or a settings change cancels the idle wait
            // or the receive loop, so the next pass rebinds with the new port or enabled flag.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, _settings.ChangeToken);
            // With no delay given, Wait blocks until one of the linked tokens fires.
            if (!s.DiscoveryEnabled) { await Wait(cts.Token); continue; }

            try
            {
                using var udp = new UdpClient(AddressFamily.InterNetwork);
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // On Windows, an ICMP port-unreachable reply to an earlier send would otherwise
                // make a later receive throw. That would drop the socket into the 30-second retry
                // path.
                if (OperatingSystem.IsWindows()) udp.Client.IOControl(SioUdpConnReset, new byte[] { 0 }, null);
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, s.DiscoveryPort));
                udp.EnableBroadcast = true;
                _log.LogInformation("LAN discovery: listening on UDP {Port}", s.DiscoveryPort);

                while (!cts.IsCancellationRequested)
                {
                    var result = await udp.ReceiveAsync(cts.Token);
                    // Trim tolerates trailing newlines or spaces from senders, and any other
                    // payload is ignored without a reply.
                    var msg = Encoding.UTF8.GetString(result.Buffer).Trim();
                    if (msg != RequestText) continue;
                    var advert = _settings.Current;
                    var reply = JsonSerializer.SerializeToUtf8Bytes(new
                    {
                        app = "solrotix",
                        serverId = advert.ServerId,
                        serverName = advert.ServerName,
                        port = _runtime.Port,
                        httpsPort = _runtime.HttpsPort,
                        certSha256 = _certs.CertSha256,
                        version = "0.18.3",
                    });
                    // The reply goes straight back to the address and port the request came from.
                    await udp.SendAsync(reply, result.RemoteEndPoint, cts.Token);
                }
            }
            catch (OperationCanceledException) { /* settings changed or shutting down */ }
            catch (SocketException e)
            {
                _log.LogWarning("LAN discovery does not work on UDP {Port}: {Message}", s.DiscoveryPort, e.Message);
                await Wait(cts.Token, TimeSpan.FromSeconds(30));
            }
        }
    }

    private static async Task Wait(CancellationToken ct, TimeSpan? delay = null)
    {
        // Swallowing the cancellation lets the outer loop recheck the stopping token instead of
        // faulting the service.
        try { await Task.Delay(delay ?? Timeout.InfiniteTimeSpan, ct); } catch (OperationCanceledException) { }
    }
}
