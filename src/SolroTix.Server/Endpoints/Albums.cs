/*
 * Serves the album API: listing the albums a user can see, creating, renaming, sharing and
 * deleting them, and adding or removing their assets. Each handler reads the caller's id from the
 * signed-in user and works through AppDb, with LicenseService deciding whether the family plan is
 * active. Visibility is checked first: an album the caller may not see answers 404, and only its
 * owner may change or delete it. Shared albums need the family plan to be created, opened or
 * filled, while the list still shows them, marked inactive.
 */
using SolroTix.Server.Auth;
using SolroTix.Server.Data;
using SolroTix.Server.Infrastructure;
using SolroTix.Server.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace SolroTix.Server.Endpoints;

/// <summary>The album endpoints.</summary>
public static class Albums
{
    /// <summary>
    /// Longest album name CleanName keeps; longer names are passed through Trunc with this limit.
    /// </summary>
    const int MaxName = 80;

    /// <summary>The assets a user may see: their own, and on the family plan those in shared
    /// albums. Never another user's private ones.</summary>
    public static Task<Asset?> ViewableAsset(AppDb db, long id, int uid, bool family)
        => db.Assets.FirstOrDefaultAsync(x =>
            x.Id == id && (x.UserId == uid
                || (family && db.AlbumItems.Any(i => i.AssetId == x.Id
                    && db.Albums.Any(al => al.Id == i.AlbumId && al.IsShared)))));

    /// <summary>
    /// Same rule as the list filter; handlers give an unseen album the same 404 as a missing one,
    /// so another user's private album looks absent.
    /// </summary>
    static bool CanSee(Album a, int uid) => a.OwnerId == uid || a.IsShared;

    public static void MapAlbums(this WebApplication app)
    {
        // The whole group requires authorization, so every handler below has a signed-in user to
        // take UserId from.
        var g = app.MapGroup("/api/albums").RequireAuthorization();

        g.MapGet("/", async (HttpContext ctx, AppDb db, LicenseService license) =>
        {
            var uid = ctx.User.UserId();
            var family = license.Current.Data.Family;
            var albums = await db.Albums
                .Where(a => a.OwnerId == uid || a.IsShared)
                .ToListAsync();
            var ids = albums.Select(a => a.Id).ToList();
            // One row per album item whose asset is not deleted, for all listed albums at once, so
            // counts and covers skip deleted assets.
            var covers = await db.AlbumItems.Join(db.Assets, i => i.AssetId, s => s.Id,
                    (i, s) => new { i, s })
                .Where(x => ids.Contains(x.i.AlbumId) && x.s.DeletedAt == null)
                .Select(x => new { x.i.AlbumId, x.s.Id, x.s.TakenAt })
                .ToListAsync();
            var byAlbum = covers.GroupBy(x => x.AlbumId).ToDictionary(x => x.Key, x => x.ToList());
            // Owner names are looked up in one query; an owner with no user row gets an empty name
            // below.
            var owners = await db.Users.Where(u => albums.Select(a => a.OwnerId).Contains(u.Id))
                .ToDictionaryAsync(u => u.Id, u => u.DisplayName);
            // Newest-updated albums come first.
            return Results.Ok(albums.OrderByDescending(a => a.UpdatedAt).Select(a =>
            {
                var v = byAlbum.GetValueOrDefault(a.Id) ?? [];
                // A chosen cover is kept only while its asset is still a live item; otherwise the
                // most recently taken item is used, e.g. items taken on days 1 and 3 with no valid
                // cover give the day-3 item, and an empty album gives null.
                var cover = a.CoverAssetId is { } c && v.Any(x => x.Id == c)
                    ? c
                    : v.OrderByDescending(x => x.TakenAt).Select(x => (long?)x.Id).FirstOrDefault();
                return new
                {
                    id = a.Id, name = a.Name, shared = a.IsShared,
                    ownerId = a.OwnerId, ownerName = owners.GetValueOrDefault(a.OwnerId) ?? "",
                    mine = a.OwnerId == uid, count = v.Count, coverAssetId = cover,
                    updatedAt = a.UpdatedAt,
                    inactive = a.IsShared && !family,
                };
            }));
        });

        g.MapPost("/", async (AlbumRequest req, HttpContext ctx, AppDb db, LicenseService license) =>
        {
            var name = CleanName(req.Name);
            if (name is null) return Api.Error(400, L.T("srv.albumNameRequired"));
            // Shared left null creates a private album, which needs no family plan.
            if (req.Shared == true && !license.Current.Data.Family) return FamilyNotIncluded();
            var now = DateTime.UtcNow;
            var album = new Album { OwnerId = ctx.User.UserId(), Name = name,
                IsShared = req.Shared ?? false, CreatedAt = now, UpdatedAt = now };
            db.Albums.Add(album);
            await db.SaveChangesAsync();
            return Results.Ok(new { id = album.Id, name = album.Name, shared = album.IsShared });
        });

        // Partial update: a null Name, Shared or CoverAssetId leaves that field as it is.
        g.MapPut("/{id:int}", async (int id, AlbumRequest req, HttpContext ctx, AppDb db, LicenseService license) =>
        {
            var uid = ctx.User.UserId();
            var album = await db.Albums.FindAsync(id);
            if (album is null || !CanSee(album, uid)) return Api.Error(404, L.T("srv.albumNotFound"));
            // Visibility is checked before ownership, so a guest of a shared album gets 403 here
            // while others get 404.
            if (album.OwnerId != uid) return Api.Error(403, L.T("srv.albumNotOwner"));
            if (req.Name is not null)
            {
                var name = CleanName(req.Name);
                if (name is null) return Api.Error(400, L.T("srv.albumNameRequired"));
                album.Name = name;
            }
            if (req.Shared is { } shared && shared != album.IsShared)
            {
                // Turning sharing off is allowed without the family plan; only turning it on is
                // gated.
                if (shared && !license.Current.Data.Family) return FamilyNotIncluded();
                album.IsShared = shared;
                // when sharing ends, the other users' items leave the album
                if (!shared)
                    await db.AlbumItems.Where(i => i.AlbumId == id
                        && db.Assets.Any(s => s.Id == i.AssetId && s.UserId != uid))
                        .ExecuteDeleteAsync();
            }
            if (req.CoverAssetId is { } cover)
            {
                // A cover that is not an item of this album clears the cover to null instead of
                // failing the request.
                album.CoverAssetId = await db.AlbumItems
                    .AnyAsync(i => i.AlbumId == id && i.AssetId == cover) ? cover : null;
            }
            album.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return Results.Ok(new { id = album.Id, name = album.Name, shared = album.IsShared });
        });

        g.MapDelete("/{id:int}", async (int id, HttpContext ctx, AppDb db) =>
        {
            var uid = ctx.User.UserId();
            var album = await db.Albums.FindAsync(id);
            if (album is null || !CanSee(album, uid)) return Api.Error(404, L.T("srv.albumNotFound"));
            if (album.OwnerId != uid) return Api.Error(403, L.T("srv.albumNotOwner"));
            // Items are deleted first so no item row is left pointing at the removed album.
            await db.AlbumItems.Where(i => i.AlbumId == id).ExecuteDeleteAsync();
            db.Albums.Remove(album);
            await db.SaveChangesAsync();
            return Results.Ok(new { ok = true });
        });

        g.MapGet("/{id:int}/items", async (int id, HttpContext ctx, AppDb db, LicenseService license) =>
        {
            var uid = ctx.User.UserId();
            var album = await db.Albums.FindAsync(id);
            if (album is null || !CanSee(album, uid)) return Api.Error(404, L.T("srv.albumNotFound"));
            // without the family plan a shared album's contents are not handed out
            if (album.IsShared && !license.Current.Data.Family) return FamilyNotIncluded();
            // Inner joins drop items whose asset is deleted or whose asset owner has no user row;
            // results are newest taken first.
            var rows = await db.AlbumItems.Where(i => i.AlbumId == id)
                .Join(db.Assets, i => i.AssetId, s => s.Id, (i, s) => new { i, s })
                .Where(x => x.s.DeletedAt == null)
                .OrderByDescending(x => x.s.TakenAt)
                .Join(db.Users, x => x.s.UserId, u => u.Id,
                    (x, u) => new { x.s, x.i.AddedByUserId, OwnerName = u.DisplayName })
                .ToListAsync();
            return Results.Ok(rows.Select(r => new
            {
                asset = AssetDto.From(r.s),
                ownerName = r.OwnerName,
                mine = r.s.UserId == uid,
                canRemove = r.AddedByUserId == uid || album.OwnerId == uid,
            }));
        });

        g.MapPost("/{id:int}/items", async (int id, AssetIdsRequest req, HttpContext ctx, AppDb db, LicenseService license) =>
        {
            var uid = ctx.User.UserId();
            var album = await db.Albums.FindAsync(id);
            if (album is null || !CanSee(album, uid)) return Api.Error(404, L.T("srv.albumNotFound"));
            // Guests of a shared album can add items here, since CanSee and not ownership is the
            // check.
            if (album.IsShared && !license.Current.Data.Family) return FamilyNotIncluded();
            // Duplicates are removed and at most 5000 ids are considered.
            var ids = (req.AssetIds ?? []).Distinct().Take(5000).ToList();
            // Only the caller's own live assets can be added; anything else counts as rejected.
            var own = await db.Assets.Where(s => ids.Contains(s.Id) && s.UserId == uid
                && s.DeletedAt == null).Select(s => s.Id).ToListAsync();
            var now = DateTime.UtcNow;
            var existing = await db.AlbumItems.Where(i => i.AlbumId == id && own.Contains(i.AssetId))
                .Select(i => i.AssetId).ToListAsync();
            var newIds = own.Except(existing).ToList();
            db.AlbumItems.AddRange(newIds.Select(a => new AlbumItem
                { AlbumId = id, AssetId = a, AddedByUserId = uid, AddedAt = now }));
            album.UpdatedAt = now;
            await db.SaveChangesAsync();
            // Example: ids 7, 7, 8 and 9, with 9 another user's and 7 already in the album, give
            // ids [7,8,9] and own [7,8], so added 1, already 1, rejected 1.
            return Results.Ok(new { added = newIds.Count, already = existing.Count,
                rejected = ids.Count - own.Count });
        });

        g.MapPost("/{id:int}/items/remove", async (int id, AssetIdsRequest req, HttpContext ctx, AppDb db) =>
        {
            var uid = ctx.User.UserId();
            var album = await db.Albums.FindAsync(id);
            if (album is null || !CanSee(album, uid)) return Api.Error(404, L.T("srv.albumNotFound"));
            var ids = (req.AssetIds ?? []).Distinct().Take(5000).ToList();
            // the owner may take out anyone's items, anyone else (a guest) only their own
            var removed = await db.AlbumItems
                .Where(i => i.AlbumId == id && ids.Contains(i.AssetId)
                    && (i.AddedByUserId == uid || album.OwnerId == uid))
                .ExecuteDeleteAsync();
            // The cover is cleared only if it was asked for and its item is really gone, which a
            // guest's request may not achieve.
            if (album.CoverAssetId is { } cover && ids.Contains(cover)
                && !await db.AlbumItems.AnyAsync(i => i.AlbumId == id && i.AssetId == cover)) album.CoverAssetId = null;
            album.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return Results.Ok(new { removed });
        });
    }

    /// <summary>
    /// The 403 carries the extra "plan_limit" argument so clients can tell a plan limit from an
    /// ownership refusal.
    /// </summary>
    static IResult FamilyNotIncluded() =>
        Api.Error(403, L.T("srv.familyNotIncluded"), "plan_limit");

    static string? CleanName(string? name)
    {
        // Null or all-whitespace names become null, which callers turn into a 400.
        var n = (name ?? "").Trim();
        return n.Length == 0 ? null : n.Trunc(MaxName);
    }

    public sealed record AlbumRequest(string? Name, bool? Shared, long? CoverAssetId);
    public sealed record AssetIdsRequest(List<long>? AssetIds);
}
