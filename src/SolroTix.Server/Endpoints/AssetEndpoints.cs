/*
 * Maps the authenticated HTTP routes for chunked uploads and for a user's stored files. The upload
 * routes check the plan limit and then hand the work to UploadService. The asset routes look up
 * rows in AppDb, either limited to the caller's user id or through Albums.ViewableAsset. Each
 * change to an asset stamps a fresh ChangeSeq from AssetSequence before saving, so the change
 * shows up in the cursor-based listing. Delete moves the stored file into the trash and restore
 * moves it back, which keeps RelativePath in step with where the file lies on disk.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using SolroTix.Server.Auth;
using SolroTix.Server.Data;
using SolroTix.Server.Infrastructure;
using SolroTix.Server.Services;
using static SolroTix.Server.Endpoints.Api;

namespace SolroTix.Server.Endpoints;

public static class AssetEndpoints
{
    public static void MapAssets(this WebApplication app)
    {
        // ---- tus-lite uploads ----
        var up = app.MapGroup("/api/uploads").RequireAuthorization();

        up.MapPost("/", async (CreateUploadRequest req, HttpContext ctx, UploadService svc,
            LicenseService license, AppDb db) =>
        {
            // A non-null result is the reason for denial and ends the request with 403
            // "plan_limit" before any upload is created.
            var denied = await license.UploadDenied(db, ctx.User.UserId());
            if (denied is not null) return Api.Error(403, denied, "plan_limit");
            return await svc.CreateAsync(ctx.User.UserId(), ctx.User.DeviceId(), req, true);
        });

        up.MapGet("/{id}", (string id, HttpContext ctx, UploadService svc)
            => svc.StatusAsync(ctx.User.UserId(), id));

        up.MapPatch("/{id}", async (string id, HttpContext ctx, UploadService svc) =>
        {
            // A missing or non-numeric header fails TryParse, so it returns 400 just as a negative
            // offset does.
            if (!long.TryParse(ctx.Request.Headers["Upload-Offset"], out var offset) || offset < 0)
                return Api.Error(400, L.T("srv.needUploadOffset"));
            var feature = ctx.Features.Get<IHttpMaxRequestBodySizeFeature>();
            // The server's body size cap is lifted for this request so large chunks are accepted.
            // This is only possible while the feature is present and still writable.
            if (feature is { IsReadOnly: false }) feature.MaxRequestBodySize = null; // no limit on chunks
            // RequestAborted is passed along so a client disconnect can stop the append part-way.
            return await svc.AppendAsync(ctx.User.UserId(), id, offset, ctx.Request.Body, ctx.RequestAborted);
        });

        up.MapDelete("/{id}", (string id, HttpContext ctx, UploadService svc)
            => svc.CancelAsync(ctx.User.UserId(), id));

        // ---- assets ----
        var g = app.MapGroup("/api/assets").RequireAuthorization();

        g.MapPost("/check", async (CheckRequest req, HttpContext ctx, AppDb db) =>
        {
            var uid = ctx.User.UserId();
            // Hashes are trimmed, lower-cased, de-duplicated and capped at 5000, so " AB12 " and
            // "ab12" count as one lookup. A null list becomes empty and matches nothing.
            var hashes = (req.Sha256 ?? []).Select(h => h.Trim().ToLowerInvariant()).Distinct().Take(5000).ToList();
            // Deleted rows are returned as well, and the deleted flag lets the client tell a
            // trashed copy from a live one.
            var rows = await db.Assets.Where(a => a.UserId == uid && hashes.Contains(a.Sha256))
                .Select(a => new { sha256 = a.Sha256, assetId = a.Id, deleted = a.DeletedAt != null })
                .ToListAsync();
            return Ok(new { items = rows });
        });

        g.MapGet("/", async (HttpContext ctx, AppDb db, long since = 0, int limit = 500) =>
        {
            var uid = ctx.User.UserId();
            // Out-of-range values are pulled into 1..2000: limit=0 becomes 1, and 5000 becomes
            // 2000.
            limit = Math.Clamp(limit, 1, 2000);
            var rows = await db.Assets.Where(a => a.UserId == uid && a.ChangeSeq > since)
                .OrderBy(a => a.ChangeSeq).Take(limit + 1).ToListAsync();
            var more = rows.Count > limit;
            if (more) rows.RemoveAt(rows.Count - 1);
            return Ok(new { assets = rows.Select(AssetDto.From),
                            cursor = rows.Count > 0 ? rows[^1].ChangeSeq : since, more });
        });

        g.MapGet("/{id:long}", async (long id, HttpContext ctx, AppDb db) =>
        {
            var a = await db.Assets.FirstOrDefaultAsync(x => x.Id == id && x.UserId == ctx.User.UserId());
            return a is null ? Error(404, L.T("srv.fileNotFound")) : Ok(AssetDto.From(a));
        });

        g.MapGet("/{id:long}/original", async (long id, HttpContext ctx, AppDb db,
            StorageService storage, LicenseService license) =>
        {
            // Access goes through Albums.ViewableAsset with the plan's Family flag, not the plain
            // owner check used by the other asset routes.
            var a = await Albums.ViewableAsset(db, id, ctx.User.UserId(), license.Current.Data.Family);
            if (a is null) return Error(404, L.T("srv.fileNotFound"));
            var path = storage.Absolute(a.RelativePath);
            // A 410 response means the row exists but its file is absent, which is distinct from
            // the 404 for an unknown id.
            if (!File.Exists(path)) return Error(410, L.T("srv.fileMissingInStorage"));
            // Range processing lets clients seek or resume partial downloads of the original.
            return Results.File(path, a.MimeType, lastModified: a.UploadedAt, enableRangeProcessing: true);
        });

        g.MapGet("/{id:long}/thumb", async (long id, HttpContext ctx, AppDb db,
            ThumbStore store, LicenseService license, string? size) =>
        {
            var a = await Albums.ViewableAsset(db, id, ctx.User.UserId(), license.Current.Data.Family);
            if (a is null) return Error(404, L.T("srv.fileNotFound"));
            // Any size other than "m", including none at all, falls back to 's'.
            var px = size == "m" ? 'm' : 's';
            var path = store.PathFor(a.Id, px);
            // The thumbState is included so a client can tell a thumbnail that is still pending
            // from one that failed.
            if (!File.Exists(path))
                return Results.Json(new { message = L.T("srv.noThumbYet"), thumbState = a.ThumbState },
                    statusCode: 404);
            // A thumbnail never changes → cache it hard.
            ctx.Response.Headers.CacheControl = "private, max-age=31536000, immutable";
            return Results.File(path, "image/jpeg", lastModified: File.GetLastWriteTimeUtc(path));
        });

        g.MapPut("/{id:long}/thumb", async (long id, HttpContext ctx, AppDb db,
            ThumbStore store, AssetSequence seq, int? w, int? h) =>
        {
            var a = await db.Assets.FirstOrDefaultAsync(x => x.Id == id && x.UserId == ctx.User.UserId());
            if (a is null) return Error(404, L.T("srv.fileNotFound"));
            // Only a declared Content-Length over 10 MiB (10485760 bytes) is rejected here. A body
            // sent without a length passes this check.
            if (ctx.Request.ContentLength is > 10 * 1024 * 1024) return Error(413, L.T("srv.thumbTooBig"));

            // The raw upload is staged next to the thumbnail paths, under the 'u' variant with an
            // ".upload" suffix.
            var tmp = store.PathFor(a.Id, 'u') + ".upload";
            Directory.CreateDirectory(Path.GetDirectoryName(tmp)!);
            // The finally block removes the staging file on every exit, including the badImage
            // return and any exceptions.
            try
            {
                // The using scope closes the file before Generate reads it.
                await using (var fs = File.Create(tmp))
                    await ctx.Request.Body.CopyToAsync(fs);
                var dims = store.Generate(a.Id, tmp);
                if (dims is null) return Error(400, L.T("srv.badImage"));
                a.ThumbState = ThumbState.Ready;
                (a.Width, a.Height) = (w > 0 && h > 0) ? (w.Value, h.Value) : dims.Value;
                a.ChangeSeq = seq.Next();
                await db.SaveChangesAsync();
                return Ok(AssetDto.From(a));
            }
            finally { File.Delete(tmp); }
        });

        g.MapDelete("/{id:long}", async (long id, HttpContext ctx, AppDb db,
            StorageService storage, AssetSequence seq) =>
        {
            var a = await db.Assets.FirstOrDefaultAsync(x => x.Id == id && x.UserId == ctx.User.UserId());
            if (a is null) return Error(404, L.T("srv.fileNotFound"));
            // Deleting an asset that is already in the trash changes nothing, so a repeated delete
            // returns the same result.
            if (a.DeletedAt is not null) return Ok(AssetDto.From(a)); // already in trash
            // If the file is already gone, the row is still marked deleted and its path is left as
            // it was.
            if (File.Exists(storage.Absolute(a.RelativePath)))
                a.RelativePath = storage.MoveToTrash(a.RelativePath); // into the bin folder
            a.DeletedAt = DateTime.UtcNow;
            a.ChangeSeq = seq.Next();
            await db.SaveChangesAsync();
            return Ok(AssetDto.From(a));
        });

        g.MapPost("/{id:long}/restore", async (long id, HttpContext ctx, AppDb db,
            StorageService storage, AssetSequence seq) =>
        {
            var a = await db.Assets.FirstOrDefaultAsync(x => x.Id == id && x.UserId == ctx.User.UserId());
            if (a is null) return Error(404, L.T("srv.fileNotFound"));
            if (a.DeletedAt is null) return Ok(AssetDto.From(a));
            // Restore needs the trashed file to still exist. Otherwise it returns 410 and the row
            // stays deleted.
            if (!File.Exists(storage.Absolute(a.RelativePath)))
                return Error(410, L.T("srv.fileGoneFromTrash"));
            a.RelativePath = storage.RestoreFromTrash(a.RelativePath);
            a.DeletedAt = null;
            a.ChangeSeq = seq.Next();
            await db.SaveChangesAsync();
            return Ok(AssetDto.From(a));
        });
    }

    /// <summary>
    /// Request body for /check. The handler treats a null list as empty.
    /// </summary>
    public sealed record CheckRequest(List<string> Sha256);
}
