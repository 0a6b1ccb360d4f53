/*
 * Tests the tunnel in two ways. The first drives the admin tunnel API of a running server: it
 * checks bad entries, saves valid ones and reads them back from settings.json and from the API,
 * where the status stays off on the Free plan. The second builds TunnelService inside the test
 * process from a small service container, copies the frpc program from stubs/ to the place the
 * service looks, runs the "own" route directly, and checks that bytes sent to the remote port
 * arrive at a local listener taking the part of the HTTPS port. Cancelling the token then ends the
 * route.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SolroTix.Server.Infrastructure;
using SolroTix.Server.Services;
using Xunit;

namespace SolroTix.Server.Tests;

public sealed class TunnelTests
{
    [Fact]
    public async Task TunnelSettingsAreCheckedSavedAndStayOffOnFree()
    {
        await using var server = await TestServer.StartAsync();
        var admin = await server.AdminAsync();
        var remotePort = TestServer.FreePort();
        // Only the address, remote port and token vary; serverPort stays 7000 in every request.
        object Body(string addr, int remote, string token) =>
            new { enabled = true, serverAddr = addr, serverPort = 7000, token, remotePort = remote };

        // Refused in turn: a value that is not a host name, a URL with no host, and remote port
        // 80, while 7443 and a freely picked port are accepted.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/tunnel", Body("not a host", remotePort, "secret"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/tunnel", Body("http://", remotePort, "secret"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/tunnel", Body("127.0.0.1", 80, "secret"))).StatusCode);
        (await admin.PutAsJsonAsync("/api/admin/tunnel", Body("127.0.0.1", 7443, "secret"))).EnsureSuccessStatusCode();
        // Left empty, the token saved before is kept.
        (await admin.PutAsJsonAsync("/api/admin/tunnel", Body("127.0.0.1", remotePort, ""))).EnsureSuccessStatusCode();

        // The file uses the settings' property names ("Tunnel", "Token"), unlike the camelCase
        // names of the API.
        var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(server.DataDir, "settings.json"))).RootElement.GetProperty("Tunnel");
        Assert.Equal("secret", saved.GetProperty("Token").GetString());
        var t = await admin.GetFromJsonAsync<JsonElement>("/api/admin/tunnel");
        Assert.True(t.GetProperty("enabled").GetBoolean());
        // The API reports only that a token exists, never the token itself.
        Assert.True(t.GetProperty("hasToken").GetBoolean());
        Assert.Equal(remotePort, t.GetProperty("remotePort").GetInt32());
        // Built from the server address and the remote port, with https.
        Assert.Equal($"https://127.0.0.1:{remotePort}", t.GetProperty("publicUrl").GetString());
        // Off although enabled, because the plan is Free.
        Assert.Equal("off", t.GetProperty("status").GetProperty("state").GetString());
    }

    [Fact]
    public async Task OwnServerRouteRunsFrpcAndForwardsTheRemotePort()
    {
        // frpc is looked for beside the program: here, the tests' own folder.
        File.Copy(Path.Combine(TestServer.RepoRoot, "stubs", "frpc"), TunnelService.FrpcPath, overwrite: true);
        // Gives the copy the user execute bit so it can be started; Windows has no such file mode.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(TunnelService.FrpcPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Takes the part of the server's HTTPS port; its port goes to RuntimeInfo as the second
        // value, where forwarded traffic must arrive.
        using var https = new TcpListener(IPAddress.Loopback, 0);
        https.Start();
        var tunnel = new TunnelSettings { Enabled = true, ServerAddr = "127.0.0.1", Token = "secret", RemotePort = TestServer.FreePort() };

        // Its own data folder for AppPaths, deleted only when the test reaches the end.
        var data = Directory.CreateTempSubdirectory("solrotix-tunnel-").FullName;
        await using var services = new ServiceCollection().AddLogging().AddHttpClient()
            .AddSingleton(new AppPaths(data)).AddSingleton<SettingsStore>().AddSingleton<TunnelStatus>().AddSingleton<LicenseService>()
            .AddSingleton(new RuntimeInfo(0, ((IPEndPoint)https.LocalEndpoint).Port, DateTime.UtcNow))
            .BuildServiceProvider();
        // The plan is Free, so the route is started directly.
        Assert.False(services.GetRequiredService<LicenseService>().Current.OwnVpsAllowed);
        // Built with constructor arguments taken from the container, without registering
        // TunnelService itself.
        var tunnels = ActivatorUtilities.CreateInstance<TunnelService>(services);
        var status = services.GetRequiredService<TunnelStatus>();

        using var stop = new CancellationTokenSource();
        // The route's task is kept and not awaited, since it keeps running until the token is
        // cancelled.
        var run = tunnels.RunRoute("own", tunnel.ServerAddr, tunnel.ServerPort, tunnel.Token, tunnel.RemotePort, tunnel.PublicUrl, stop.Token);
        await TestServer.Until(() => Task.FromResult(status.State == "up"), 20, "the tunnel to come up");
        Assert.Equal(tunnel.PublicUrl, status.Url);

        using var client = new TcpClient();
        // Four bytes written to the remote port on the loopback address must reach the listener
        // within 10 s, matching the four-byte buffer.
        await client.ConnectAsync(IPAddress.Loopback, tunnel.RemotePort);
        await client.GetStream().WriteAsync("ping"u8.ToArray());
        using var reached = await https.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var buffer = new byte[4];
        await reached.GetStream().ReadExactlyAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("ping"u8.ToArray(), buffer);

        stop.Cancel();
        // Cancelling must end the route with OperationCanceledException or a type derived from it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Directory.Delete(data, true);
    }
}
