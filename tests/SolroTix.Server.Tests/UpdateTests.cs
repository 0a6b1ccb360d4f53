/*
 * Tests the update flow. Against a running server, it checks that /api/info reports
 * UpdateService.Platform, that an uploaded package built in memory is read for its version, that
 * an older package or a non-zip is refused with the server's own English messages, that a package
 * in a chosen folder shows up as available, and that both apply routes answer with the
 * Windows-only message. Separately, it runs UpdateService with an HTTP handler that answers
 * locally and a random signature, and checks that the download is refused and nothing is kept.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using SolroTix.Server.Infrastructure;
using SolroTix.Server.Services;

namespace SolroTix.Server.Tests;

public class UpdateTests
{
    [Fact]
    public async Task Packages_are_read_found_in_the_update_folder_and_applied_only_on_Windows()
    {
        await using var server = await TestServer.StartAsync();
        var info = await server.Anonymous.GetFromJsonAsync<JsonElement>("/api/info");
        Assert.Equal(UpdateService.Platform, info.GetProperty("platform").GetString());
        var admin = await server.AdminAsync();

        // The first upload of 0.19.0 succeeds and the answer carries the version read from
        // version.txt.
        var res = await admin.PostAsync("/api/admin/update/upload", new ByteArrayContent(Package("0.19.0")));
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.Equal("0.19.0", (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("version").GetString());
        // The expected text comes from the same strings file the server uses, so the test follows
        // any change to its wording.
        await AssertError(await admin.PostAsync("/api/admin/update/upload", new ByteArrayContent(Package("0.18.3"))),
            TestServer.En("srv.updateNotNewer", "0.18.3", "0.18.3"));
        await AssertError(await admin.PostAsync("/api/admin/update/upload", new ByteArrayContent(Encoding.UTF8.GetBytes("no zip"))),
            TestServer.En("srv.updateNotPackage"));

        // Inside the server's data folder, so it is removed with it.
        var folder = Directory.CreateDirectory(Path.Combine(server.DataDir, "incoming")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "next.zip"), Package("0.20.0"));
        (await admin.PostAsJsonAsync("/api/admin/update/folder", new { folder })).EnsureSuccessStatusCode();
        // The status reports the chosen folder and the version inside next.zip.
        var status = await admin.GetFromJsonAsync<JsonElement>("/api/admin/update");
        Assert.Equal(folder, status.GetProperty("folder").GetString());
        Assert.Equal("0.20.0", status.GetProperty("available").GetProperty("version").GetString());

        await AssertError(await admin.PostAsJsonAsync("/api/admin/update/apply", new { }), TestServer.En("srv.updateWindowsOnly"));
        await AssertError(await admin.PostAsync("/api/update/package", new ByteArrayContent(Package("0.20.0"))),
            TestServer.En("srv.updateWindowsOnly"));
    }

    [Fact]
    public async Task A_download_whose_signature_does_not_verify_is_refused()
    {
        var dir = Directory.CreateTempSubdirectory("solrotix-update-").FullName;
        var paths = new AppPaths(dir);
        var up = new UpdateService(new SettingsStore(paths), paths, NullLogger<UpdateService>.Instance);
        // 64 random bytes, Base64-encoded, expected not to verify against the package.
        var sig = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
        // Requests whose path ends in latest.json get the version, url and sig; every other
        // request gets the package bytes, always with 200, and the base address is never
        // contacted.
        var client = new HttpClient(new Answers(req => req.RequestUri!.AbsolutePath.EndsWith("latest.json")
            ? JsonContent.Create(new { version = "9.0.0", url = "p.zip", sig })
            : new ByteArrayContent(Package("9.0.0")))) { BaseAddress = new Uri("http://127.0.0.1/") };

        Assert.Null(await up.DownloadLatest(client, CancellationToken.None));
        Assert.Null(up.Pending);
        // Nothing may be left in the updates folder after the refused download.
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "updates"), "*.zip"));
        File.WriteAllBytes(Path.Combine(dir, "p.zip"), Package("9.0.0"));
        // The same check run directly on the same package bytes and signature.
        Assert.False(UpdateService.SignatureOk(Path.Combine(dir, "p.zip"), sig));
        Directory.Delete(dir, true);
    }

    // A package as the maker ships it: its version, an installer and notes.
    private static byte[] Package(string version)
    {
        using var bytes = new MemoryStream();
        // The inner using closes the archive before ToArray, so the zip is complete; ToArray still
        // works on the closed MemoryStream.
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
            foreach (var (name, text) in new[] { ("version.txt", version), ("HomePhotoSetup.exe", "MZ"), ("notes.txt", "Fixes") })
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    writer.Write(text);
        return bytes.ToArray();
    }

    /// <summary>
    /// Expects 400 with a JSON body whose "error" equals the given text.
    /// </summary>
    private static async Task AssertError(HttpResponseMessage res, string error)
    {
        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
        Assert.Equal(error, (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    /// <summary>
    /// Answers every request with 200 and whatever content the function builds for that request.
    /// </summary>
    private sealed class Answers(Func<HttpRequestMessage, HttpContent> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = answer(request) });
    }
}
