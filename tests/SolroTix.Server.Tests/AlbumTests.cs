/*
 * Exercises the album API on a free-plan test server, using AssetTests' upload helpers through a
 * static import. The first test takes one album through the whole cycle: it is created, filled,
 * renamed, given a cover, emptied and deleted, and sharing is refused along the way with
 * plan_limit. The second test writes a shared album straight into the database, as if it had been
 * made under a plan that allowed sharing. It then signs in a second user and checks what that user
 * may list, open, change, remove and add.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using SolroTix.Server.Data;
using static SolroTix.Server.Tests.AssetTests;

namespace SolroTix.Server.Tests;

public class AlbumTests
{
    [Fact]
    public async Task Albums_are_made_filled_renamed_given_a_cover_and_deleted_but_not_shared_on_free()
    {
        await using var server = await TestServer.StartAsync();
        var admin = await server.AdminAsync();
        // The two uploads get taken dates three years apart, so the order and the default cover
        // can be checked.
        var older = await UploadAsync(admin, Encoding.UTF8.GetBytes("older"), "older.txt", new DateTime(2020, 1, 1, 12, 0, 0, DateTimeKind.Utc));
        var newer = await UploadAsync(admin, Encoding.UTF8.GetBytes("newer"), "newer.txt", new DateTime(2023, 1, 1, 12, 0, 0, DateTimeKind.Utc));

        // A name of only spaces is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/albums", new { name = "  " })).StatusCode);
        var shared = await admin.PostAsJsonAsync("/api/albums", new { name = "Family", shared = true });
        Assert.Equal(HttpStatusCode.Forbidden, shared.StatusCode);
        // On free, a shared album is refused with 403, and the error's extra field says
        // plan_limit.
        Assert.Equal("plan_limit", (await Json(shared)).GetProperty("extra").GetString());

        // The name is sent with spaces around it, and the listing below shows it trimmed to Trip.
        var id = (await Json(await admin.PostAsJsonAsync("/api/albums", new { name = " Trip " }))).GetProperty("id").GetInt32();
        // 999 names no asset. Of the three ids, two are added, none was already there and one is
        // rejected.
        var add = await Json(await admin.PostAsJsonAsync($"/api/albums/{id}/items", new { assetIds = new[] { older, newer, 999L } }));
        Assert.Equal((2, 0, 1), (add.GetProperty("added").GetInt32(), add.GetProperty("already").GetInt32(), add.GetProperty("rejected").GetInt32()));
        var items = await admin.GetFromJsonAsync<JsonElement>($"/api/albums/{id}/items");
        // Items come newest first by taken date: the 2023 upload before the 2020 one.
        Assert.Equal([newer, older], items.EnumerateArray().Select(i => i.GetProperty("asset").GetProperty("id").GetInt64()));

        // The cover is the newest photo until one is chosen; a photo not in the album is no cover.
        var album = Assert.Single((await admin.GetFromJsonAsync<JsonElement>("/api/albums")).EnumerateArray());
        Assert.Equal(("Trip", 2, newer), (album.GetProperty("name").GetString(), album.GetProperty("count").GetInt32(), album.GetProperty("coverAssetId").GetInt64()));
        // The new name and the chosen cover go in one PUT. Its answer is not checked; the listing
        // that follows is.
        await admin.PutAsJsonAsync($"/api/albums/{id}", new { name = "Summer", coverAssetId = older });
        album = Assert.Single((await admin.GetFromJsonAsync<JsonElement>("/api/albums")).EnumerateArray());
        Assert.Equal(("Summer", older), (album.GetProperty("name").GetString(), album.GetProperty("coverAssetId").GetInt64()));
        // Turning an existing album shared is refused on free, just like creating one shared.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.PutAsJsonAsync($"/api/albums/{id}", new { shared = true })).StatusCode);

        // The chosen cover itself is removed from the album.
        var removed = await Json(await admin.PostAsJsonAsync($"/api/albums/{id}/items/remove", new { assetIds = new[] { older } }));
        Assert.Equal(1, removed.GetProperty("removed").GetInt32());
        album = Assert.Single((await admin.GetFromJsonAsync<JsonElement>("/api/albums")).EnumerateArray());
        // With the chosen cover gone, the cover falls back to the newest item left.
        Assert.Equal((1, newer), (album.GetProperty("count").GetInt32(), album.GetProperty("coverAssetId").GetInt64()));

        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/albums/{id}")).StatusCode);
        Assert.Empty((await admin.GetFromJsonAsync<JsonElement>("/api/albums")).EnumerateArray());
        using var db = server.OpenDb();
        // Deleting the album also removed its item rows, checked straight in the database.
        Assert.Empty(db.AlbumItems);
    }

    [Fact]
    public async Task Others_see_no_private_album_and_a_shared_one_is_inactive_without_the_family_plan()
    {
        await using var server = await TestServer.StartAsync();
        var admin = await server.AdminAsync();
        var photo = await UploadAsync(admin, Encoding.UTF8.GetBytes("mine"));
        var own = (await Json(await admin.PostAsJsonAsync("/api/albums", new { name = "Private" }))).GetProperty("id").GetInt32();
        await admin.PostAsJsonAsync($"/api/albums/{own}/items", new { assetIds = new[] { photo } });
        int sharedId;
        // The API would refuse to share on free, so the album is written directly, owned by user
        // id 1.
        using (var db = server.OpenDb())
        {
            // Shared while the plan allowed it.
            var album = new Album { OwnerId = 1, Name = "Family", IsShared = true, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
            db.Albums.Add(album);
            // This first save gives the album its generated Id, which the item row needs.
            db.SaveChanges();
            db.AlbumItems.Add(new AlbumItem { AlbumId = album.Id, AssetId = photo, AddedByUserId = 1, AddedAt = DateTime.UtcNow });
            // The cover is set only after the item exists, and it is saved in a second round.
            album.CoverAssetId = photo;
            db.SaveChanges();
            sharedId = album.Id;
        }

        await server.AddUserAsync("bob");
        var bob = await server.SignInAsync("bob");
        // Bob sees one album, the shared one. The admin's private album is not listed at all.
        var seen = Assert.Single((await bob.GetFromJsonAsync<JsonElement>("/api/albums")).EnumerateArray());
        Assert.Equal(sharedId, seen.GetProperty("id").GetInt32());
        // The shared album shows as inactive for bob and is marked as not his.
        Assert.True(seen.GetProperty("inactive").GetBoolean());
        Assert.False(seen.GetProperty("mine").GetBoolean());
        // The inactive shared album answers bob with 403, while the private one below answers 404,
        // as if it did not exist.
        Assert.Equal(HttpStatusCode.Forbidden, (await bob.GetAsync($"/api/albums/{sharedId}/items")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await bob.PutAsJsonAsync($"/api/albums/{sharedId}", new { name = "Mine now" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await bob.GetAsync($"/api/albums/{own}/items")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await bob.DeleteAsync($"/api/albums/{own}")).StatusCode);
        // Nor can a photo of the shared album be opened without the plan.
        Assert.Equal(HttpStatusCode.NotFound, (await bob.GetAsync($"/api/assets/{photo}/original")).StatusCode);
        // A guest takes out only what the guest added, and the owner's cover stays.
        var removed = await Json(await bob.PostAsJsonAsync($"/api/albums/{sharedId}/items/remove", new { assetIds = new[] { photo } }));
        // Bob added none of the shared album's items, so his request to remove the admin's photo
        // removes nothing.
        Assert.Equal(0, removed.GetProperty("removed").GetInt32());
        // The cover, read straight from the database, still points at the photo.
        using (var db = server.OpenDb()) Assert.Equal(photo, db.Albums.Find(sharedId)!.CoverAssetId);

        var bobs = (await Json(await bob.PostAsJsonAsync("/api/albums", new { name = "Bob's" }))).GetProperty("id").GetInt32();
        // Bob's own album cannot take a photo he may not open: it is rejected, not added.
        var add = await Json(await bob.PostAsJsonAsync($"/api/albums/{bobs}/items", new { assetIds = new[] { photo } }));
        Assert.Equal((0, 1), (add.GetProperty("added").GetInt32(), add.GetProperty("rejected").GetInt32()));
    }
}
