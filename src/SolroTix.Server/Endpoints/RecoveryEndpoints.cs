/*
 * Maps signed-in endpoints for changing the password and setting up a recovery address, plus
 * anonymous endpoints that reset an administrator's password with an e-mailed code. Pending codes
 * and addresses sit in RecoveryCodes under keys built as a prefix plus a user id ("verify:",
 * "admin:", "reset:"). Each setup call must therefore come before its confirm call, and each start
 * call before its finish call. LicenseService delivers the mail, and for administrators it also
 * issues and checks the setup code itself. Both password paths remove device sessions.
 */
namespace SolroTix.Server.Endpoints;

using System.Net.Mail;
using SolroTix.Server;
using SolroTix.Server.Auth;
using SolroTix.Server.Data;
using SolroTix.Server.Infrastructure;
using SolroTix.Server.Services;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// The low-level account-recovery endpoints:
/// <list type="bullet">
/// <item><c>/api/auth/recover/*</c> — the pre-login reset when everyone is out of
/// a login. Confirmed by a code sent by e-mail.</item>
/// <item><c>/api/me/recovery-email/*</c> - who the password-reset code goes to,
/// plus the signed-in user's password change.</item>
/// </list>
/// </summary>
public static class RecoveryEndpoints {
    /// <summary>
    /// One key shared by every anonymous recovery call, because no account is named there, so
    /// failures from anyone count toward a single lockout for start and finish alike.
    /// </summary>
    private const string ThrottleKey = "~recover";

    /// <summary>
    /// The language for recovery mail: the request's Accept-Language, falling back
    /// to <see cref="L.Lang"/>.
    /// </summary>
    public static string MailLang(HttpContext ctx) {
        return L.FromAcceptLanguage(ctx.Request.Headers.AcceptLanguage) ?? L.Lang;
    }

    /// Hide part of an e-mail: first letter, rest of the local, whole domain.
    public static string Mask(string email) {
        int at = email.IndexOf('@');
        return at > 1 ? $"{email[0]}***{email[at..]}" : "***" + email[Math.Max(at, 0)..];
    }

    /// <summary>
    /// Returns the trimmed address or null. It rejects anything outside 5–200 characters, anything
    /// MailAddress cannot parse, and anything whose parsed Address differs from the input (such as
    /// a display-name form). It also rejects input without a dot, for example "a@localhost".
    /// </summary>
    public static string? NormalizeEmail(string? email) {
        string e = (email ?? "").Trim();
        if (e.Length < 5 || e.Length > 200) return null;
        try { return new MailAddress(e).Address == e && e.Contains('.') ? e : null; }
        catch (FormatException) { return null; }
    }

    public static void MapRecovery(this WebApplication app) {
        RouteGroupBuilder me = app.MapGroup("/api/me").RequireAuthorization();

        me.MapPut("/password",
            async (PasswordRequest req, HttpContext ctx, AppDb db, ILogger<RecoveryCodes> log) => {
                string? bad = Api.ValidatePassword(req.Password);
                if (bad != null) return Api.Error(400, bad);
                User? me = await db.Users.FindAsync(ctx.User.UserId());
                if (me == null) return Api.Error(401, L.T("srv.userDeleted"));
                // Only marks the new hash on the tracked entity; it is stored by SaveChangesAsync
                // below.
                me.PasswordHash = Passwords.Hash(req.Password);
                int current = ctx.User.DeviceId();
                // ExecuteDeleteAsync runs its DELETE immediately rather than through change
                // tracking. The other sessions are removed before the new hash is saved, while the
                // device making this request stays signed in.
                await db.Devices.Where(d => d.UserId == me.Id && d.Id != current).ExecuteDeleteAsync();
                await db.SaveChangesAsync();
                log.LogWarning("Password changed from a signed-in device: {User}", me.Username);
                return Results.Ok(new { ok = true });
            });

        me.MapPost("/recovery-email",
            async (EmailRequest req, HttpContext ctx, AppDb db, RecoveryCodes codes, LicenseService license) => {
                string? email = NormalizeEmail(req.Email);
                if (email == null) return Api.Error(400, L.T("srv.emailInvalid"));
                int userId = ctx.User.UserId();

                User? me = await db.Users.FindAsync(userId);
                // A missing user is not an admin and falls to the ordinary verify path below.
                if (me is { IsAdmin: true }) {
                    // For administrators the licence server creates and sends the code itself.
                    // Only the target address is remembered here, under "admin:{id}", so the
                    // confirm step knows which address to submit.
                    string? sendErr = await license.SetupEmailCode(email, MailLang(ctx), ctx.RequestAborted);
                    if (sendErr != null) return Api.Error(502, L.T("srv.mailFailed", sendErr));
                    codes.SetPending($"admin:{userId}", email);
                    return Results.Ok(new { ok = true });
                }

                // The address travels with the code under "verify:{id}" and is handed back by Take
                // on confirm, so the address cannot be swapped between the two steps.
                string code = codes.Issue($"verify:{userId}", email);
                string? err = await license.SendCode(email, code, "verify", MailLang(ctx), ctx.RequestAborted);
                return err == null ? Results.Ok(new { ok = true }) : Api.Error(502, L.T("srv.mailFailed", err));
            });

        me.MapPost("/recovery-email/confirm",
            async (CodeRequest req, HttpContext ctx, AppDb db, RecoveryCodes codes, LicenseService license) => {
                User? me = await db.Users.FindAsync(ctx.User.UserId());
                if (me == null) return Api.Error(401, L.T("srv.userDeleted"));

                // The admin sets the e-mail up through the licence server, which confirms
                // the code it sent.
                if (me.IsAdmin) {
                    string? adminEmail = codes.GetPending($"admin:{me.Id}");
                    if (adminEmail != null) {
                        string c = (req.Code ?? "").Trim();
                        // Checked locally (exactly six ASCII digits) before any round trip to the
                        // licence server.
                        if (c.Length != 6 || !c.All(char.IsAsciiDigit))
                            return Api.Error(400, L.T("srv.codeInvalid"));
                        string? licenseErr = await license.ConfirmSetupEmail(adminEmail, c, ctx.RequestAborted);
                        // A licence error mentioning "code" is reported as the user's wrong code
                        // (400); any other error counts as a server failure (502).
                        if (licenseErr != null)
                            return licenseErr.Contains("code", StringComparison.OrdinalIgnoreCase)
                                ? Api.Error(400, L.T("srv.codeInvalid"))
                                : Api.Error(502, L.T("srv.licenseServerError", licenseErr));
                        // The pending entry is cleared only after success, so a mistyped code can
                        // be retried without a new mail.
                        codes.ClearPending($"admin:{me.Id}");
                        me.RecoveryEmail = adminEmail;
                        await db.SaveChangesAsync();
                        return Results.Ok(UserDto.From(me));
                    }
                }

                // Also reached by an administrator with no pending licence setup; such an admin
                // then needs a "verify:" code like any other user.
                var (ok, email) = codes.Take($"verify:{me.Id}", req.Code);
                if (!ok || email == null) return Api.Error(400, L.T("srv.codeInvalid"));
                me.RecoveryEmail = email;
                await db.SaveChangesAsync();
                return Results.Ok(UserDto.From(me));
            });

        me.MapDelete("/recovery-email", async (HttpContext ctx, AppDb db) => {
            User? me = await db.Users.FindAsync(ctx.User.UserId());
            if (me == null) return Api.Error(401, L.T("srv.userDeleted"));
            me.RecoveryEmail = null;
            await db.SaveChangesAsync();
            return Results.Ok(UserDto.From(me));
        });

        RouteGroupBuilder recover = app.MapGroup("/api/auth/recover");

        recover.MapPost("/start",
            async (HttpContext ctx, AppDb db, RecoveryCodes codes, LicenseService license,
                   LoginThrottle throttle) => {
                if (throttle.LockedFor(ThrottleKey) is { } wait)
                    return Api.Error(429, L.T("srv.tooManyAttempts", Math.Ceiling(wait.TotalMinutes)));
                // Deliberately no account name asked of the stranger: every administrator
                // with a recovery e-mail gets a code, and the one who still reads that
                // address is the one who proves it.
                List<User> admins = await db.Users.Where(u => u.IsAdmin && u.RecoveryEmail != null).ToListAsync();
                if (admins.Count == 0) return Api.Error(404, L.T("srv.noRecoveryEmail"));

                var sent = new List<string>();
                string? lastError = null;
                foreach (User admin in admins) {
                    // Each admin gets their own code keyed "reset:{id}" with no address attached;
                    // finish derives the account from that key.
                    string code = codes.Issue($"reset:{admin.Id}");
                    string? sendError = await license.SendCode(admin.RecoveryEmail!, code, "reset", MailLang(ctx),
                        ctx.RequestAborted, admin.Username);
                    if (sendError != null) lastError = sendError;
                    else sent.Add(Mask(admin.RecoveryEmail!));
                }
                // Fails only if no mail went out; lastError holds the last failure seen. With two
                // admins where one send fails, the reply is 200 listing the single masked address
                // that worked.
                return sent.Count == 0
                    ? Api.Error(502, L.T("srv.mailFailed", lastError))
                    : Results.Ok(new { ok = true, to = string.Join(", ", sent) });
            });

        recover.MapPost("/finish",
            async (RecoverFinishRequest req, HttpContext ctx, AppDb db, RecoveryCodes codes, LoginThrottle throttle,
                   SettingsStore settings, ILogger<RecoveryCodes> log) => {
                if (throttle.LockedFor(ThrottleKey) is { } wait)
                    return Api.Error(429, L.T("srv.tooManyAttempts", Math.Ceiling(wait.TotalMinutes)));
                string? bad = Api.ValidatePassword(req.Password);
                if (bad != null) return Api.Error(400, bad);

                // Whichever administrator's code this is. The stamp encodes the account, so
                // the right name is not something the person has to know.
                string? stamp = codes.FindAndTake("reset:", req.Code);
                // Slicing off the prefix gives the id, "reset:42" → 42. A non-numeric remainder, a
                // missing code or a deleted user all end up as null here.
                User? admin = stamp != null && int.TryParse(stamp["reset:".Length..], out int adminId)
                    ? await db.Users.FindAsync(adminId)
                    : null;
                if (admin == null) {
                    // A failure counts toward the shared lockout, and the fixed 700 ms pause slows
                    // repeated guessing.
                    throttle.Failure(ThrottleKey);
                    await Task.Delay(700);
                    return Api.Error(400, L.T("srv.codeInvalid"));
                }
                throttle.Success(ThrottleKey);

                admin.PasswordHash = Passwords.Hash(req.Password);
                // Every session of this admin is removed, not just the others, since the caller is
                // not signed in; a fresh session is created right after.
                await db.Devices.Where(d => d.UserId == admin.Id).ExecuteDeleteAsync();
                await db.SaveChangesAsync();
                log.LogWarning("Password reset by e-mail code: {User}", admin.Username);

                (Device d, string token) = await DeviceSessions.CreateAsync(db, admin, req.DeviceName, req.Kind);
                // Only web clients get the token as a cookie; every kind also receives it in the
                // JSON body.
                if (d.Kind == "web") DeviceSessions.SetCookie(ctx, token);
                ServerSettings set = settings.Current;
                // The reply has the same shape as a sign-in reply, so the client is logged in
                // directly after the reset.
                return Results.Ok(new {
                    token,
                    deviceId = d.Id,
                    user = UserDto.From(admin),
                    server = new { id = set.ServerId, name = set.ServerName, urls = set.AllExternalUrls() },
                });
            });
    }

    public sealed record PasswordRequest(string Password);
    public sealed record EmailRequest(string Email);
    public sealed record CodeRequest(string Code);
    /// <summary>
    /// DeviceName and Kind are passed to DeviceSessions.CreateAsync for the new session; the cookie
    /// step above checks Kind against "web".
    /// </summary>
    public sealed record RecoverFinishRequest(string Code, string Password, string DeviceName, string Kind);
}
