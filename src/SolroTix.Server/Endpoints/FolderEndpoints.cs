/*
 * Provides admin-only folder browsing and folder creation endpoints for choosing a server storage
 * location. Both endpoints pass the same permission check, then turn the client's path into an
 * absolute one before touching the disk. The listing always includes the available roots: drives
 * on Windows, or the roots HostInfo reports elsewhere. Errors come back as localized Api.Error
 * responses rather than exceptions.
 */
using SolroTix.Server.Data;
using SolroTix.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;
using static SolroTix.Server.Infrastructure.L;

namespace SolroTix.Server.Endpoints;

public static class FolderEndpoints
{
    /// <summary>
    /// Admins always pass. Anyone else passes only while the user table is empty and
    /// AuthEndpoints.SetupAllowed agrees, so the picker works during first-run setup and is closed
    /// once any account exists.
    /// </summary>
    static async Task<bool> Allowed(HttpContext ctx, AppDb db, RuntimeInfo runtime) =>
        ctx.User.IsInRole("admin") ||
        (!await db.Users.AnyAsync() && AuthEndpoints.SetupAllowed(ctx, runtime));

    public static void MapFolders(this WebApplication app)
    {
        app.MapGet("/api/fs/dirs", async (string? path, HttpContext ctx, AppDb db, RuntimeInfo runtime) =>
        {
            if (!await Allowed(ctx, db, runtime)) return Api.Error(403, T("srv.fsDenied"));

            // With no path given, the client gets just the roots to start from, with no listing
            // and no free space.
            if (string.IsNullOrWhiteSpace(path))
                return Results.Ok(new
                {
                    path = "",
                    parent = (string?)null,
                    roots = Roots(),
                    dirs = Array.Empty<object>(),
                    free = (long?)null
                });

            string full;
            // GetFullPath resolves relative paths and ".." segments against the process directory.
            // A malformed path throws and is reported as 400 instead of failing the request.
            try { full = Path.GetFullPath(path.Trim()); }
            catch { return Api.Error(400, T("srv.badAddress", path)); }
            if (!Directory.Exists(full)) return Api.Error(404, T("srv.noSuchFolder", full));

            var dirs = new List<(string name, string full)>();
            // Only a failure to open the folder itself is turned into 403. Errors on single
            // entries are swallowed inside the loop, so one unreadable subfolder does not hide the
            // rest.
            try
            {
                foreach (var d in new DirectoryInfo(full).EnumerateDirectories())
                {
                    try
                    {
                        if ((d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                        if (d.Name.StartsWith('$') || d.Name.StartsWith('.')) continue; // $Recycle.Bin and friends
                        dirs.Add((d.Name, d.FullName));
                    }
                    catch { /* a single entry may be unreadable */ }
                }
            }
            catch (UnauthorizedAccessException) { return Api.Error(403, T("srv.folderNoAccess", full)); }

            // At a root, GetParent returns null and the client receives "" as the parent.
            var parent = Directory.GetParent(full)?.FullName;
            var free = HostInfo.FreeSpace(full);

            return Results.Ok(new
            {
                path = full,
                parent = parent ?? "",
                free,
                roots = Roots(),
                dirs = dirs.OrderBy(x => x.name, StringComparer.CurrentCultureIgnoreCase)
                           .Select(x => new { name = x.name, path = x.full })
                           .ToList()
            });
        });

        app.MapPost("/api/fs/mkdir", async (MkdirRequest req, HttpContext ctx, AppDb db, RuntimeInfo runtime) =>
        {
            if (!await Allowed(ctx, db, runtime)) return Api.Error(403, T("srv.fsDenied"));

            var name = (req.Name ?? "").Trim();
            // Rejecting separators, "." and ".." keeps the new folder a direct child of the given
            // parent. Names are limited to 120 characters after trimming.
            if (name.Length == 0 || name == "." || name == ".." || name.Length > 120 ||
                name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains('/') || name.Contains('\\'))
                return Api.Error(400, T("srv.folderNameInvalid"));

            string parent;
            // A missing path becomes "", which GetFullPath rejects, so the response is 400.
            try { parent = Path.GetFullPath((req.Path ?? "").Trim()); }
            catch { return Api.Error(400, T("srv.badAddress", req.Path ?? "")); }
            if (!Directory.Exists(parent)) return Api.Error(404, T("srv.noSuchFolder", parent));

            var full = Path.Combine(parent, name);
            // CreateDirectory does not fail if the folder already exists, so repeating a request
            // returns 200 with the same path.
            try { Directory.CreateDirectory(full); }
            catch (Exception ex) { return Api.Error(400, HostInfo.NoAccess("srv.folderNoAccess", full, ex.Message)); }

            return Results.Ok(new { path = full });
        });
    }

    static List<object> Roots()
    {
        // Outside Windows, the roots come from HostInfo.LinuxRoots, given the "storage" folder
        // under the data directory resolved from the command line.
        if (!OperatingSystem.IsWindows())
            return HostInfo.LinuxRoots(
                    Path.Combine(AppPaths.ResolveDataDir(Environment.GetCommandLineArgs()), "storage"))
                .Select(r => (object)new { name = r.Label, path = r.Path, free = r.FreeBytes, label = r.Hint })
                .ToList();

        var roots = new List<object>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // Only ready fixed, removable or network drives are listed. Drive properties can
                // throw, so each drive sits in its own try.
                if (!d.IsReady || d.DriveType is not (DriveType.Fixed or DriveType.Removable or DriveType.Network))
                    continue;
                // For example, "C:\" is shown as "C:", while path keeps the full root directory.
                roots.Add(new { name = d.Name.TrimEnd('\\'), path = d.RootDirectory.FullName, free = (long?)d.AvailableFreeSpace, label = d.VolumeLabel });
            }
            catch { /* an unreadable drive */ }
        }
        return roots;
    }

    public record MkdirRequest(string Path, string Name);
}
