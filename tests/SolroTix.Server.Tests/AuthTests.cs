/*
 * Drives the authentication endpoints end to end, each test against its own freshly started
 * TestServer. It covers password sign-in with Bearer and cookie tokens, sign-out, admin role
 * checks and lockout, one-time pairing links, and password changes that end other sessions. It
 * also covers the recovery mail and code flows. Users and signed-in clients come from TestServer
 * helpers, and each step checks status codes and JSON bodies. The recovery test also hosts the
 * recovery endpoints in a second in-process web app over the same data folder, so a code issued in
 * memory can be redeemed and its token used on the main server.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SolroTix.Server.Auth;
using SolroTix.Server.Data;
using SolroTix.Server.Endpoints;
using SolroTix.Server.Infrastructure;
using SolroTix.Server.Services;

namespace SolroTix.Server.Tests;

public class AuthTests
{
    /// <summary>
    /// Builds the login body. Kind defaults to android, the Bearer path; the web kind is passed
    /// only where the cookie is wanted.
    /// </summary>
    static object Login(string username, string password, string kind = "android")
        => new { username, password, deviceName = "test phone", kind };

    [Fact]
    public async Task Sign_in_gives_a_token_for_header_and_cookie_and_locks_out_guessing()
    {
        // await using disposes the server when the test ends, whether it passes or fails.
        await using var server = await TestServer.StartAsync();
        await server.AddUserAsync("admin", isAdmin: true);
        await server.AddUserAsync("bob");

        // The app QR and /api/info answer without sign-in. With an admin present, needsSetup is
        // false and a public key hash is published.
        var qr = await server.Anonymous.GetAsync("/api/app-qr");
        Assert.Equal("image/svg+xml", qr.Content.Headers.ContentType?.MediaType);
        Assert.Contains("<svg", await qr.Content.ReadAsStringAsync());
        var info = await server.Anonymous.GetFromJsonAsync<JsonElement>("/api/info");
        Assert.False(info.GetProperty("needsSetup").GetBoolean());
        Assert.NotEmpty(info.GetProperty("spkiSha256").GetString()!);

        // A browser keeps the token in the cookie; the phone sends it as a Bearer header.
        using var browser = server.Client();
        // The name is sent as Admin, yet /api/me reports admin, so the test expects names to match
        // without regard to case.
        var web = await browser.PostAsJsonAsync("/api/auth/login", Login("Admin", "secret1", "web"));
        var token = (await web.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        // The cookie must carry exactly the returned token, so the cookie client and a Bearer
        // client built from that token act as one session.
        Assert.Contains(web.Headers.GetValues("Set-Cookie"), c => c.StartsWith($"{DeviceSessions.Cookie}={token}"));
        Assert.Equal("admin", (await browser.GetFromJsonAsync<JsonElement>("/api/me")).GetProperty("user").GetProperty("username").GetString());
        using var phone = server.Client(token);
        Assert.Equal(HttpStatusCode.OK, (await phone.GetAsync("/api/admin/users")).StatusCode);
        // Signing out through the cookie ends the session the phone shares, so its next request
        // gets 401.
        Assert.Equal(HttpStatusCode.OK, (await browser.PostAsync("/api/auth/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await phone.GetAsync("/api/me")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Anonymous.GetAsync("/api/me")).StatusCode);

        // A signed-in non-admin gets 403 rather than 401 on admin routes: known, but not allowed.
        var bob = await server.SignInAsync("bob");
        Assert.Equal(HttpStatusCode.Forbidden, (await bob.GetAsync("/api/admin/users")).StatusCode);

        // Five wrong passwords lock the name: then even the right one is refused.
        var wrong = await Task.WhenAll(Enumerable.Range(0, 5).Select(_ =>
            server.Anonymous.PostAsJsonAsync("/api/auth/login", Login("bob", "wrong-password"))));
        // The five bad attempts run in parallel and each must fail with 401. After them the right
        // password gets 429, so the lock counts all of them.
        Assert.All(wrong, r => Assert.Equal(HttpStatusCode.Unauthorized, r.StatusCode));
        Assert.Equal(HttpStatusCode.TooManyRequests,
            (await server.Anonymous.PostAsJsonAsync("/api/auth/login", Login("bob", "secret1"))).StatusCode);
        // The lock blocks only new sign-ins for the name; the session bob opened earlier keeps
        // working.
        Assert.Equal(HttpStatusCode.OK, (await bob.GetAsync("/api/me")).StatusCode);
    }

    [Fact]
    public async Task Pairing_link_signs_a_phone_in_once()
    {
        await using var server = await TestServer.StartAsync();
        var admin = await server.AdminAsync();
        var bob = await server.AddUserAsync("bob");

        // An admin asks for a pairing link for bob; the response holds the QR as SVG and the link
        // carrying the code.
        var pair = await admin.PostAsync($"/api/admin/users/{bob.Id}/pair", null);
        var body = await pair.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Contains("<svg", body.GetProperty("svg").GetString());
        // The regex takes the code query value up to the next &, and it is unescaped so it can be
        // posted back as plain JSON.
        var code = Uri.UnescapeDataString(Regex.Match(body.GetProperty("link").GetString()!, "[?&]code=([^&]+)").Groups[1].Value);

        // Redeeming the code signs a new device in as bob with no password.
        var first = await server.Anonymous.PostAsJsonAsync("/api/auth/pair", new { code, deviceName = "Pixel" });
        var token = (await first.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        var me = await server.Client(token).GetFromJsonAsync<JsonElement>("/api/me");
        Assert.Equal("bob", me.GetProperty("user").GetProperty("username").GetString());
        // A second redemption of the same code gets 401, so the code works once.
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await server.Anonymous.PostAsJsonAsync("/api/auth/pair", new { code, deviceName = "Pixel" })).StatusCode);
    }

    [Fact]
    public async Task Own_password_change_signs_out_other_devices_and_recovery_mail_is_refused()
    {
        await using var server = await TestServer.StartAsync();
        await server.AddUserAsync("bob");
        var bob = await server.SignInAsync("bob");
        var other = await server.SignInAsync("bob");

        // A three-character password is refused with 400 before anything changes.
        Assert.Equal(HttpStatusCode.BadRequest, (await bob.PutAsJsonAsync("/api/me/password", new { password = "123" })).StatusCode);
        // The device that changed the password stays signed in, while bob's other session is
        // ended.
        Assert.Equal(HttpStatusCode.OK, (await bob.PutAsJsonAsync("/api/me/password", new { password = "newsecret" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await bob.GetAsync("/api/me")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.GetAsync("/api/me")).StatusCode);
        // Signing in with the new password proves it was stored.
        await server.SignInAsync("bob", "newsecret");

        // The mail goes through the licence server, which refuses it here.
        Assert.Equal(HttpStatusCode.BadGateway,
            (await bob.PostAsJsonAsync("/api/me/recovery-email", new { email = "bob@example.org" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest,
            (await bob.PostAsJsonAsync("/api/me/recovery-email/confirm", new { code = "000000" })).StatusCode);
        // The address is written straight into the database, because the mail step could not set
        // it, so the delete path has something to clear.
        using (var db = server.OpenDb())
            await db.Users.Where(u => u.Username == "bob")
                .ExecuteUpdateAsync(u => u.SetProperty(x => x.RecoveryEmail, "bob@example.org"));
        // The delete returns the updated profile, with recoveryEmail set to null.
        var deleted = await (await bob.DeleteAsync("/api/me/recovery-email")).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(JsonValueKind.Null, deleted.GetProperty("recoveryEmail").ValueKind);
    }

    [Fact]
    public async Task Recovery_code_resets_an_administrators_password()
    {
        await using var server = await TestServer.StartAsync();
        var admin = await server.AddUserAsync("admin", isAdmin: true);
        var oldDevice = await server.SignInAsync("admin");
        // One finish body is reused; later only its code is swapped with a with expression.
        var finish = new { code = "000000", password = "newsecret", deviceName = "laptop", kind = "android" };

        // With no recovery address on any admin, /start answers 404. Once one is set in the
        // database it answers 502, since the mail is refused.
        Assert.Equal(HttpStatusCode.NotFound, (await server.Anonymous.PostAsync("/api/auth/recover/start", null)).StatusCode);
        using (var db = server.OpenDb())
            await db.Users.Where(u => u.Id == admin.Id)
                .ExecuteUpdateAsync(u => u.SetProperty(x => x.RecoveryEmail, "admin@example.org"));
        Assert.Equal(HttpStatusCode.BadGateway, (await server.Anonymous.PostAsync("/api/auth/recover/start", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest,
            (await server.Anonymous.PostAsJsonAsync("/api/auth/recover/finish", finish)).StatusCode);

        // The right code lives only in the program's memory and in the mail the stand-in refuses, so the
        // recovery endpoints are hosted here over the same data folder, with a code issued as /start issues it.
        var codes = new RecoveryCodes();
        // A second app on a free loopback port gets AppPaths over the same DataDir, so its AppDb
        // and SettingsStore read the main server's database and settings.
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{TestServer.FreePort()}");
        var paths = new AppPaths(server.DataDir);
        // The test keeps the RecoveryCodes object and registers it as the singleton, so codes
        // issued here are the ones the endpoints check.
        builder.Services.AddSingleton(paths).AddSingleton(new SettingsStore(paths)).AddScoped<AppDb>()
            .AddSingleton(codes).AddSingleton<LoginThrottle>().AddSingleton<LicenseService>();
        await using var app = builder.Build();
        app.MapRecovery();
        await app.StartAsync();
        using var local = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

        // A code issued under reset: plus the admin id is accepted by /finish. The token it
        // returns works on the main server, which shows both apps share one database.
        var res = await local.PostAsJsonAsync("/api/auth/recover/finish", finish with { code = codes.Issue($"reset:{admin.Id}") });
        var token = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        Assert.Equal("admin", (await server.Client(token).GetFromJsonAsync<JsonElement>("/api/me"))
            .GetProperty("user").GetProperty("username").GetString());
        // The reset ends sessions made before it, and the new password then signs in.
        Assert.Equal(HttpStatusCode.Unauthorized, (await oldDevice.GetAsync("/api/me")).StatusCode);
        await server.SignInAsync("admin", "newsecret");
    }
}
