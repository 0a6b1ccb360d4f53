/*
 * Registers the administrator HTTP API under /api/admin. It reads configuration through
 * SettingsStore.Current and persists changes through SettingsStore.Update. It reports runtime and
 * storage state, accepts and applies update packages only over direct connections to the HTTP
 * port, and drives photo import. It also manages users and their devices in AppDb. Several
 * handlers compare the ports the process is running on (RuntimeInfo) with the saved ports to tell
 * the caller a restart is needed. Validation failures return early through Api.Error, with a
 * status code and a localized message, before any settings or rows are written.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using SolroTix.Server.Auth;
using SolroTix.Server.Data;
using SolroTix.Server.Infrastructure;
using SolroTix.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;

namespace SolroTix.Server.Endpoints;

/// <summary>
/// Holds only route registration, private helpers and the request body records bound by those
/// routes.
/// </summary>
public static class AdminEndpoints
{
    /// <summary>
    /// Extension method called on the built application; every route below hangs off the single
    /// group created first.
    /// </summary>
    public static void MapAdmin(this WebApplication app)
    {
        // The group carries the "admin" authorization policy, so none of the handlers below check
        // the caller's role themselves.
        var g = app.MapGroup("/api/admin").RequireAuthorization("admin");

        g.MapPut("/language", (LanguageRequest req, SettingsStore settings) =>
        {
            // Normalize yields null for an unsupported language, which becomes a 400 before
            // anything is stored.
            var lang = L.Normalize(req.Language);
            if (lang is null) return Api.Error(400, "Unsupported language");
            // Settings are written only when the language actually differs, which avoids a
            // needless save.
            if (settings.Current.Language != lang)
                settings.Update(s => s.Language = lang);
            // The in-memory server language is set on every call, so it matches the request even
            // when the stored value was already equal.
            L.ServerLang = lang;
            return Results.Ok(new { language = lang });
        });

        g.MapGet("/status", async (AppDb db, SettingsStore settings, RuntimeInfo runtime, StorageService storage, CertificateService certs, TunnelStatus tunnel, LicenseService license) =>
        {
            var disk = storage.DiskSpace();
            // A single grouped query gives the count and total byte size of each user's
            // non-deleted assets. It is matched to users in memory below, so a user with no assets
            // gets 0 and 0L through the ?? fallbacks.
            var counts = await db.Assets.Where(a => a.DeletedAt == null).GroupBy(a => a.UserId)
                .Select(x => new { userId = x.Key, count = x.Count(), size = x.Sum(a => a.Size) }).ToListAsync();

            // Every user is listed, including those with no assets, ordered by username.
            var users = await db.Users.OrderBy(u => u.Username).ToListAsync();
            // needsRestart is true when a saved port differs from the port bound at start. For
            // example, running on 5000 with 5080 saved gives true until the process restarts.
            return Results.Ok(new
            {
                version = "0.18.3",
                serverId      = settings.Current.ServerId,
                serverName    = settings.Current.ServerName,
                startedAt     = runtime.StartedAt,
                port = runtime.Port,
                httpsPort     = runtime.HttpsPort,
                needsRestart  = runtime.Port != settings.Current.Port || runtime.HttpsPort != settings.Current.HttpsPort,
                urls = LanAddresses(),
                externalUrls  = settings.Current.AllExternalUrls(),
                certSha256    = certs.CertSha256,
                tunnel        = tunnel.Snapshot(),
                remoteMode    = license.Current.RemoteMode,
                remoteCount   = settings.Current.ExternalUrls.Count,
                storagePath   = settings.Current.StoragePath,
                storageFree   = disk.free,
                storageTotal  = disk.total,
                uploads       = await db.Uploads.CountAsync(),
                users = users.Select(u => new
                {
                    id          = u.Id,
                    username    = u.Username,
                    displayName = u.DisplayName,
                    assets      = counts.FirstOrDefault(c => c.userId == u.Id)?.count ?? 0,
                    sizeBytes   = counts.FirstOrDefault(c => c.userId == u.Id)?.size ?? 0L
                })
            });
        });

        g.MapGet("/settings", (SettingsStore settings, RuntimeInfo runtime, FirewallStatus firewall) =>
        {
            // The secret fields are blanked in the returned object so the license secret and
            // tunnel token are not sent to the browser.
            var s = settings.Current;
            s.LicenseSecret = "";
            // Tunnel is a record, so the `with` expression builds a new TunnelSettings with an
            // empty token and leaves the other fields unchanged.
            s.Tunnel = s.Tunnel with { Token = "" };
            return Results.Ok(new { settings = s, port = runtime.Port, httpsPort = runtime.HttpsPort,
                firewall = new { ok = firewall.Ok, message = firewall.Message } });
        });

        // Reports tunnel configuration without the token itself. hasToken only tells whether one
        // is stored, and frpcAvailable checks whether the client binary exists at
        // TunnelService.FrpcPath.
        g.MapGet("/tunnel", (SettingsStore settings, TunnelStatus status, CertificateService certs, LicenseService license) =>
        {
            var t = settings.Current.Tunnel;
            return Results.Ok(new {
                enabled = t.Enabled, serverAddr = t.ServerAddr, serverPort = t.ServerPort, remotePort = t.RemotePort,
                hasToken = t.Token is { Length: > 0 }, publicUrl = t.PublicUrl,
                frpcAvailable = File.Exists(TunnelService.FrpcPath), status = status.Snapshot(),
                certSha256 = certs.CertSha256,
                plan = LicenseEndpoints.PlanDto(license.Current)
            });
        });

        g.MapPut("/tunnel", (TunnelUpdate req, SettingsStore settings) =>
        {
            var addr = (req.ServerAddr ?? "").Trim();
            if (addr.StartsWith("http://") ||
                addr.StartsWith("https://"))
                addr = Uri.TryCreate(addr, UriKind.Absolute, out var uri) ? uri.Host : addr;

            // A valid host name is required only when the tunnel is being enabled, so a disabled
            // tunnel may be saved with an empty address.
            if (req.Enabled && Uri.CheckHostName(addr) == UriHostNameType.Unknown)
                return Api.Error(400, L.T("srv.vpsAddressRequired"));
            // Ports are checked even when the tunnel is disabled. ServerPort may be 1–65535, but
            // RemotePort must be 1024–65535, so a RemotePort of 80 is rejected.
            if (req.ServerPort is < 1 or > 65535 || req.RemotePort is < 1024 or > 65535)
                return Api.Error(400, L.T("srv.badPort"));

            var current = settings.Current.Tunnel;
            // A blank token keeps the stored one. A client that received the blanked token from
            // GET can therefore resend the form without wiping it.
            var token = string.IsNullOrWhiteSpace(req.Token) ? current.Token : req.Token.Trim();
            if (req.Enabled && string.IsNullOrEmpty(token))
                return Api.Error(400, L.T("srv.vpsTokenRequired"));

            // The whole TunnelSettings object is replaced with the values validated above.
            settings.Update(s => s.Tunnel = new TunnelSettings
            {
                Enabled = req.Enabled, ServerAddr = addr, ServerPort = req.ServerPort,
                Token = token, RemotePort = req.RemotePort
            });
            return Results.Ok(new { ok = true });
        });

        g.MapPut("/settings", async (SettingsUpdate req, SettingsStore settings, RuntimeInfo runtime, AppDb db) =>
        {
            // An HttpsPort of 0 means "keep the current HTTPS port", so clients that omit it still
            // pass the checks below.
            var httpsPort = req.HttpsPort == 0 ? settings.Current.HttpsPort : req.HttpsPort;
            // HTTP, discovery and HTTPS ports must each lie in 1024–65535. Only HTTP and HTTPS are
            // then required to differ; the discovery port is not compared with them.
            if (req.Port is < 1024 or > 65535 || req.DiscoveryPort is < 1024 or > 65535 ||
                httpsPort is < 1024 or > 65535) return Api.Error(400, L.T("srv.portRange"));
            if (req.Port == httpsPort) return Api.Error(400, L.T("srv.portsDiffer"));

            var urls = new List<string>();
            foreach (var raw in req.ExternalUrls ?? [])
            {
                var u = raw.Trim().TrimEnd('/');
                if (u.Length == 0) continue;
                // Only absolute http or https URLs are accepted. The first bad entry rejects the
                // whole request, so no setting is saved.
                if (!Uri.TryCreate(u, UriKind.Absolute, out var parsed) ||
                    (parsed.Scheme != "http" && parsed.Scheme != "https"))
                    return Api.Error(400, L.T("srv.badAddress", raw));
                urls.Add(u);
            }

            var current = settings.Current;
            // A relative storage path is refused. The error message carries an example full path
            // that matches the host OS.
            if (!string.IsNullOrWhiteSpace(req.StoragePath) && !Path.IsPathFullyQualified(req.StoragePath.Trim()))
                return Api.Error(400, L.T("srv.storageFullPath", OperatingSystem.IsWindows() ? "D:\\HomePhoto" : "/var/lib/solrotix/storage"));
            var storage = string.IsNullOrWhiteSpace(req.StoragePath)
                ? current.StoragePath
                : Path.GetFullPath(req.StoragePath.Trim());
            // Both paths are made absolute and stripped of trailing separators before comparing,
            // ignoring case on Windows. There, "D:\Photos\" and "d:\photos" count as unchanged.
            var storageChanged = !string.Equals(
                Norm(storage), Norm(current.StoragePath), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            // When the folder is unchanged, the exact stored string is kept, so a cosmetic
            // difference in the request does not rewrite it.
            if (!storageChanged)
                storage = current.StoragePath;
            if (storageChanged)
            {
                // Writability is tested only for a new folder; the current one is not re-checked.
                var problem = StorageService.CheckWritable(storage);
                if (problem is not null) return Api.Error(400, HostInfo.NoAccess("srv.folderNoAccess", storage, problem));
                // If any asset row exists, a folder change needs explicit confirmation. The 409
                // reply carries confirmRequired plus both paths, and the client resends with
                // ConfirmStorageChange set.
                if (await db.Assets.AnyAsync() && !req.ConfirmStorageChange)
                    return Api.Error(409, L.T("srv.storageNotEmpty"),
                        new { confirmRequired = true, current = current.StoragePath, requested = storage });
            }

            // Update applies the changes and returns the saved settings. A blank ServerName and a
            // null AllowForeignNetworks leave those fields as they were, and a name longer than 64
            // characters is truncated.
            var saved = settings.Update(s =>
            {
                if (!string.IsNullOrWhiteSpace(req.ServerName)) s.ServerName = Text.Trunc(req.ServerName.Trim(), 64);
                s.Port = req.Port;
                s.HttpsPort = httpsPort;
                s.DiscoveryEnabled = req.DiscoveryEnabled;
                s.DiscoveryPort = req.DiscoveryPort;
                if (req.AllowForeignNetworks is { } allow) s.AllowForeignNetworks = allow;
                s.StoragePath = storage;
                s.ExternalUrls = urls;
            });
            // needsRestart compares the newly saved ports with the ones the process is bound to.
            return Results.Ok(new { settings = saved, needsRestart = saved.Port != runtime.Port || saved.HttpsPort != runtime.HttpsPort });
        });

        // --- update ---
        g.MapGet("/update", (UpdateService up) => Results.Ok(up.Status()));
        g.MapPost("/update/folder", (UpdateFolderRequest req, SettingsStore settings, UpdateService up, HttpContext ctx, RuntimeInfo runtime) =>
        {
            // Update routes refuse requests that came through a proxy or tunnel or arrived on a
            // port other than the HTTP port; see FromHomeNetwork.
            if (!FromHomeNetwork(ctx, runtime))
                return Api.Error(403, L.T("srv.updateHomeOnly"));
            // Surrounding quotes from a pasted path are removed, so "\"C:\\Updates\"" becomes
            // C:\Updates. An empty result is allowed and is stored as the folder.
            var path = (req.Folder ?? "").Trim().Trim('"');
            if (path.Length > 0 && !Directory.Exists(path))
                return Api.Error(400, L.T("srv.noSuchFolder", path));
            settings.Update(s => s.UpdateFolder = path);
            return Results.Ok(up.Status());
        });
        g.MapPost("/update/upload", async (HttpContext ctx, UpdateService up, RuntimeInfo runtime) =>
        {
            if (!FromHomeNetwork(ctx, runtime))
                return Api.Error(403, L.T("srv.updateHomeOnly"));
            // SaveUpload consumes the request body and returns either a package or a problem
            // message. The package is dereferenced only after the problem check.
            var (pkg, problem) = await up.SaveUpload(ctx.Request.Body, ctx.RequestAborted);
            if (problem is not null) return Api.Error(400, problem);
            // Reject a package that is not newer than the running version.
            if (!UpdateService.IsNewer(pkg!.Version))
                return Api.Error(400, L.T("srv.updateNotNewer", pkg.Version, "0.18.3"));
            return Results.Ok(new { version = pkg.Version, path = pkg.Path });
        })
        .WithMetadata(new Microsoft.AspNetCore.Mvc.RequestSizeLimitAttribute(1024L * 1024 * 1024));
        g.MapPost("/update/apply", (UpdateApplyRequest req, UpdateService up, HttpContext ctx, RuntimeInfo runtime) =>
        {
            if (!FromHomeNetwork(ctx, runtime))
                return Api.Error(403, L.T("srv.updateHomeOnly"));
            // An explicit path wins. Otherwise the package found by FindAvailable is used, and if
            // there is none, the call returns a 400.
            var path = req.Path ?? up.FindAvailable()?.Path;
            if (path is null) return Api.Error(400, L.T("srv.noUpdatePackage"));
            // Apply reports failure as a message string and success as null.
            var error = up.Apply(path);
            return error is null ? Results.Ok(new { ok = true }) : Api.Error(400, error);
        });

        // --- import ---
        g.MapGet("/import", (GoogleImport import) => Results.Ok(import.Snapshot()));
        // The user query is ordered by id and run in the database. Users without a folder name are
        // then dropped in memory, and each remaining one is shown by display name, or by username
        // when that is empty.
        g.MapGet("/import/folders", async (AppDb db, TakeoutWatcher watcher) =>
            Results.Ok((await db.Users
                .OrderBy(u => u.Id)
                .Select(u => new { u.DisplayName, u.Username, u.FolderName })
                .ToListAsync())
                .Where(u => u.FolderName.Length > 0)
                .Select(u => new { user = u.DisplayName.Length > 0 ? u.DisplayName : u.Username, inbox = watcher.EnsureInbox(u.FolderName) })));
        g.MapPost("/import/scan", (ImportScanRequest req, GoogleImport import) =>
        {
            // A missing path is passed on as an empty string; StartScan decides whether that is an
            // error.
            var error = import.StartScan(req.Path ?? "");
            return error is null ? Results.Ok(import.Snapshot()) : Api.Error(400, error);
        });
        g.MapPost("/import/start", async (ImportStartRequest req, GoogleImport import, AppDb db, LicenseService license) =>
        {
            // The target user must exist, and the license's upload rule is checked before the
            // import starts. A denial returns 403 with the "plan_limit" code.
            if (!await db.Users.AnyAsync(u => u.Id == req.UserId))
                return Api.Error(400, L.T("srv.chooseUser"));
            if (await license.UploadDenied(db, req.UserId) is { } denied)
                return Api.Error(403, denied, "plan_limit");
            var error = import.StartImport(req.UserId, req.Groups ?? []);
            return error is null ? Results.Ok(import.Snapshot()) : Api.Error(400, error);
        });
        g.MapPost("/import/cancel", (GoogleImport import) => { import.Cancel(); return Results.Ok(import.Snapshot()); });

        // --- storage ---
        g.MapPost("/storage/verify", async (AppDb db, StorageService storage) =>
        {
            // Loads the relative paths of all non-deleted assets and checks each file on disk. The
            // reply gives the totals and at most 20 missing paths as examples.
            var rows = await db.Assets.Where(a => a.DeletedAt == null).Select(a => a.RelativePath).ToListAsync();
            var missing = rows.Where(p => !File.Exists(storage.Absolute(p))).ToList();
            return Results.Ok(new { total = rows.Count, missing = missing.Count, examples = missing.Take(20) });
        });

        // --- process ---
        g.MapPost("/restart", (ILogger<RuntimeInfo> log) =>
        {
            log.LogWarning("Restart requested by administrator");
            // The exit runs on a background task after 500 ms, so the OK response can be written
            // before the process ends with code 1.
            _ = Task.Run(async () => { await Task.Delay(500); Environment.Exit(1); });
            return Results.Ok(new { ok = true });
        });

        // Returns the log buffer in reverse order, capped at 500 entries.
        g.MapGet("/logs", (LogBuffer logs) => Results.Ok(logs.Snapshot().Reverse().Take(500)));

        // --- users ---
        g.MapGet("/users", async (AppDb db) =>
            Results.Ok((await db.Users.OrderBy(u => u.Username).ToListAsync()).Select(UserDto.From)));

        g.MapPost("/users", async (CreateUserRequest req, AppDb db, StorageService storage, LicenseService license) =>
        {
            // The license caps the total number of users. With a limit of 3 and 3 existing users,
            // the request gets 403 with "plan_limit"; the free plan gets its own message.
            var limit = license.Current.Data.Users;
            if (await db.Users.CountAsync() >= limit)
                return Api.Error(403, license.Current.Data.Plan == "free"
                    ? L.T("srv.licenseUsersLimitFree") : L.T("srv.licenseUsersLimit", limit), "plan_limit");

            // The username is normalized before validation and the duplicate check, so variants
            // that normalize alike collide.
            var username = Api.NormalizeUsername(req.Username);
            var problem = Api.ValidateUsername(username) ?? Api.ValidatePassword(req.Password);
            if (problem is not null) return Api.Error(400, problem);
            if (await db.Users.AnyAsync(u => u.Username == username)) return Api.Error(409, L.T("srv.usernameTaken"));

            // The folder name is derived from the username. Two different usernames can map to the
            // same safe name, so folder uniqueness is checked separately.
            var folder = StorageService.SafeFileName(username);
            if (await db.Users.AnyAsync(u => u.FolderName == folder)) return Api.Error(409, L.T("srv.folderTaken"));

            var user = new User
            {
                Username = username,
                DisplayName = string.IsNullOrWhiteSpace(req.DisplayName) ? username : Text.Trunc(req.DisplayName.Trim(), 64),
                PasswordHash = Passwords.Hash(req.Password),
                IsAdmin = req.IsAdmin, FolderName = folder, CreatedAt = DateTime.UtcNow
            };
            db.Users.Add(user);
            // The user row is saved before the storage folder is created under the storage root.
            await db.SaveChangesAsync();
            Directory.CreateDirectory(Path.Combine(storage.Root, folder));
            return Results.Ok(UserDto.From(user));
        });

        g.MapPost("/users/{id:int}/pair", async (int id, AppDb db, PairingCodes pairing, SettingsStore settings, RuntimeInfo runtime, CertificateService certs) =>
        {
            var user = await db.Users.FindAsync(id);
            if (user is null) return Api.Error(404, L.T("srv.userNotFound"));
            // Creates a pairing token for this user along with its expiry time, which the reply
            // passes back as expiresAt.
            var (token, expires) = pairing.Create(user.Id);
            var s = settings.Current;
            // LAN HTTPS addresses come first, then the configured external URLs. The same list
            // goes into the link and the reply.
            var urls = LocalNetwork.HttpsUrls(runtime.HttpsPort).Concat(s.AllExternalUrls()).ToList();
            var link = PairingCodes.Link(s.ServerId, certs.CertSha256, token, urls);
            return Results.Ok(new { link, svg = PairingCodes.Svg(link), expiresAt = expires, urls });
        });

        g.MapPut("/users/{id:int}", async (int id, UpdateUserRequest req, AppDb db, HttpContext ctx) =>
        {
            var user = await db.Users.FindAsync(id);
            if (user is null) return Api.Error(404, L.T("srv.userNotFound"));
            // Demoting the only remaining admin is refused. The count includes this user, so a
            // count of 1 blocks the change.
            if (req.IsAdmin == false && user.IsAdmin && await db.Users.CountAsync(u => u.IsAdmin) <= 1)
                return Api.Error(400, L.T("srv.lastAdminRole"));

            if (!string.IsNullOrWhiteSpace(req.DisplayName))
                user.DisplayName = Text.Trunc(req.DisplayName.Trim(), 64);
            // Null fields in the request leave the stored values untouched, and an empty password
            // means no password change.
            if (req.IsAdmin is { } admin) user.IsAdmin = admin;
            if (!string.IsNullOrEmpty(req.Password))
            {
                if (Api.ValidatePassword(req.Password) is { } pwProblem) return Api.Error(400, pwProblem);
                user.PasswordHash = Passwords.Hash(req.Password);
                // A password change signs out every device except the one making the change.
                var keep = ctx.User.DeviceId();
                // ExecuteDeleteAsync runs at once in the database, so the other devices are
                // removed before SaveChangesAsync stores the new hash.
                await db.Devices.Where(d => d.UserId == id && d.Id != keep).ExecuteDeleteAsync();
            }
            await db.SaveChangesAsync();
            return Results.Ok(UserDto.From(user));
        });

        g.MapDelete("/users/{id:int}", async (int id, AppDb db, HttpContext ctx, UploadService uploads) =>
        {
            // An admin cannot delete their own account, and the last admin cannot be deleted.
            if (id == ctx.User.UserId()) return Api.Error(400, L.T("srv.cannotDeleteSelf"));
            var user = await db.Users.FindAsync(id);
            if (user is null) return Api.Error(404, L.T("srv.userNotFound"));
            if (user.IsAdmin && await db.Users.CountAsync(u => u.IsAdmin) <= 1)
                return Api.Error(400, L.T("srv.lastAdminDelete"));

            // Remove dependents before the user row.
            foreach (var up in await db.Uploads.Where(u => u.UserId == id).ToListAsync())
                try { File.Delete(uploads.TempPath(up.Id)); } catch { }
            // Temporary upload files are deleted first, ignoring file errors, and then the upload
            // rows are removed.
            await db.Uploads.Where(u => u.UserId == id).ExecuteDeleteAsync();
            // Order matters. Items in this user's albums go first, then the albums, then items in
            // other users' albums that point at this user's assets. After that come the assets,
            // the devices, and finally the user row.
            var albumIds = await db.Albums.Where(a => a.OwnerId == id).Select(a => a.Id).ToListAsync();
            await db.AlbumItems.Where(i => albumIds.Contains(i.AlbumId)).ExecuteDeleteAsync();
            await db.Albums.Where(a => a.OwnerId == id).ExecuteDeleteAsync();
            await db.AlbumItems.Where(i => db.Assets.Any(a => a.Id == i.AssetId && a.UserId == id)).ExecuteDeleteAsync();
            await db.Assets.Where(a => a.UserId == id).ExecuteDeleteAsync();
            await db.Devices.Where(d => d.UserId == id).ExecuteDeleteAsync();
            db.Users.Remove(user);
            await db.SaveChangesAsync();

            // Files in the user's storage folder are not touched here; only the folder name is
            // returned.
            return Results.Ok(new { ok = true, folder = user.FolderName });
        });

        // --- devices ---
        // Devices are listed one row per account, kind and name; web devices unseen for 31 days are pruned.
        g.MapGet("/devices", async (AppDb db) =>
        {
            // Web devices not seen for 31 days are deleted before listing. App devices are never
            // pruned here.
            var webDead = DateTime.UtcNow.AddDays(-31);
            await db.Devices.Where(d => d.Kind == "web" && d.LastSeenAt < webDead).ExecuteDeleteAsync();

            var rows = await db.Devices.Select(d => new
            {
                d.Id, d.Name, d.Kind, d.CreatedAt, d.LastSeenAt, d.UserId,
                username = d.User!.Username, displayName = d.User!.DisplayName
            }).ToListAsync();

            var list = rows
                .GroupBy(d => (d.UserId, d.Kind, d.Name))
                .Select(grp =>
                {
                    // Each group is represented by its most recently seen row. ids lists every row
                    // in the group, and createdAt is the earliest creation time.
                    var latest = grp.OrderByDescending(d => d.LastSeenAt).First();
                    return new
                    {
                        id = latest.Id,
                        ids = grp.Select(d => d.Id).ToList(),
                        name = latest.Name,
                        kind = latest.Kind,
                        userId = latest.UserId,
                        username = latest.username,
                        displayName = latest.displayName,
                        createdAt = grp.Min(d => d.CreatedAt),
                        lastSeenAt = latest.LastSeenAt
                    };
                })
                .OrderByDescending(d => d.lastSeenAt)
                .ToList();

            return Results.Ok(list);
        });
        g.MapDelete("/devices/{id:int}", async (int id, HttpContext ctx, AppDb db) =>
        {
            // The device is read without tracking, because only its user, kind and name are needed
            // to build the delete below.
            var target = await db.Devices.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
            if (target is null) return Api.Error(404, L.T("srv.deviceNotFound"));
            var current = ctx.User.DeviceId();
            // Removes every row with the same user, kind and name as the target, which matches the
            // grouping in the list above. The device making the request is excluded, so an admin
            // cannot sign out their own session this way.
            await db.Devices.Where(x => x.UserId == target.UserId && x.Kind == target.Kind
                && x.Name == target.Name && x.Id != current).ExecuteDeleteAsync();
            return Results.Ok(new { ok = true });
        });
    }

    /// <summary>
    /// Lists the distinct IPv4 addresses of network interfaces that are up and not loopback.
    /// </summary>
    private static List<string> LanAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a.Address.ToString()).Distinct().ToList();

    // A request arriving through a proxy or tunnel carries forwarding headers a direct LAN client does not have.
    private static bool FromHomeNetwork(HttpContext ctx, RuntimeInfo runtime) =>
        ctx.Connection.LocalPort == runtime.Port
        && !ctx.Request.Headers.ContainsKey("X-Forwarded-For")
        && !ctx.Request.Headers.ContainsKey("CF-Connecting-IP")
        && !ctx.Request.Headers.ContainsKey("Forwarded");

    /// <summary>
    /// Makes the path absolute and strips trailing slashes and backslashes, for comparing storage
    /// folders.
    /// </summary>
    private static string Norm(string p) => Path.GetFullPath(p).TrimEnd('\\', '/');

    /// <summary>
    /// HttpsPort 0 means keep the current port. A null ServerName or AllowForeignNetworks leaves
    /// the stored value.
    /// </summary>
    public sealed record SettingsUpdate(
        string? ServerName, int Port, int HttpsPort, bool DiscoveryEnabled,
        int DiscoveryPort, bool? AllowForeignNetworks,
        string StoragePath, List<string> ExternalUrls, bool ConfirmStorageChange);
    public sealed record LanguageRequest(string Language);
    public sealed record ImportScanRequest(string Path);
    /// <summary>
    /// An empty or missing folder is accepted by the update-folder route and stored as given.
    /// </summary>
    public sealed record UpdateFolderRequest(string? Folder);
    public sealed record UpdateApplyRequest(string? Path);
    public sealed record ImportStartRequest(int UserId, List<string> Groups);
    /// <summary>
    /// A blank Token keeps the stored token.
    /// </summary>
    public sealed record TunnelUpdate(bool Enabled, string? ServerAddr, int ServerPort, string? Token, int RemotePort);
    public sealed record CreateUserRequest(string Username, string? DisplayName, string Password, bool IsAdmin);
    /// <summary>
    /// Each null field leaves the stored value unchanged.
    /// </summary>
    public sealed record UpdateUserRequest(string? DisplayName, string? Password, bool? IsAdmin);
}
