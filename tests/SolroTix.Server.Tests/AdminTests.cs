/*
 * Drives a running test server over HTTP as its administrator and checks the admin API: status,
 * settings validation and storage, language choice, logs, restart, and the licence endpoints. Each
 * test starts its own server, signs in the administrator and reads the JSON answers as
 * JsonElement. Where the answer alone proves little, it reads settings.json in the data folder to
 * see what was really stored. The licence test rebuilds the phone request's signature itself from
 * the stored secret, so it pins down how that signature is keyed.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolroTix.Server.Tests;

public class AdminTests
{
    [Fact]
    public async Task Admin_sees_status_saves_checked_settings_switches_language_reads_logs_and_restarts()
    {
        // The language is set to English so that the firewall message can be compared with the
        // English text of its key.
        await using var server = await TestServer.StartAsync(s => s.Language = "en");
        var admin = await server.AdminAsync();
        var status = await admin.GetFromJsonAsync<JsonElement>("/api/admin/status");
        Assert.Equal(server.Port, status.GetProperty("port").GetInt32());
        Assert.Equal(server.StoragePath, status.GetProperty("storagePath").GetString());
        // A fresh server has exactly one account, the administrator this test signed in as.
        Assert.Equal(["admin"], status.GetProperty("users").EnumerateArray().Select(u => u.GetProperty("username").GetString()));

        // On Linux the firewall is not managed.
        var firewall = (await admin.GetFromJsonAsync<JsonElement>("/api/admin/settings")).GetProperty("firewall");
        Assert.False(firewall.GetProperty("ok").GetBoolean());
        // The message is the English text of srv.fwNotWindows, looked up through the same key the
        // server uses.
        Assert.Equal(TestServer.En("srv.fwNotWindows"), firewall.GetProperty("message").GetString());

        // A free port differs from the one the server listens on, so saving it changes the port
        // and the answer below must ask for a restart.
        var port = TestServer.FreePort();
        var settings = new { serverName = "Home", port, httpsPort = server.HttpsPort, discoveryEnabled = true,
            discoveryPort = server.DiscoveryPort, storagePath = server.StoragePath, externalUrls = new[] { "https://photos.example/" } };
        // Each bad variant changes one field of the valid settings: port 80, a port equal to the
        // HTTPS port, or an external address with an ftp scheme. Each must be refused with 400.
        foreach (var bad in new[] { settings with { port = 80 }, settings with { port = server.HttpsPort },
                     settings with { externalUrls = new[] { "ftp://photos.example" } } })
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/settings", bad)).StatusCode);
        var saved = await (await admin.PutAsJsonAsync("/api/admin/settings", settings)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(saved.GetProperty("needsRestart").GetBoolean());

        // An unknown language code is refused. The regional code de-DE is accepted, and the file
        // check below shows it is stored as plain de.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/language", new { language = "xx" })).StatusCode);
        (await admin.PutAsJsonAsync("/api/admin/language", new { language = "de-DE" })).EnsureSuccessStatusCode();
        // The file is read straight from disk, so the checks see what was persisted, not what the
        // API echoes.
        var file = JsonDocument.Parse(File.ReadAllText(Path.Combine(server.DataDir, "settings.json"))).RootElement;
        Assert.Equal(port, file.GetProperty("Port").GetInt32());
        // The trailing slash of the external address is dropped when the settings are saved.
        Assert.Equal("https://photos.example", file.GetProperty("ExternalUrls")[0].GetString());
        Assert.Equal("de", file.GetProperty("Language").GetString());

        // The setup code was logged at start, before any account existed.
        var logs = await admin.GetFromJsonAsync<JsonElement>("/api/admin/logs");
        // A RuntimeInfo entry shows that the log endpoint returns entries written while the server
        // started.
        Assert.Contains(logs.EnumerateArray(), l => l.GetProperty("category").GetString() == "RuntimeInfo");

        (await admin.PostAsync("/api/admin/restart", null)).EnsureSuccessStatusCode();
        // The restart is confirmed by the server process exiting. Until polls the condition and
        // gives up after its limit of 10.
        await TestServer.Until(() => Task.FromResult(server.HasExited), 10, "the server to stop");
    }

    [Fact]
    public async Task Licence_is_free_checks_are_refused_and_the_phone_request_is_signed()
    {
        await using var server = await TestServer.StartAsync();
        var admin = await server.AdminAsync();
        var license = await admin.GetFromJsonAsync<JsonElement>("/api/admin/license");
        // A new server is on the free plan and holds no signed licence.
        Assert.Equal("free", license.GetProperty("plan").GetProperty("plan").GetString());
        Assert.False(license.GetProperty("signed").GetBoolean());
        // Checking and buying a known product both answer 502 Bad Gateway in this setup.
        Assert.Equal(HttpStatusCode.BadGateway, (await admin.PostAsync("/api/admin/license/check", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadGateway, (await admin.PostAsJsonAsync("/api/admin/license/purchase",
            new { product = "home_plus", purchaseToken = "token" })).StatusCode);
        // An unknown product is refused as a bad request rather than as a gateway failure.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/admin/license/purchase",
            new { product = "gold", purchaseToken = "token" })).StatusCode);

        // LicenseService makes the machine secret in the background; it keys the phone request's signature.
        JsonElement file = default;
        // Polls settings.json until LicenseSecret is not empty. The last parsed root is kept in
        // file for the checks below.
        await TestServer.Until(() => Task.FromResult((file = JsonDocument.Parse(File.ReadAllText(Path.Combine(server.DataDir,
            "settings.json"))).RootElement).GetProperty("LicenseSecret").GetString() != ""), 20, "the licence secret");
        var request = await admin.GetFromJsonAsync<JsonElement>("/api/license/phone-request");
        var body = request.GetProperty("body").GetString()!;
        static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
        // The HMAC key is the lowercase hex SHA-256 of the upper-cased secret. That hex text, as
        // UTF-8, keys an HMAC-SHA256 over the body, and the result is compared as lowercase hex.
        var key = Hex(SHA256.HashData(Encoding.UTF8.GetBytes(file.GetProperty("LicenseSecret").GetString()!.ToUpperInvariant())));
        Assert.Equal(Hex(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(body))), request.GetProperty("sig").GetString());
        // The signed body names this server by the ServerId stored in settings.
        Assert.Equal(file.GetProperty("ServerId").GetString(), JsonDocument.Parse(body).RootElement.GetProperty("serverId").GetString());
        // The secret itself is never shown.
        var shown = await admin.GetFromJsonAsync<JsonElement>("/api/admin/settings");
        // The settings API returns licenseSecret as an empty string instead of the stored value.
        Assert.Equal("", shown.GetProperty("settings").GetProperty("licenseSecret").GetString());

        // A licence not signed by the licence server, for another server, is refused and the plan stays Free.
        var payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { v = 1, sid = "another-server", plan = "lifetime" }))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The payload is base64url without padding, and the signature is not a valid one, so the
        // server answers 400.
        var foreign = await admin.PostAsJsonAsync("/api/license/phone-license", new { payload, sig = "AAAA" });
        Assert.Equal(HttpStatusCode.BadRequest, foreign.StatusCode);
        license = await admin.GetFromJsonAsync<JsonElement>("/api/admin/license");
        // After the refusal the plan read back is still free.
        Assert.Equal("free", license.GetProperty("plan").GetProperty("plan").GetString());
    }
}
