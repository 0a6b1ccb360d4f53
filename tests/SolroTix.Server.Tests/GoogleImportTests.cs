using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace SolroTix.Server.Tests;

public class GoogleImportTests
{
    /// <summary>
    /// Two different dates, so each photo's date can be told from the other's.
    /// </summary>
    static readonly DateTime Day1 = new(2019, 3, 4, 5, 6, 7, DateTimeKind.Utc), Day2 = new(2020, 8, 9, 10, 11, 12, DateTimeKind.Utc);

    [Fact]
    public async Task A_scanned_group_is_imported_with_the_metadata_dates_and_a_repeated_photo_skipped()
    {
        await using var server = await TestServer.StartAsync();
        var user = await server.AddUserAsync("admin", isAdmin: true);   // on Free only the first account may upload
        var admin = await server.SignInAsync("admin");
        var takeout = Directory.CreateDirectory(Path.Combine(server.DataDir, "takeout")).FullName;
        var album = Directory.CreateDirectory(Path.Combine(takeout, "Google Photos", "Trip")).FullName;
        var year = Directory.CreateDirectory(Path.Combine(takeout, "Google Photos", "Photos from 2021")).FullName;
        // a.jpg uses the plain ".json" sidecar and b.jpg the ".supplemental-metadata.json" one.
        // Both name forms must be read.
        File.WriteAllText(Path.Combine(album, "a.jpg"), "photo a");
        File.WriteAllText(Path.Combine(album, "a.jpg.json"), Metadata(Day1));
        File.WriteAllText(Path.Combine(album, "b.jpg"), "photo b");
        File.WriteAllText(Path.Combine(album, "b.jpg.supplemental-metadata.json"), Metadata(Day2));
        // This file has the same bytes as a.jpg, so it is skipped as a repeat.
        File.WriteAllText(Path.Combine(album, "a copy.jpg"), "photo a");
        // c.jpg sits in a group that is never started, so it must not be imported.
        File.WriteAllText(Path.Combine(year, "c.jpg"), "photo c");

        var missing = await admin.PostAsJsonAsync("/api/admin/import/scan", new { path = Path.Combine(takeout, "nowhere") });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);

        (await admin.PostAsJsonAsync("/api/admin/import/scan", new { path = takeout })).EnsureSuccessStatusCode();
        var scanned = await Until(admin, "scanned");
        // The two groups are the album folder and the year folder.
        Assert.Equal(2, scanned.GetProperty("groups").GetArrayLength());
        var trip = Path.Combine("Google Photos", "Trip");
        (await admin.PostAsJsonAsync("/api/admin/import/start", new { userId = user.Id, groups = new[] { trip } })).EnsureSuccessStatusCode();

        var done = await Until(admin, "done");
        // The three files handled are a, b and the copy: two imported and one skipped. c.jpg is
        // not counted.
        Assert.Equal((3, 2, 1, 0), (done.GetProperty("done").GetInt32(), done.GetProperty("imported").GetInt32(),
            done.GetProperty("skipped").GetInt32(), done.GetProperty("failed").GetInt32()));
        using var db = server.OpenDb();
        var dates = db.Assets.Where(a => a.UserId == user.Id).OrderBy(a => a.TakenAt).Select(a => a.TakenAt).ToList();
        // Both dates come from the sidecars, not from the files.
        Assert.Equal([Day1, Day2], dates);
        Assert.True(File.Exists(Path.Combine(album, "a.jpg")));   // the originals stay
    }

    [Fact]
    public async Task Cancel_stops_a_running_import()
    {
        await using var server = await TestServer.StartAsync();
        var user = await server.AddUserAsync("admin", isAdmin: true);   // on Free only the first account may upload
        var admin = await server.SignInAsync("admin");
        var takeout = Directory.CreateDirectory(Path.Combine(server.DataDir, "takeout")).FullName;
        // A thousand files keep the import running long enough for the cancel to land mid-way.
        for (var i = 0; i < 1000; i++) File.WriteAllText(Path.Combine(takeout, $"{i}.jpg"), $"photo {i}");
        (await admin.PostAsJsonAsync("/api/admin/import/scan", new { path = takeout })).EnsureSuccessStatusCode();
        await Until(admin, "scanned");

        (await admin.PostAsJsonAsync("/api/admin/import/start", new { userId = user.Id, groups = new[] { "." } })).EnsureSuccessStatusCode();
        (await admin.PostAsync("/api/admin/import/cancel", null)).EnsureSuccessStatusCode();

        // Group "." is the scanned folder itself, where the files lie.
        var cancelled = await Until(admin, "cancelled");
        // Fewer than all 1000 handled shows the cancel stopped the run early.
        Assert.True(cancelled.GetProperty("done").GetInt32() < 1000);
    }

    [Fact]
    public async Task A_zip_part_dropped_into_the_inbox_is_imported_by_itself_with_the_date_from_another_part()
    {
        await using var server = await TestServer.StartAsync();
        // This is the only account here, so the Free plan's first-account rule lets it upload.
        var user = await server.AddUserAsync("carol");
        var client = await server.SignInAsync("carol");
        // Each account has its own inbox folder under storage, named by its username.
        var inbox = Directory.CreateDirectory(Path.Combine(server.StoragePath, "Google Takeout", "carol")).FullName;
        const string photo = "Takeout/Google Photos/Photos from 2019/x.jpg";
        // The photo and its sidecar are in different parts of one export, so the date has to be
        // joined across parts.
        Zip(Path.Combine(inbox, "takeout-20240101T000000Z-001.zip"), (photo, "photo x"));
        Zip(Path.Combine(inbox, "takeout-20240101T000000Z-002.zip"), (photo + ".json", Metadata(Day1)));

        JsonElement exports = default;
        await TestServer.Until(async () => (exports = (await client.GetFromJsonAsync<JsonElement>("/api/google/takeout"))
            .GetProperty("exports")).GetArrayLength() > 0, 30, "the export listed");
        var export = Assert.Single(exports.EnumerateArray());
        // Both parts are listed as one export that belongs to the signed-in account.
        Assert.Equal((2, true), (export.GetProperty("parts").GetInt32(), export.GetProperty("mine").GetBoolean()));

        // A part is taken once its size held still for a minute; the watcher looks every 20 s.
        await TestServer.Until(async () =>
        {
            // Up to 180 s, to cover the minute of steady size plus the watcher's 20 s rounds.
            var e = (await client.GetFromJsonAsync<JsonElement>("/api/google/takeout")).GetProperty("exports")[0];
            return e.GetProperty("imported").GetInt32() == 2;
        }, 180, "the parts imported");
        using var db = server.OpenDb();
        Assert.Equal(Day1, Assert.Single(db.Assets.Where(a => a.UserId == user.Id)).TakenAt);
    }

    /// <summary>
    /// photoTakenTime.timestamp holds Unix seconds as a string.
    /// </summary>
    static string Metadata(DateTime taken) =>
        JsonSerializer.Serialize(new { photoTakenTime = new { timestamp = new DateTimeOffset(taken).ToUnixTimeSeconds().ToString() } });

    static void Zip(string path, params (string Name, string Text)[] entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
            using (var s = zip.CreateEntry(name).Open()) s.Write(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// Polls the import status for up to 30 s until it reaches the given state, and returns that
    /// last snapshot.
    /// </summary>
    static async Task<JsonElement> Until(HttpClient admin, string state)
    {
        JsonElement snapshot = default;
        await TestServer.Until(async () =>
        {
            snapshot = await admin.GetFromJsonAsync<JsonElement>("/api/admin/import");
            return snapshot.GetProperty("state").GetString() == state;
        }, 30, "the import " + state);
        return snapshot;
    }
}
