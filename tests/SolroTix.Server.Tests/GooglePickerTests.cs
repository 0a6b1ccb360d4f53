/*
 * Tests the Google Photos picker import against a local script that the
 * GooglePhotosPicker__BaseUrl setting points the server at. StartAsync writes three files whose
 * write times are a day apart, launches the script with the token it accepts, waits until it
 * answers, and signs in a user. Each test starts an import with POST /api/google/import, then
 * polls the same route until its state is done. It then checks the counts, the stored rows, or the
 * wait for a fresh token.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace SolroTix.Server.Tests;

public class GooglePickerTests
{
    /// <summary>
    /// Write time of a.jpg; each next file is one day later, and the import is expected to store
    /// that time as TakenAt.
    /// </summary>
    static readonly DateTime Taken = new(2021, 6, 7, 8, 9, 10, DateTimeKind.Utc);

    [Fact]
    public async Task The_picked_photos_and_video_are_stored_with_their_dates()
    {
        // StartAsync returns the server rather than creating it in a using, so the discard
        // variable takes over its disposal.
        var (server, user, client) = await StartAsync();
        await using var _ = server;

        (await client.PostAsJsonAsync("/api/google/import", new { sessionId = "s1", accessToken = "right" })).EnsureSuccessStatusCode();

        var done = await DoneAsync(client);
        // found, done, imported, skipped and failed must be 3, 3, 3, 0 and 0: every file came in
        // exactly once.
        Assert.Equal((3, 3, 3, 0, 0), (done.GetProperty("found").GetInt32(), done.GetProperty("done").GetInt32(),
            done.GetProperty("imported").GetInt32(), done.GetProperty("skipped").GetInt32(), done.GetProperty("failed").GetInt32()));
        using var db = server.OpenDb();
        var assets = db.Assets.Where(a => a.UserId == user).OrderBy(a => a.OriginalName).ToList();
        Assert.Equal(["a.jpg", "b.jpg", "c.mp4"], assets.Select(a => a.OriginalName));
        // IndexOf maps each asset back to its day offset. After ordering by name, a.jpg is 0,
        // b.jpg is 1 and c.mp4 is 2.
        Assert.All(assets, a => Assert.Equal(Taken.AddDays(assets.IndexOf(a)), a.TakenAt));
        Assert.Equal("video/mp4", assets[2].MimeType);
    }

    [Fact]
    public async Task A_refused_token_waits_for_a_fresh_one_and_a_second_start_is_refused_meanwhile()
    {
        var (server, _, client) = await StartAsync();
        await using var __ = server;

        (await client.PostAsJsonAsync("/api/google/import", new { sessionId = "s1", accessToken = "expired" })).EnsureSuccessStatusCode();
        // With the expired token the job waits in waitingToken instead of failing. Meanwhile a new
        // import, even with a valid token, gets 409.
        await TestServer.Until(async () => (await Snapshot(client)).GetProperty("state").GetString() == "waitingToken", 30, "the wait for a token");
        var again = await client.PostAsJsonAsync("/api/google/import", new { sessionId = "s2", accessToken = "right" });
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);

        // Posting a fresh token resumes the same job, which then imports all three files.
        var token = await client.PostAsJsonAsync("/api/google/token", new { accessToken = "right" });
        Assert.True((await token.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ok").GetBoolean());
        Assert.Equal(3, (await DoneAsync(client)).GetProperty("imported").GetInt32());
    }

    // The stand-in serves two photos and a video a day apart; the server points at it.
    static async Task<(TestServer, int, HttpClient)> StartAsync()
    {
        var port = TestServer.FreePort();
        var url = $"http://127.0.0.1:{port}/";
        // The double underscore maps the environment variable to the GooglePhotosPicker:BaseUrl
        // configuration key.
        var server = await TestServer.StartAsync(env: new Dictionary<string, string> { ["GooglePhotosPicker__BaseUrl"] = url });
        var folder = Directory.CreateDirectory(Path.Combine(server.DataDir, "picked")).FullName;
        foreach (var (name, i) in new[] { "a.jpg", "b.jpg", "c.mp4" }.Select((n, i) => (n, i)))
        {
            File.WriteAllText(Path.Combine(folder, name), "bytes of " + name);
            File.SetLastWriteTimeUtc(Path.Combine(folder, name), Taken.AddDays(i));
        }
        TestServer.StartStub("google-photos-picker.py", "--port", port.ToString(), "--folder", folder, "--token", "right");
        // Polls with a bare GET until the script's port takes connections. Any HTTP answer counts;
        // only a failed connection retries.
        await TestServer.Until(async () =>
        {
            try { using var c = new HttpClient(); await c.GetAsync(url); return true; }
            catch (HttpRequestException) { return false; }
        }, 20, "the picker stand-in");

        var user = await server.AddUserAsync("dana");
        return (server, user.Id, await server.SignInAsync("dana"));
    }

    static Task<JsonElement> Snapshot(HttpClient client) => client.GetFromJsonAsync<JsonElement>("/api/google/import");

    static async Task<JsonElement> DoneAsync(HttpClient client)
    {
        JsonElement snapshot = default;
        // The lambda keeps each snapshot as it polls, so the one that showed done is returned
        // without another request.
        await TestServer.Until(async () => (snapshot = await Snapshot(client)).GetProperty("state").GetString() == "done", 30, "the import done");
        return snapshot;
    }
}
