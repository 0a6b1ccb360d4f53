/*
 * Tests that stored files and their database rows stay in step. One test deletes a stored file by
 * hand and waits for the background pass to mark its row deleted. It then puts the file back and
 * waits for the restore, with /api/admin/storage/verify reporting the missing count each time. The
 * other test seeds two unfinished uploads and checks that startup maintenance removes only the
 * older one, file and row.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SolroTix.Server.Data;
using static SolroTix.Server.Tests.AssetTests;

namespace SolroTix.Server.Tests;

public class StorageTests
{
    [Fact]
    public async Task A_file_deleted_by_hand_marks_its_row_deleted_and_one_that_comes_back_is_restored()
    {
        await using var server = await TestServer.StartAsync();
        var admin = await server.AdminAsync();
        var bytes = Encoding.UTF8.GetBytes("kept by hand");
        // The taken date places the file under StoragePath/admin/year/month, which is the path
        // built below.
        var id = await UploadAsync(admin, bytes, "hand.txt", new DateTime(2022, 5, 1, 12, 0, 0, DateTimeKind.Utc));
        var binned = await UploadAsync(admin, Encoding.UTF8.GetBytes("binned"), "binned.txt");
        // The deleted asset is left out of verify, which is why total is 1 after the hand
        // deletion.
        await admin.DeleteAsync($"/api/assets/{binned}");
        var file = Path.Combine(server.StoragePath, "admin", "2022", "05", "hand.txt");

        File.Delete(file);
        var verify = await Json(await admin.PostAsync("/api/admin/storage/verify", null));
        Assert.Equal((1, 1), (verify.GetProperty("total").GetInt32(), verify.GetProperty("missing").GetInt32()));

        // The first pass runs 30 s after start; later ones follow the folder watcher.
        await TestServer.Until(async () => (await Asset(admin, id)).GetProperty("deleted").GetBoolean(), 60, "the row marked deleted");
        File.WriteAllBytes(file, bytes);
        await TestServer.Until(async () => !(await Asset(admin, id)).GetProperty("deleted").GetBoolean(), 30, "the row restored");
        // The restore touches only the row whose file came back; the binned asset stays deleted.
        Assert.True((await Asset(admin, binned)).GetProperty("deleted").GetBoolean());
        verify = await Json(await admin.PostAsync("/api/admin/storage/verify", null));
        Assert.Equal((1, 0), (verify.GetProperty("total").GetInt32(), verify.GetProperty("missing").GetInt32()));
    }

    [Fact]
    public async Task Maintenance_at_start_removes_unfinished_uploads_older_than_the_limit()
    {
        string uploads = "";
        // The seed callback fills the database before start, and the uploads folder is found next
        // to the database file.
        await using var server = await TestServer.StartAsync(seed: db =>
        {
            uploads = Path.Combine(Path.GetDirectoryName(db.Database.GetDbConnection().DataSource)!, "uploads");
            foreach (var (id, days) in new[] { ("old", 8), ("fresh", 6) })
            {
                // Ages of 8 and 6 days put one upload on each side of the limit.
                db.Uploads.Add(new Upload { Id = id, FileName = id + ".jpg", Size = 10, Sha256 = new string('0', 64), UpdatedAt = DateTime.UtcNow.AddDays(-days) });
                File.WriteAllText(Path.Combine(uploads, id + ".part"), "part");
            }
        });

        // The row goes after its file.
        await TestServer.Until(async () => { using var db = server.OpenDb(); return await db.Uploads.CountAsync() == 1; }, 30, "the old upload removed");
        using var db = server.OpenDb();
        Assert.Equal("fresh", Assert.Single(db.Uploads).Id);
        Assert.False(File.Exists(Path.Combine(uploads, "old.part")));
        Assert.True(File.Exists(Path.Combine(uploads, "fresh.part")));
    }

    static async Task<JsonElement> Asset(HttpClient client, long id) => await client.GetFromJsonAsync<JsonElement>($"/api/assets/{id}");
}
