/*
 * Runs the server program as its own dotnet process for integration tests, each instance with a
 * fresh temporary data folder, a settings.json and newly picked TCP and UDP ports, and waits until
 * /api/info answers. StartAsync makes a new instance for each attempt and tries again, up to three
 * attempts, when the process dies reporting an address already in use. The helpers then work on
 * that running process: Client and SignInAsync build HTTP clients, while AddUserAsync and OpenDb
 * write straight into the database the process reads. The licence server URL comes from one python
 * script started lazily and shared by the whole run, and DisposeAsync kills the process tree and
 * deletes the data folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using SolroTix.Server.Auth;
using SolroTix.Server.Data;
using SolroTix.Server.Infrastructure;

namespace SolroTix.Server.Tests;

// The real program, started as its README starts it, with a data folder and ports of its own.
// Its licence server is the refusing stand-in, so every test runs on Free.
public sealed class TestServer : IAsyncDisposable
{
    /// <summary>
    /// Computed once per test run from the compile-time path of this file.
    /// </summary>
    public static string RepoRoot { get; } = FindRoot();
    /// <summary>
    /// Created when the instance is constructed, so even an attempt that fails to start has a
    /// folder, which DisposeAsync removes.
    /// </summary>
    public string DataDir { get; } = Directory.CreateTempSubdirectory("solrotix-test-").FullName;
    public string StoragePath => Path.Combine(DataDir, "storage");
    /// <summary>
    /// Picked at construction by briefly binding port 0; the port is free but not reserved, which
    /// is why a start can still hit a clash.
    /// </summary>
    public int Port { get; } = FreePort();
    public int HttpsPort { get; } = FreePort();
    public int DiscoveryPort { get; } = FreeUdpPort();
    public HttpClient Anonymous { get; }
    public string Output => _output.ToString();
    /// <summary>
    /// True before any process has been started, since a null process counts as exited.
    /// </summary>
    public bool HasExited => _process?.HasExited ?? true;

    /// <summary>
    /// Filled from the stdout and stderr handlers, which can run on different threads, so every
    /// append takes a lock on it.
    /// </summary>
    private readonly System.Text.StringBuilder _output = new();
    private Process? _process;

    /// <summary>
    /// A client without a token, usable as soon as the instance exists, which the start-up poll
    /// relies on.
    /// </summary>
    private TestServer() => Anonymous = Client();

    public static async Task<TestServer> StartAsync(Action<ServerSettings>? configure = null,
        Action<AppDb>? seed = null, IDictionary<string, string>? env = null)
    {
        // A free port can be taken by another process before the server binds it: then again, on new ports.
        for (var attempt = 1; ; attempt++)
        {
            // A new instance per attempt, so a retry also gets new ports and a new data folder.
            var server = new TestServer();
            // The filter lets a clash on the third attempt, and any other exception at once, pass
            // to the caller.
            try { return await server.StartOnce(configure, seed, env); }
            catch (PortTakenException) when (attempt < 3) { await server.DisposeAsync(); }
        }
    }

    private sealed class PortTakenException(string message) : Exception(message);

    private async Task<TestServer> StartOnce(Action<ServerSettings>? configure,
        Action<AppDb>? seed, IDictionary<string, string>? env)
    {
        var server = this;
        // Defaults that tie the settings to this instance; configure runs afterwards, so a test
        // may override any of them.
        var settings = new ServerSettings
        {
            Port = server.Port, HttpsPort = server.HttpsPort, DiscoveryPort = server.DiscoveryPort,
            StoragePath = server.StoragePath, LicenseServer = LicenseServerUrl,
        };
        configure?.Invoke(settings);
        // Written into the folder that --data later hands to the program, before seeding and
        // before the process starts.
        File.WriteAllText(Path.Combine(server.DataDir, "settings.json"), JsonSerializer.Serialize(settings));
        // EnsureCreated builds the schema first, so seeded rows are already there when the program
        // opens the database.
        if (seed is not null)
        {
            using var db = server.OpenDb();
            db.Database.EnsureCreated();
            seed(db);
            db.SaveChanges();
        }

        // Both streams are redirected so they can be gathered into Output for failure messages and
        // log assertions.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(ServerDll);
        psi.ArgumentList.Add("--data");
        psi.ArgumentList.Add(server.DataDir);
        psi.Environment["HOME"] = server.DataDir;   // its Downloads folder is the test's own
        // Applied after HOME, so a test's own entries override it.
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        server._process = Process.Start(psi)!;
        server._process.OutputDataReceived += (_, e) => { lock (server._output) server._output.AppendLine(e.Data); };
        server._process.ErrorDataReceived += (_, e) => { lock (server._output) server._output.AppendLine(e.Data); };
        server._process.BeginOutputReadLine();
        server._process.BeginErrorReadLine();
        // Polls every 250 ms for up to 60 s; checking for an exit first makes a crash fail at once
        // with the output, and "address already in use" turns into the clash that triggers a
        // retry, while a refused connection just means not listening yet.
        await Until(async () =>
        {
            if (server._process.HasExited)
                throw server.Output.Contains("address already in use", StringComparison.OrdinalIgnoreCase)
                    ? new PortTakenException(server.Output) : new Exception("The server stopped:\n" + server.Output);
            try { return (await server.Anonymous.GetAsync("/api/info")).IsSuccessStatusCode; }
            catch (HttpRequestException) { return false; }
        }, 60, "the server to answer");
        return server;
    }

    public HttpClient Client(string? token = null)
    {
        // Plain HTTP on the loopback address and Port; HttpsPort is never used by these clients.
        var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}") };
        if (token is not null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// A separate context on the same data folder as the process; the caller disposes it.
    /// </summary>
    public AppDb OpenDb() => new(new AppPaths(DataDir));

    // An account put into the database the way the program stores one.
    public async Task<User> AddUserAsync(string username, bool isAdmin = false, string password = "secret1")
    {
        // Hashed through Passwords.Hash, with the folder name equal to the username and its
        // storage folder created, so the program can sign the account in and store files for it.
        using var db = OpenDb();
        var user = new User
        {
            Username = username, DisplayName = username, PasswordHash = Passwords.Hash(password),
            IsAdmin = isAdmin, FolderName = username, CreatedAt = DateTime.UtcNow,
        };
        db.Users.Add(user);
        await db.SaveChangesAsync();
        Directory.CreateDirectory(Path.Combine(StoragePath, username));
        return user;
    }

    public async Task<HttpClient> SignInAsync(string username, string password = "secret1")
    {
        // Every sign-in uses the same device name and kind, so repeated sign-ins by one user look
        // like one device signing in again.
        var res = await Anonymous.PostAsJsonAsync("/api/auth/login",
            new { username, password, deviceName = "test phone", kind = "android" });
        // Throws on a refused login, so a wrong password fails the test here.
        res.EnsureSuccessStatusCode();
        var body = await res.Content.ReadFromJsonAsync<JsonElement>();
        return Client(body.GetProperty("token").GetString());
    }

    /// <summary>
    /// Creates an administrator with the default password and returns a client signed in as it.
    /// </summary>
    public async Task<HttpClient> AdminAsync(string username = "admin")
    {
        await AddUserAsync(username, isAdmin: true);
        return await SignInAsync(username);
    }

    // The English text the server answers with (the key itself while the strings file lacks it).
    public static string En(string key, params object[] args)
    {
        // Reloads the strings from the checkout's src/wwwroot on every call, then formats the
        // entry with the arguments.
        L.Load(Path.Combine(RepoRoot, "src", "wwwroot"));
        return L.T(key, args);
    }

    /// <summary>
    /// The condition is checked before the deadline, so it runs at least once even for zero
    /// seconds; with 60 s it is tried about 240 times.
    /// </summary>
    public static async Task Until(Func<Task<bool>> condition, int seconds = 30, string what = "the condition")
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException($"Waited {seconds} s for {what}");
            await Task.Delay(250);
        }
    }

    public static int FreePort()
    {
        // Port 0 makes the system choose; disposing the listener frees the port again for the
        // server to bind.
        using var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        return ((IPEndPoint)tcp.LocalEndpoint).Port;
    }

    // Discovery listens on UDP, where a port free for TCP may be another test server's discovery port.
    private static int FreeUdpPort()
    {
        using var udp = new UdpClient(0);
        return ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
    }

    // A stand-in from stubs/, run with python3 until the test run ends.
    public static Process StartStub(string script, params string[] args)
    {
        // Needs python3 on the PATH; the script path is resolved from the checkout, not the build
        // output.
        var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(RepoRoot, "stubs", script));
        foreach (var a in args) psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        // Empty handlers still make the reads start, so the script's output is drained and cannot
        // fill the pipes.
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // Kills the script's whole process tree when the test run exits; errors while killing are
        // ignored.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { p.Kill(true); } catch { } };
        return p;
    }

    // The licence server stand-in: refuses everything. One for the whole run.
    public static string LicenseServerUrl => License.Value;
    /// <summary>
    /// The default Lazy mode runs this once even when tests ask for it concurrently; it blocks for
    /// up to 20 s until any HTTP reply comes back, since GetAsync only throws when nothing answers.
    /// </summary>
    private static readonly Lazy<string> License = new(() =>
    {
        var port = FreePort();
        StartStub("license-server.py", "--port", port.ToString());
        var url = $"http://127.0.0.1:{port}";
        Until(async () =>
        {
            try { using var c = new HttpClient(); await c.GetAsync(url); return true; }
            catch (HttpRequestException) { return false; }
        }, 20, "the licence stand-in").GetAwaiter().GetResult();
        return url;
    });

    /// <summary>
    /// A non-empty SOLROTIX_SERVER_DLL wins; otherwise the build configuration is taken from the
    /// test output folder, so a base directory of bin/Debug/net10.0/ yields
    /// src/bin/Debug/net10.0/SolroTix.Server.dll.
    /// </summary>
    private static string ServerDll => Environment.GetEnvironmentVariable("SOLROTIX_SERVER_DLL") is { Length: > 0 } dll
        ? dll
        : Path.Combine(RepoRoot, "src", "bin", new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name,
            "net10.0", "SolroTix.Server.dll");

    // The checkout this file was compiled from, wherever the build put its output.
    private static string FindRoot([System.Runtime.CompilerServices.CallerFilePath] string source = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", ".."));

    public async ValueTask DisposeAsync()
    {
        // Waits for the exit after killing, so the process no longer holds files in the data
        // folder when it is deleted.
        if (_process is { HasExited: false }) { _process.Kill(true); await _process.WaitForExitAsync(); }
        Anonymous.Dispose();
        // Deletion errors are ignored so disposal itself never fails a test.
        try { Directory.Delete(DataDir, true); } catch { }
    }
}
