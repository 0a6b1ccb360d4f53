/*
 * Maps the authenticated /api/google endpoints for two import routes. One is a picker session
 * driven by a client-supplied session id and access token. The other is Takeout exports that
 * TakeoutWatcher finds on disk and a single GoogleImport works through. Every handler keys its
 * work on the caller's user id. Per-user state lives in the injected services, and the handlers
 * only translate their results into HTTP responses.
 */
using SolroTix.Server.Auth;
using SolroTix.Server.Data;
using SolroTix.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace SolroTix.Server.Endpoints;

public static class GoogleEndpoints
{
    public static void MapGoogle(this WebApplication app)
    {
        // The whole group requires authorization, so UserId() is available in every handler.
        var g = app.MapGroup("/api/google").RequireAuthorization();

        g.MapGet("/import", (HttpContext ctx, GooglePhotosPicker picker) =>
            Results.Ok(picker.Snapshot(ctx.User.UserId())));

        g.MapPost("/import", async (StartRequest req, HttpContext ctx, GooglePhotosPicker picker,
                                    LicenseService license, AppDb db) =>
        {
            var userId = ctx.User.UserId();
            // The plan limit is checked before any picker session starts. A denial returns 403
            // with the code "plan_limit".
            if (await license.UploadDenied(db, userId) is { } denied) return Api.Error(403, denied, "plan_limit");
            // Start returns an error message or null. A message becomes 409, and otherwise the new
            // snapshot is returned.
            var error = picker.Start(userId, req.SessionId ?? "", req.AccessToken ?? "");
            return error != null ? Api.Error(409, error)
                                 : Results.Ok(picker.Snapshot(userId));
        });

        g.MapPost("/token", (TokenRequest req, HttpContext ctx, GooglePhotosPicker picker) =>
            Results.Ok(new { ok = picker.UpdateToken(ctx.User.UserId(), req.AccessToken ?? "") }));

        g.MapGet("/takeout", async (HttpContext ctx, TakeoutWatcher watcher, GoogleImport import, AppDb db) =>
        {
            var userId = ctx.User.UserId();
            // The inbox folder is only ensured for users who have a FolderName. Otherwise inbox is
            // null.
            var folder = await db.Users.Where(u => u.Id == userId).Select(u => u.FolderName).FirstOrDefaultAsync();
            return Results.Ok(new
            {
                inbox = string.IsNullOrEmpty(folder) ? null : watcher.EnsureInbox(folder),
                exports = watcher.Exports.Select(e => new
                {
                    id = e.Id, size = e.Size, parts = e.Parts.Count,
                    ready = e.Parts.Count(p => p.Ready || p.Imported),
                    imported = e.Parts.Count(p => p.Imported),
                    mine = e.UserId == userId,
                    busy = e.UserId != null && e.UserId != userId,
                    importedSize = e.Parts.Where(p => p.Imported).Sum(p => p.Size)
                }),
                state = import.UserId == userId ? (object?)import.Snapshot() : null
            });
        });

        g.MapPost("/takeout/{id}/import", (string id, HttpContext ctx, TakeoutWatcher watcher) =>
        {
            // A non-null message from Claim, such as when another user holds the export, becomes
            // 409.
            var error = watcher.Claim(id, ctx.User.UserId());
            return error == null ? Results.Ok(new { ok = true }) : Api.Error(409, error);
        });

        g.MapPost("/takeout/{id}/cleanup", (string id, HttpContext ctx, TakeoutWatcher watcher) =>
        {
            var (deleted, freed) = watcher.Cleanup(id, ctx.User.UserId());
            return Results.Ok(new { deleted, freed });
        });

        g.MapPost("/takeout/cancel", (HttpContext ctx, GoogleImport import, TakeoutWatcher watcher) =>
        {
            // The claim is always released, but the running import is cancelled only when it
            // belongs to the caller.
            watcher.Unclaim(ctx.User.UserId());
            if (import.UserId == ctx.User.UserId()) import.Cancel();
            return Results.Ok(new { ok = true });
        });

        g.MapPost("/import/cancel", (HttpContext ctx, GooglePhotosPicker picker) =>
        {
            picker.Cancel(ctx.User.UserId());
            return Results.Ok(picker.Snapshot(ctx.User.UserId()));
        });
    }

    public record StartRequest(string? SessionId, string? AccessToken);
    public record TokenRequest(string? AccessToken);
}
