/*
 * Checks the first-run setup flow and the folder picker on a server with no account. Anonymous
 * callers may run setup and browse folders; over HTTPS, setup needs the code the server writes to
 * setup-code.txt in its data folder. Input checks come before the licence server call. Its refusal
 * leaves no account and the storage setting unchanged. Once an admin exists, setup returns 409 and
 * only admins may browse folders.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace SolroTix.Server.Tests;

public class SetupTests
{
    [Fact]
    public async Task Setup_checks_its_input_and_stops_at_the_licence_server_refusal()
    {
        await using var server = await TestServer.StartAsync();
        var setup = await server.Anonymous.GetFromJsonAsync<JsonElement>("/api/setup");
        Assert.True(setup.GetProperty("allowed").GetBoolean());
        // Before setup, the reported storage path is the server's default StoragePath.
        Assert.Equal(server.StoragePath, setup.GetProperty("storagePath").GetString());

        // A malformed address gets 400. A well-formed one reaches the mail step, which the licence
        // server refuses with 502.
        var mail = await server.Anonymous.PostAsJsonAsync("/api/setup/email-code", new { email = "owner" });
        Assert.Equal(HttpStatusCode.BadRequest, mail.StatusCode);
        mail = await server.Anonymous.PostAsJsonAsync("/api/setup/email-code", new { email = "owner@mail.example" });
        Assert.Equal(HttpStatusCode.BadGateway, mail.StatusCode);

        var good = new { username = "owner", password = "secret1", storagePath = Path.Combine(server.DataDir, "photos"),
            email = "owner@mail.example", emailCode = "123456" };
        // Each case breaks one field of an otherwise good body: a space in the name, a
        // five-character password, a relative storage path, or no email code. Each must get 400.
        foreach (var bad in new[] { good with { username = "a b" }, good with { password = "12345" },
                     good with { storagePath = "photos" }, good with { emailCode = "" } })
            Assert.Equal(HttpStatusCode.BadRequest, (await server.Anonymous.PostAsJsonAsync("/api/setup", bad)).StatusCode);

        // The licence server does not confirm the code: no account, and the storage setting is untouched.
        Assert.Equal(HttpStatusCode.BadGateway, (await server.Anonymous.PostAsJsonAsync("/api/setup", good)).StatusCode);
        // needsSetup stays true and the storage path is still the default, so the refused
        // confirmation changed nothing.
        Assert.True((await server.Anonymous.GetFromJsonAsync<JsonElement>("/api/info")).GetProperty("needsSetup").GetBoolean());
        setup = await server.Anonymous.GetFromJsonAsync<JsonElement>("/api/setup");
        Assert.Equal(server.StoragePath, setup.GetProperty("storagePath").GetString());

        await server.AddUserAsync("admin", isAdmin: true);
        // With an admin present, even a valid body gets 409.
        Assert.Equal(HttpStatusCode.Conflict, (await server.Anonymous.PostAsJsonAsync("/api/setup", good)).StatusCode);
    }

    [Fact]
    public async Task Setup_over_https_needs_the_setup_code()
    {
        await using var server = await TestServer.StartAsync();
        // The callback accepts any certificate, so the server's own certificate passes without
        // being installed.
        using var https = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
            { BaseAddress = new Uri($"https://127.0.0.1:{server.HttpsPort}") };
        var owner = new { username = "owner", password = "secret1" };

        var setup = await https.GetFromJsonAsync<JsonElement>("/api/setup");
        // Without the code, an HTTPS caller sees allowed and remoteAllowed false and no storage
        // path, and both setup and the folder list return 403.
        Assert.False(setup.GetProperty("allowed").GetBoolean());
        Assert.False(setup.GetProperty("remoteAllowed").GetBoolean());
        Assert.Equal(JsonValueKind.Null, setup.GetProperty("storagePath").ValueKind);
        Assert.Equal(HttpStatusCode.Forbidden, (await https.PostAsJsonAsync("/api/setup", owner)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await https.GetAsync("/api/fs/dirs")).StatusCode);

        // Trim drops surrounding whitespace, such as a line end, before the code is sent as a
        // header.
        https.DefaultRequestHeaders.Add("X-Setup-Code", File.ReadAllText(Path.Combine(server.DataDir, "setup-code.txt")).Trim());
        setup = await https.GetFromJsonAsync<JsonElement>("/api/setup");
        Assert.True(setup.GetProperty("remoteAllowed").GetBoolean());
        Assert.Equal(server.StoragePath, setup.GetProperty("storagePath").GetString());
        // Past the gate, on to the input checks: no email given.
        Assert.Equal(HttpStatusCode.BadRequest, (await https.PostAsJsonAsync("/api/setup", owner)).StatusCode);
    }

    [Fact]
    public async Task Folder_picker_serves_the_setup_caller_then_only_admins()
    {
        await using var server = await TestServer.StartAsync();
        // mkdir creates the named folder under path and returns its full path. The test expects
        // that to equal StoragePath, so the default lies at DataDir/storage.
        var made = await server.Anonymous.PostAsJsonAsync("/api/fs/mkdir", new { path = server.DataDir, name = "storage" });
        Assert.Equal(server.StoragePath, (await made.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("path").GetString());
        Assert.True(Directory.Exists(server.StoragePath));
        // The name .. would point at the parent of path, and it is refused with 400.
        made = await server.Anonymous.PostAsJsonAsync("/api/fs/mkdir", new { path = server.DataDir, name = ".." });
        Assert.Equal(HttpStatusCode.BadRequest, made.StatusCode);

        // Without a path the listing gives roots with free space, and the storage folder is among
        // them. With a path it gives that folder's subfolders and its free space.
        var roots = await server.Anonymous.GetFromJsonAsync<JsonElement>("/api/fs/dirs");
        Assert.Contains(roots.GetProperty("roots").EnumerateArray(), r => r.GetProperty("path").GetString() == server.StoragePath
            && r.GetProperty("free").GetInt64() > 0);
        var dirs = await server.Anonymous.GetFromJsonAsync<JsonElement>($"/api/fs/dirs?path={Uri.EscapeDataString(server.DataDir)}");
        Assert.True(dirs.GetProperty("free").GetInt64() > 0);
        Assert.Contains(dirs.GetProperty("dirs").EnumerateArray(), d => d.GetProperty("path").GetString() == server.StoragePath);

        // Once an account exists, only administrators may look around.
        await server.AddUserAsync("ann");
        var ann = await server.SignInAsync("ann");
        var admin = await server.AdminAsync();
        // Once any account exists, anonymous callers and plain users get 403, and only admins get
        // 200.
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Anonymous.GetAsync("/api/fs/dirs")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await ann.GetAsync("/api/fs/dirs")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/fs/dirs")).StatusCode);
    }
}
