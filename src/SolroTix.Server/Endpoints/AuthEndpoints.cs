/*
 * Maps the HTTP endpoints a client uses to discover the server, run first-time setup, and sign in
 * or out. Setup takes two calls: the email-code endpoint mails a code to the recovery address,
 * then POST /api/setup confirms that code through the license service, saves settings, creates the
 * first user as administrator and opens a browser session. Whether any user row exists is the
 * shared state that decides if setup is still open and what /api/info reports. Both setup POSTs
 * pass the SetupAllowed gate, which is built on IsLocal. Login and QR pairing both end in
 * DeviceSessions.CreateAsync and return a token with the server's identity and URLs.
 */
using SolroTix.Server.Auth;
using SolroTix.Server.Data;
using SolroTix.Server.Infrastructure;
using SolroTix.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace SolroTix.Server.Endpoints;

public static class AuthEndpoints
{
    public const string AppLink = "https://play.google.com/store/apps/details?id=com.solrotix.app";

    public static void MapAuth(this WebApplication app)
    {
        // The unauthenticated probe a client makes first to know what's on the other end.
        app.MapGet("/api/info", async (
            AppDb db, SettingsStore settings, RuntimeInfo runtime, CertificateService certs, LicenseService license, HttpContext ctx) =>
        {
            var current = settings.Current;
            var serverId = current.ServerId;
            var serverName = current.ServerName;
            // needsSetup is the negation of this; once the first administrator is saved it turns
            // false and both setup POSTs answer 409.
            var hasUsers = await db.Users.AnyAsync();
            return Results.Ok(new
            {
                product = "solrotix",
                version = "0.18.3",
                serverId,
                serverName,
                needsSetup = !hasUsers,
                httpsPort = runtime.HttpsPort,
                // Pins for HTTPS connections to the server's own certificate.
                certSha256 = certs.CertSha256,
                spkiSha256 = certs.SpkiSha256,
                remoteUploadsAllowed = LicenseService.FromLocalNetwork(ctx) || license.Current.OwnRemoteAllowed,
                platform = UpdateService.Platform,
                canSelfUpdate = UpdateService.CanSelfUpdate,
                updateNotes = UpdateService.Notes()
            });
        });

        // Renders AppLink as an SVG QR code, served without authentication.
        app.MapGet("/api/app-qr", () => Results.Text(PairingCodes.Svg(AppLink), "image/svg+xml"));

        // The storage path is shown only to those allowed to run setup.
        app.MapGet("/api/setup", (SettingsStore settings, RuntimeInfo runtime, AppPaths paths, HttpContext ctx) =>
        {
            // local needs loopback on the plain-HTTP port; allowed also admits local-network
            // callers whose request passes SetupCode.Check against the data directory.
            var local = IsLocal(ctx, runtime);
            var remote = LicenseService.FromLocalNetwork(ctx);
            var allowed = local || (remote && SetupCode.Check(ctx, paths.DataDir));
            return Results.Ok(new
            {
                allowed = local,
                remoteAllowed = allowed,
                remotePossible = remote,
                setupCodePath = SetupCode.FilePath(paths.DataDir),
                inContainer = HostInfo.IsContainer,
                storagePath = allowed ? settings.Current.StoragePath : null,
                serverName = settings.Current.ServerName,
            });
        });

        // Sends the mail code (the first-time case).
        app.MapPost("/api/setup/email-code", async (
            SetupEmailRequest req, AppDb db, RuntimeInfo runtime, HttpContext ctx, LicenseService license) =>
        {
            // The already-set-up check runs before the access gate, so any caller gets 409 once a
            // user exists.
            if (await db.Users.AnyAsync())
                return Api.Error(409, L.T("srv.alreadySetUp"));
            if (!SetupAllowed(ctx, runtime))
                return Api.Error(403, L.T("srv.setupLocalOnly"));
            var email = RecoveryEndpoints.NormalizeEmail(req.Email);
            if (email is null) return Api.Error(400, L.T("srv.emailInvalid"));
            // A non-null string from the license service is a mail failure and becomes 502 with
            // that text.
            var err = await license.SetupEmailCode(email, RecoveryEndpoints.MailLang(ctx), ctx.RequestAborted);
            if (err is not null) return Api.Error(502, L.T("srv.mailFailed", err));
            return Results.Ok(new { ok = true });
        });

        app.MapPost("/api/setup", async (
            SetupRequest req, AppDb db, SettingsStore settings, RuntimeInfo runtime, HttpContext ctx,
            LicenseService license) =>
        {
            // Repeated here because the email-code call does not reserve setup; whichever request
            // saves a user first wins.
            if (await db.Users.AnyAsync())
                return Api.Error(409, L.T("srv.alreadySetUp"));
            // Loopback connections are the administrator; anything else on the local
            // network must present the setup code from the data directory.
            if (!SetupAllowed(ctx, runtime))
                return Api.Error(403, L.T("srv.setupLocalOnly"));

            var username = Api.NormalizeUsername(req.Username);
            if (Api.ValidateUsername(username) is { } userErr)
                return Api.Error(400, userErr);
            if (Api.ValidatePassword(req.Password) is { } passErr)
                return Api.Error(400, passErr);

            // After trimming, a relative path is rejected, with an OS-specific example path in the
            // message; blank input skips this and keeps the current StoragePath.
            if (!string.IsNullOrWhiteSpace(req.StoragePath) && !Path.IsPathFullyQualified(req.StoragePath.Trim()))
                return Api.Error(400, L.T("srv.storageFullPath",
                    OperatingSystem.IsWindows() ? @"D:\HomePhoto" : "/var/lib/solrotix/storage"));
            var storage = string.IsNullOrWhiteSpace(req.StoragePath)
                ? settings.Current.StoragePath
                : Path.GetFullPath(req.StoragePath.Trim());
            // Writability is checked before any settings or users change, so a failed setup leaves
            // nothing behind.
            var storageError = StorageService.CheckWritable(storage);
            if (storageError is not null)
                return Api.Error(400, HostInfo.NoAccess("srv.storageNoAccess", storage, storageError));

            // The recovery address is verified up front: we mail a code, the installer
            // types it back.
            var email = RecoveryEndpoints.NormalizeEmail(req.Email);
            // Both address and code are required; the code is the one mailed by the email-code
            // endpoint.
            if (email is null || string.IsNullOrWhiteSpace(req.EmailCode))
                return Api.Error(400, L.T("srv.setupEmailRequired"));
            var emailError = await license.ConfirmSetupEmail(email, req.EmailCode.Trim(), ctx.RequestAborted);
            // Error text containing "code" in any case is reported as a wrong code (400); any
            // other text is a license-server failure (502).
            if (emailError is not null)
                return emailError.Contains("code", StringComparison.OrdinalIgnoreCase)
                    ? Api.Error(400, L.T("srv.codeInvalid"))
                    : Api.Error(502, L.T("srv.licenseServerError", emailError));

            // Server name is trimmed and cut to 64 characters; HeardFrom is stored only if it is
            // one of HeardFromCodes, otherwise the earlier value stays.
            settings.Update(s =>
            {
                s.StoragePath = storage;
                if (!string.IsNullOrWhiteSpace(req.ServerName))
                    s.ServerName = req.ServerName.Trim().Trunc(64);
                if (req.HeardFrom is not null && HeardFromCodes.Contains(req.HeardFrom))
                    s.HeardFrom = req.HeardFrom;
            });
            // The survey answer rides along the license check, which we request right away.
            if (settings.Current.HeardFrom is not null)
                license.RequestCheck();

            // The first account is the administrator; the display name falls back to the username,
            // and the folder name is derived from the username by SafeFileName.
            var user = new User
            {
                Username = username,
                DisplayName = string.IsNullOrWhiteSpace(req.DisplayName) ? username : req.DisplayName.Trim().Trunc(64),
                PasswordHash = Passwords.Hash(req.Password),
                IsAdmin = true,
                RecoveryEmail = email,
                FolderName = StorageService.SafeFileName(username),
                CreatedAt = DateTime.UtcNow
            };
            db.Users.Add(user);
            // The user row is saved before the per-user folder is created under the chosen storage
            // path.
            await db.SaveChangesAsync();
            Directory.CreateDirectory(Path.Combine(storage, user.FolderName));

            // Clearing the setup code once a user exists stops it from being presented again.
            SetupCode.Clear(ctx.RequestServices.GetRequiredService<AppPaths>().DataDir);

            // The setup browser gets a web-kind device named by a localized string and a session
            // cookie, so it is signed in straight away.
            var (_, token) = await DeviceSessions.CreateAsync(db, user, L.T("srv.deviceSetupBrowser"), "web");
            DeviceSessions.SetCookie(ctx, token);
            return Results.Ok(new { user = UserDto.From(user) });
        });

        var auth = app.MapGroup("/api/auth");

        auth.MapPost("/login", async (LoginRequest req, AppDb db, SettingsStore settings,
            LoginThrottle throttle, ILogger<LoginThrottle> log, HttpContext ctx) =>
        {
            var username = Api.NormalizeUsername(req.Username);
            // Throttling is keyed by the normalized username; remaining lock time is rounded up,
            // so 90 seconds becomes 1.5 minutes and is shown as 2.
            if (throttle.LockedFor(username) is { } locked)
                return Api.Error(429, L.T("srv.tooManyAttempts", Math.Ceiling(locked.TotalMinutes)));

            var user = await db.Users.FirstOrDefaultAsync(u => u.Username == username);
            // A null password is checked as an empty string; unknown users and wrong passwords
            // share one 401 path and both count as failures.
            if (user is null || !Passwords.Verify(req.Password ?? "", user.PasswordHash))
            {
                throttle.Failure(username);
                log.LogWarning("Failed sign-in: {User}", username);
                // Not a real defense (the lockout caps guesses), just a speed bump so
                // failed attempts aren't free.
                await Task.Delay(700);
                return Api.Error(401, L.T("srv.badCredentials"));
            }
            throttle.Success(username);

            var (device, token) = await DeviceSessions.CreateAsync(
                db, user, req.DeviceName, req.Kind);
            // Kind comes from the request; only web devices get the cookie, others use the token
            // from the response body.
            if (device.Kind == "web")
                DeviceSessions.SetCookie(ctx, token);

            var s = settings.Current;
            return Results.Ok(new
            {
                token,
                deviceId = device.Id,
                user = UserDto.From(user),
                server = new { serverId = s.ServerId, serverName = s.ServerName,
                               urls = s.AllExternalUrls() }
            });
        });

        // Single-use server-issued codes from the QR sign-in screen.
        auth.MapPost("/pair", async (PairRequest req, AppDb db, SettingsStore settings,
            PairingCodes pairing, ILogger<PairingCodes> log) =>
        {
            // Take consumes the code, so a second use yields null; an unknown code and a user
            // deleted since issue both end in the same 401.
            var userId = pairing.Take(req.Code);
            var user = userId is null ? null : await db.Users.FindAsync(userId.Value);
            if (user is null)
            {
                log.LogWarning("Rejected QR sign-in code");
                await Task.Delay(700);
                return Api.Error(401, L.T("srv.pairCodeInvalid"));
            }

            // Paired devices are recorded with kind "android", so no cookie is set here.
            var (device, token) = await DeviceSessions.CreateAsync(db, user, req.DeviceName, "android");
            log.LogInformation("QR sign-in: {User}, device {Device}", user.Username, device.Name);

            var s = settings.Current;
            return Results.Ok(new
            {
                token,
                deviceId = device.Id,
                user = UserDto.From(user),
                server = new { serverId = s.ServerId, serverName = s.ServerName,
                               urls = s.AllExternalUrls() }
            });
        });

        auth.MapPost("/logout", async (HttpContext ctx, AppDb db) =>
        {
            // Deletes only the current device row, ending this session; other devices of the same
            // user stay signed in.
            var deviceId = ctx.User.DeviceId();
            await db.Devices.Where(d => d.Id == deviceId).ExecuteDeleteAsync();
            ctx.Response.Cookies.Delete(DeviceSessions.Cookie);
            return Results.Ok(new { ok = true });
        }).RequireAuthorization();

        app.MapGet("/api/me", async (HttpContext ctx, AppDb db, SettingsStore settings, RuntimeInfo runtime,
                LicenseService license) =>
        {
            var user = await db.Users.FindAsync(ctx.User.UserId());
            // A session whose user has since been deleted gets 401 instead of profile data.
            if (user is null) return Api.Error(401, L.T("srv.userDeleted"));
            var s = settings.Current;
            return Results.Ok(new
            {
                user = UserDto.From(user),
                deviceId = ctx.User.DeviceId(),
                server = new { serverId = s.ServerId, serverName = s.ServerName,
                               urls = s.AllExternalUrls(),
                               localUrls = LocalNetwork.HttpsUrls(runtime.HttpsPort) },
                plan = LicenseEndpoints.PlanDto(license.Current),
                canUpload = await license.UploadDenied(db, user.Id) is null
            });
        }).RequireAuthorization();
    }

    /// <summary>
    /// Accepted survey answers; anything else sent as HeardFrom is dropped during setup.
    /// </summary>
    private static readonly HashSet<string> HeardFromCodes =
        ["search", "youtube", "reddit", "telegram", "forum", "friend", "play", "other"];

    // Setup is allowed from loopback on the plain-HTTP port, or from the local
    // network with the setup code from the data directory.
    public static bool SetupAllowed(HttpContext ctx, RuntimeInfo runtime)
        => IsLocal(ctx, runtime) ||
           (LicenseService.FromLocalNetwork(ctx) &&
            SetupCode.Check(ctx, ctx.RequestServices.GetRequiredService<AppPaths>().DataDir));

    /// <summary>
    /// A proxy on the same host connects from loopback, so any of these forwarding headers
    /// disqualifies the request even on the plain-HTTP port.
    /// </summary>
    public static bool IsLocal(HttpContext ctx, RuntimeInfo runtime)
        => ctx.Connection.RemoteIpAddress is { } ip && System.Net.IPAddress.IsLoopback(ip) &&
           ctx.Connection.LocalPort == runtime.Port &&  // plain-HTTP port
           !ctx.Request.Headers.ContainsKey("X-Forwarded-For") &&
           !ctx.Request.Headers.ContainsKey("CF-Connecting-IP") &&
           !ctx.Request.Headers.ContainsKey("Forwarded");

    /// <summary>
    /// Request bodies bound from JSON; Password is matched as empty when null.
    /// </summary>
    public sealed record LoginRequest(string Username, string Password, string? DeviceName, string? Kind);
    public sealed record PairRequest(string Code, string? DeviceName);
    public sealed record SetupEmailRequest(string? Email);
    /// <summary>
    /// The trailing fields default to null, so older clients that omit them still bind, though
    /// setup then fails on the missing email.
    /// </summary>
    public sealed record SetupRequest(
        string Username, string? DisplayName, string Password, string? ServerName, string? StoragePath,
        string? Email = null, string? EmailCode = null, string? HeardFrom = null);
}
