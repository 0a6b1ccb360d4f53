/*
 * Starts a fresh server, then checks /api/info and the UDP discovery reply against each other. The
 * probe must show the product name and needsSetup true, and the database file must exist in the
 * data folder. The reply to a discovery datagram must carry the same server id and certificate
 * hash, plus the HTTPS port.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace SolroTix.Server.Tests;

public class StartTests
{
    [Fact]
    public async Task Start_serves_the_probe_and_answers_lan_discovery()
    {
        await using var server = await TestServer.StartAsync();
        var info = await server.Anonymous.GetFromJsonAsync<JsonElement>("/api/info");
        Assert.Equal("solrotix", info.GetProperty("product").GetString());
        Assert.True(info.GetProperty("needsSetup").GetBoolean());
        Assert.True(File.Exists(Path.Combine(server.DataDir, "solrotix.db")));

        using var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.Client.ReceiveTimeout = 2000;
        JsonElement reply = default;
        // A datagram may be lost or the listener may not be up yet, so each try sends again and
        // waits up to a second for the answer.
        await TestServer.Until(async () =>
        {
            await udp.SendAsync(Encoding.UTF8.GetBytes("SOLROTIX_DISCOVER"), new IPEndPoint(IPAddress.Loopback, server.DiscoveryPort));
            using var cts = new CancellationTokenSource(1000);
            try { reply = JsonDocument.Parse((await udp.ReceiveAsync(cts.Token)).Buffer).RootElement; return true; }
            catch (OperationCanceledException) { return false; }
        }, 20, "a discovery reply");
        Assert.Equal(info.GetProperty("serverId").GetString(), reply.GetProperty("serverId").GetString());
        Assert.Equal(server.HttpsPort, reply.GetProperty("httpsPort").GetInt32());
        Assert.Equal(info.GetProperty("certSha256").GetString(), reply.GetProperty("certSha256").GetString());
    }
}
