/*
 * Tests how assets are uploaded, synced, served, moved to the bin and thumbnailed against a test
 * server, and holds the helpers that AlbumTests imports. An upload has two steps. A POST to
 * /api/uploads announces the file name, size, SHA-256 and optional taken date and returns an
 * upload id. PATCH requests then send bytes with an Upload-Offset header until the size is reached
 * and the asset is created. Before comparing listings, the tests wait in ThumbSettledAsync for the
 * background thumbnail pass, which changes the asset and its change number.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SkiaSharp;
using SolroTix.Server.Data;

namespace SolroTix.Server.Tests;

public class AssetTests
{
    [Fact]
    public async Task Upload_in_two_chunks_lands_in_storage_by_date_and_a_known_file_is_not_sent_again()
    {
        await using var server = await TestServer.StartAsync();
        var admin = await server.AdminAsync();
        // 303 bytes in all, 300 x's plus end, later sent as 100 and then 203.
        var bytes = Encoding.UTF8.GetBytes(new string('x', 300) + "end");

        var start = await Json(await admin.PostAsJsonAsync("/api/uploads",
            new { fileName = "note.txt", size = bytes.Length, sha256 = Sha(bytes), takenAt = "2021-03-15T12:00:00Z" }));
        var id = start.GetProperty("upload").GetString()!;
        // A new hash starts as pending, waiting for bytes.
        Assert.Equal("pending", start.GetProperty("status").GetString());

        var first = await Json(await PatchAsync(admin, id, 0, bytes[..100]));
        Assert.Equal(100, first.GetProperty("received").GetInt64());
        // A client that resumes off stale state is told the server's offset.
        var stale = await PatchAsync(admin, id, 0, bytes[..100]);
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        // The 409 body carries the offset of 100, and the upload's status endpoint agrees.
        Assert.Equal(100, (await Json(stale)).GetProperty("offset").GetInt64());
        Assert.Equal(100, (await admin.GetFromJsonAsync<JsonElement>($"/api/uploads/{id}")).GetProperty("received").GetInt64());

        // The second chunk starts at 100 and reaches the announced 303, so the upload completes
        // and returns the new asset's id.
        var done = await Json(await PatchAsync(admin, id, 100, bytes[100..]));
        Assert.Equal("completed", done.GetProperty("status").GetString());
        var assetId = done.GetProperty("id").GetInt64();
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(server.StoragePath, "admin", "2021", "03", "note.txt")));
        // Once its asset exists, a finished upload id is gone.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/uploads/{id}")).StatusCode);

        // The same bytes under another name, with the hash in upper case, complete at once as the
        // existing asset. Hashes match without regard to case, and no bytes are sent.
        var again = await Json(await admin.PostAsJsonAsync("/api/uploads",
            new { fileName = "copy.txt", size = bytes.Length, sha256 = Sha(bytes).ToUpperInvariant() }));
        Assert.Equal("completed", again.GetProperty("status").GetString());
        Assert.Equal(assetId, again.GetProperty("id").GetInt64());
    }

    [Fact]
    public async Task Upload_refuses_a_wrong_hash_a_cancel_drops_the_part_and_the_plan_limits_who_uploads()
    {
        await using var server = await TestServer.StartAsync();
        var admin = await server.AdminAsync();
        var bytes = Encoding.UTF8.GetBytes("the real bytes");

        // The announced hash is of other bytes. Once the full size arrives the hash check fails
        // with 422, the upload is dropped and no file lands in the user's folder.
        var id = await StartAsync(admin, bytes.Length, Sha(Encoding.UTF8.GetBytes("other bytes")));
        Assert.Equal((HttpStatusCode)422, (await PatchAsync(admin, id, 0, bytes)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/uploads/{id}")).StatusCode);
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(server.StoragePath, "admin"), "*", SearchOption.AllDirectories));

        id = await StartAsync(admin, bytes.Length, Sha(bytes));
        // While pending, the bytes collect in uploads/<id>.part in the data folder. DELETE cancels
        // the upload and removes that file.
        Assert.True(File.Exists(Path.Combine(server.DataDir, "uploads", id + ".part")));
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/uploads/{id}")).StatusCode);
        Assert.False(File.Exists(Path.Combine(server.DataDir, "uploads", id + ".part")));
        // A PATCH to the cancelled id, sent without an offset header, is a bad request.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PatchAsync($"/api/uploads/{id}", new ByteArrayContent(bytes))).StatusCode);

        // Free allows one account: with two, only administrators may upload.
        await server.AddUserAsync("bob");
        var bob = await server.SignInAsync("bob");
        var denied = await bob.PostAsJsonAsync("/api/uploads", new { fileName = "a.txt", size = bytes.Length, sha256 = Sha(bytes) });
        Assert.Equal(HttpStatusCode.Forbidden, denied.StatusCode);
        Assert.Equal("plan_limit", (await Json(denied)).GetProperty("extra").GetString());
        // The administrator may still start the same upload and gets 200.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/api/uploads",
            new { fileName = "a.txt", size = bytes.Length, sha256 = Sha(bytes) })).StatusCode);
    }

    [Fact]
    public async Task Sync_lists_changes_since_a_cursor_and_serves_originals_with_ranges_and_thumbnails()
    {
        // A row from before a restart: change numbers carry on after it.
        await using var server = await TestServer.StartAsync(seed: db => db.Assets.Add(new Asset { UserId = 99, ChangeSeq = 100 }));
        var admin = await server.AdminAsync();
        var bytes = Encoding.UTF8.GetBytes("0123456789abcdef");
        var first = await UploadAsync(admin, bytes);
        // The new asset's change number must come after the seeded 100.
        Assert.True((await ThumbSettledAsync(admin, first)).GetProperty("changeSeq").GetInt64() > 100);

        // Only hashes that match an asset are reported, so the made-up second hash yields no item.
        var check = await Json(await admin.PostAsJsonAsync("/api/assets/check", new { sha256 = new[] { Sha(bytes), new string('0', 64) } }));
        Assert.Equal(first, Assert.Single(check.GetProperty("items").EnumerateArray()).GetProperty("assetId").GetInt64());

        var page = await admin.GetFromJsonAsync<JsonElement>("/api/assets?since=0");
        // The cursor returned with a page is what the next sync sends as since. After it, only
        // assets changed later are listed.
        var cursor = page.GetProperty("cursor").GetInt64();
        Assert.Equal(first, Assert.Single(page.GetProperty("assets").EnumerateArray()).GetProperty("id").GetInt64());
        var second = await UploadAsync(admin, Encoding.UTF8.GetBytes("second file"), "second.txt");
        // Waiting for the thumbnail pass keeps its change number from turning up in a later page.
        await ThumbSettledAsync(admin, second);
        page = await admin.GetFromJsonAsync<JsonElement>($"/api/assets?since={cursor}");
        Assert.Equal(second, Assert.Single(page.GetProperty("assets").EnumerateArray()).GetProperty("id").GetInt64());

        var range = new HttpRequestMessage(HttpMethod.Get, $"/api/assets/{first}/original");
        // The range 2-5 is inclusive, so bytes 2 to 5 of 0123456789abcdef, that is 2345, come back
        // with 206.
        range.Headers.Range = new RangeHeaderValue(2, 5);
        var part = await admin.SendAsync(range);
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal("2345", await part.Content.ReadAsStringAsync());
        Assert.Equal(bytes, await admin.GetByteArrayAsync($"/api/assets/{first}/original"));

        var none = await admin.GetAsync($"/api/assets/{first}/thumb");
        Assert.Equal(HttpStatusCode.NotFound, none.StatusCode);
        // A text file gets no thumbnail: the answer is 404, with thumbState 3 in its body.
        Assert.Equal(3, (await Json(none)).GetProperty("thumbState").GetInt32());
        // A PUT of the text bytes without w and h is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsync($"/api/assets/{first}/thumb", new ByteArrayContent(bytes))).StatusCode);
        var put = await Json(await admin.PutAsync($"/api/assets/{first}/thumb?w=4000&h=3000", new ByteArrayContent(Jpeg(64, 48))));
        // With w and h, the JPEG is accepted and thumbState becomes 1. The given 4000×3000 is
        // stored as the asset's size, not the thumbnail's 64×48.
        Assert.Equal((1, 4000, 3000), (put.GetProperty("thumbState").GetInt32(), put.GetProperty("width").GetInt32(), put.GetProperty("height").GetInt32()));
        // The change number moves past the cursor, so a syncing client picks up the new thumbnail.
        Assert.True(put.GetProperty("changeSeq").GetInt64() > cursor);
        var thumb = await admin.GetAsync($"/api/assets/{first}/thumb");
        Assert.Equal("image/jpeg", thumb.Content.Headers.ContentType?.MediaType);
        // A phone that drops off while sending a thumbnail leaves no part behind.
        var upload = Path.Combine(server.StoragePath, ".thumbs", "0", $"{first}_u.jpg.upload");
        using (var tcp = new TcpClient())
        {
            await tcp.ConnectAsync(IPAddress.Loopback, server.Port);
            // The raw request announces 1000 bytes but sends only the 7 of partial. The connection
            // then closes when tcp is disposed, and the server must remove the partial file.
            await tcp.GetStream().WriteAsync(Encoding.ASCII.GetBytes($"PUT /api/assets/{first}/thumb HTTP/1.1\r\nHost: x\r\n" +
                $"Authorization: {admin.DefaultRequestHeaders.Authorization}\r\nContent-Length: 1000\r\n\r\npartial"));
            await TestServer.Until(() => Task.FromResult(File.Exists(upload)), 10, "the thumbnail upload");
        }
        await TestServer.Until(() => Task.FromResult(!File.Exists(upload)), 10, "the part to go");

        // Another account sees none of it.
        await server.AddUserAsync("bob");
        var bob = await server.SignInAsync("bob");
        // Another account gets 404, not 403, for both the asset and its original.
        Assert.Equal(HttpStatusCode.NotFound, (await bob.GetAsync($"/api/assets/{first}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await bob.GetAsync($"/api/assets/{first}/original")).StatusCode);
        Assert.Empty((await bob.GetFromJsonAsync<JsonElement>("/api/assets?since=0")).GetProperty("assets").EnumerateArray());
    }

    [Fact]
    public async Task Bin_moves_the_file_into_trash_and_restore_puts_it_back()
    {
        await using var server = await TestServer.StartAsync();
        var admin = await server.AdminAsync();
        var id = await UploadAsync(admin, Encoding.UTF8.GetBytes("to the bin"), "bin.txt", new DateTime(2022, 7, 1, 12, 0, 0, DateTimeKind.Utc));
        var kept = Path.Combine(server.StoragePath, "admin", "2022", "07", "bin.txt");
        // Binning moves the file to the same relative path under .trash, and restoring moves it
        // back.
        var trashed = Path.Combine(server.StoragePath, ".trash", "admin", "2022", "07", "bin.txt");

        var deleted = await Json(await admin.DeleteAsync($"/api/assets/{id}"));
        Assert.True(deleted.GetProperty("deleted").GetBoolean());
        Assert.True(File.Exists(trashed) && !File.Exists(kept));
        var restored = await Json(await admin.PostAsync($"/api/assets/{id}/restore", null));
        Assert.False(restored.GetProperty("deleted").GetBoolean());
        // Restoring raises the change number again, so clients see the asset come back.
        Assert.True(restored.GetProperty("changeSeq").GetInt64() > deleted.GetProperty("changeSeq").GetInt64());
        Assert.True(File.Exists(kept) && !File.Exists(trashed));

        // Emptied from the bin by hand: nothing left to restore.
        await admin.DeleteAsync($"/api/assets/{id}");
        File.Delete(trashed);
        // With the trashed file deleted by hand, restore answers 410 Gone.
        Assert.Equal(HttpStatusCode.Gone, (await admin.PostAsync($"/api/assets/{id}/restore", null)).StatusCode);
    }

    [Fact]
    public async Task An_uploaded_jpeg_gets_small_and_medium_thumbnails_and_its_size()
    {
        await using var server = await TestServer.StartAsync();
        var admin = await server.AdminAsync();
        // A 2000×1000 JPEG: its 2:1 shape is what the thumbnail sizes are checked against.
        var id = await UploadAsync(admin, Jpeg(2000, 1000), "photo.jpg");

        var asset = await ThumbSettledAsync(admin, id);
        Assert.Equal((1, 2000, 1000), (asset.GetProperty("thumbState").GetInt32(), asset.GetProperty("width").GetInt32(), asset.GetProperty("height").GetInt32()));
        using var small = SKBitmap.Decode(Path.Combine(server.StoragePath, ".thumbs", "0", $"{id}_s.jpg"));
        using var medium = SKBitmap.Decode(await admin.GetByteArrayAsync($"/api/assets/{id}/thumb?size=m"));
        // The small thumbnail keeps the 2:1 shape at 400×200.
        Assert.Equal((400, 200), (small.Width, small.Height));
        // The JPEG decoder scales in eighths, so the medium one may come out a little under its limit.
        Assert.InRange(medium.Width, 1201, 1600);
        // The medium thumbnail keeps the exact 2:1 shape whatever width it ends up with.
        Assert.Equal(medium.Width, medium.Height * 2);
    }

    // --- helpers the album and storage tests use too ---

    public static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Any response body as JSON, whatever its status code, so error bodies can be read too.
    /// </summary>
    public static async Task<JsonElement> Json(HttpResponseMessage res) => await res.Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// Sends one chunk. The offset must equal the bytes the server already holds; otherwise it
    /// answers 409 with its own offset.
    /// </summary>
    public static Task<HttpResponseMessage> PatchAsync(HttpClient client, string id, long offset, byte[] bytes)
    {
        var req = new HttpRequestMessage(HttpMethod.Patch, $"/api/uploads/{id}") { Content = new ByteArrayContent(bytes) };
        req.Headers.Add("Upload-Offset", offset.ToString());
        return client.SendAsync(req);
    }

    /// <summary>
    /// Announces an upload named a.txt with the given size and hash, and returns only its id.
    /// </summary>
    static async Task<string> StartAsync(HttpClient client, long size, string sha)
        => (await Json(await client.PostAsJsonAsync("/api/uploads", new { fileName = "a.txt", size, sha256 = sha })))
            .GetProperty("upload").GetString()!;

    // A whole file sent in one chunk; the new asset's id.
    public static async Task<long> UploadAsync(HttpClient client, byte[] bytes, string name = "note.txt", DateTime? takenAt = null)
    {
        // The whole file goes in a single PATCH at offset 0, and the id of the asset it completes
        // is returned.
        var start = await Json(await client.PostAsJsonAsync("/api/uploads",
            new { fileName = name, size = bytes.Length, sha256 = Sha(bytes), takenAt }));
        return (await Json(await PatchAsync(client, start.GetProperty("upload").GetString()!, 0, bytes))).GetProperty("id").GetInt64();
    }

    // The background thumbnail pass changes the asset; wait for it so listings hold still.
    public static async Task<JsonElement> ThumbSettledAsync(HttpClient client, long id)
    {
        // Polls the asset until thumbState leaves 0, giving up after the limit of 30, and returns
        // the last answer it read.
        JsonElement asset = default;
        await TestServer.Until(async () =>
        {
            asset = await client.GetFromJsonAsync<JsonElement>($"/api/assets/{id}");
            return asset.GetProperty("thumbState").GetInt32() != 0;
        }, 30, "the thumbnail pass");
        return asset;
    }

    /// <summary>
    /// A solid-colour bitmap of the given size, encoded as a JPEG at quality 80, so the decoded
    /// width and height are known.
    /// </summary>
    public static byte[] Jpeg(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.SteelBlue);
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 80);
        return data.ToArray();
    }
}
