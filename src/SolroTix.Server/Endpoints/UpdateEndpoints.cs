/*
 * Maps an authenticated POST endpoint that accepts an update package from the local network,
 * checks its signature and schedules it for installation. The body is saved through UpdateService
 * before verification. A failed signature deletes the saved file. A version that is not newer, or
 * that failed before, gets an OK response but is not scheduled.
 */
using SolroTix.Server.Data;
using SolroTix.Server.Infrastructure;
using SolroTix.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace SolroTix.Server.Endpoints;

public static class UpdateEndpoints
{
    /// <summary>
    /// A new version is uploaded straight from the desktop app. The app builds
    /// the package, signs it and ships both - the server only checks the
    /// signature before scheduling the update.
    /// </summary>
    public static void MapUpdates(this WebApplication app)
    {
        var group = app.MapGroup("/api/update").RequireAuthorization();

        group.MapPost("/package", async (HttpContext ctx, UpdateService up) =>
        {
            // These checks run before the body is read, so a rejected caller never streams a
            // package to disk.
            if (!LicenseService.FromLocalNetwork(ctx))
                return Api.Error(403, L.T("srv.updateHomeOnly"));
            if (!UpdateService.CanSelfUpdate)
                return Api.Error(400, L.T("srv.updateWindowsOnly"));

            var sig = ctx.Request.Headers["X-Update-Signature"].ToString();
            var (pkg, problem) = await up.SaveUpload(ctx.Request.Body, ctx.RequestAborted);
            if (problem != null) return Api.Error(400, problem);

            if (!UpdateService.SignatureOk(pkg!.Path, sig))
            {
                // The saved package is removed so an unverified file does not stay on disk.
                File.Delete(pkg.Path);
                return Api.Error(400, L.T("srv.updateBadSignature"));
            }
            UpdateService.SaveSignature(pkg, sig);

            if (!UpdateService.IsNewer(pkg.Version))
                return Results.Ok(new { current = "0.18.3" });
            // A version that failed before is reported back rather than scheduled again.
            if (up.FailedBefore(pkg.Version))
                return Results.Ok(new { failedBefore = pkg.Version });

            up.Schedule(pkg, "received from the app");
            return Results.Ok(new { scheduled = pkg.Version });
        }).WithMetadata(new RequestSizeLimitAttribute(1024L * 1024 * 1024));
    }
}
