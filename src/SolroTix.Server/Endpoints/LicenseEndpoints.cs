/*
 * Maps the license HTTP endpoints onto the web app and turns LicenseService state into JSON. Admin
 * routes show the current plan and which users are blocked, force a recheck, and take an online
 * purchase. Routes open to any signed-in user fetch a phone-license request and accept a signed
 * license file. Each route that changes the license re-reads license.Current after the service
 * call and returns it through PlanDto, so every route reports the plan in the same shape.
 */
using SolroTix.Server.Data;
using SolroTix.Server.Infrastructure;
using SolroTix.Server.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace SolroTix.Server.Endpoints;

public static class LicenseEndpoints
{
    public static void MapLicense(this WebApplication app)
    {
        // Everything in this group needs the "admin" authorization policy.
        var admin = app.MapGroup("/api/admin/license").RequireAuthorization("admin");

        admin.MapGet("/", async (LicenseService license, AppDb db) =>
        {
            var st = license.Current;
            // Users whose ids are not in this list are reported by display name as blocked, next
            // to the total user count.
            var uploading = await LicenseService.UploadingUserIds(db, st.Data.Users).ToListAsync();
            var blocked = await db.Users.Where(u => !uploading.Contains(u.Id))
                .Select(u => u.DisplayName).ToListAsync();
            return Results.Ok(new
            {
                plan = PlanDto(st),
                signed = st.Signed,
                lastCheck = st.LastCheck,
                lastError = st.LastError,
                expires = st.Data.Expires,
                allUsers = await db.Users.CountAsync(),
                blockedUsers = blocked
            });
        });

        // Recheck now (the explicit "Check now" action).
        admin.MapPost("/check", async (LicenseService license, CancellationToken ct) =>
        {
            // force is true so the check runs now; success is judged afterwards from
            // Current.LastError and not from a return value.
            await license.CheckOnce(ct, force: true);
            var st = license.Current;
            return st.LastError == null
                ? Results.Ok(PlanDto(st))
                : Api.Error(502, L.T("srv.licenseServerError", st.LastError));
        });

        // This group needs only an authenticated user, not the admin policy.
        var phone = app.MapGroup("/api/license").RequireAuthorization();

        // What to tell the licensing server when requesting a phone license.
        phone.MapGet("/phone-request", async (LicenseService license, CancellationToken ct) =>
        {
            var req = await license.PhoneRequest(ct);
            return Results.Ok(req);
        });

        // Upload a signed phone license file.
        phone.MapPost("/phone-license", (LicenseService.SignedLicense file, LicenseService license) =>
        {
            var err = license.AcceptPhoneLicense(file);
            // AcceptPhoneLicense returns null on success or an error text, which becomes a 400.
            return err == null ? Results.Ok(PlanDto(license.Current)) : Api.Error(400, err);
        });

        // ----- online purchase -------------------------------------------------------
        admin.MapPost("/purchase", async (PurchaseRequest req, LicenseService license, CancellationToken ct) =>
        {
            // The product must match an entry in Products exactly and case-sensitively, and a
            // blank token is rejected before any call to the service.
            if (req.Product is null || !Products.Contains(req.Product) || string.IsNullOrWhiteSpace(req.PurchaseToken))
                return Api.Error(400, "Unknown product or empty purchase token");
            var err = await license.Purchase(req.Product, req.PurchaseToken.Trim(), ct);
            // Any error text containing "pending", in any case, becomes 409; every other error
            // becomes 502.
            if (err is not null)
                return err.Contains("pending", StringComparison.OrdinalIgnoreCase)
                    ? Api.Error(409, L.T("srv.paymentPending"))
                    : Api.Error(502, L.T("srv.licenseServerError", err));
            return Results.Ok(PlanDto(license.Current));
        });
    }

    public static readonly string[] Products = ["home_plus", "lifetime"];
    public sealed record PurchaseRequest(string Product, string PurchaseToken);

    public static object PlanDto(LicenseState st) => new
    {
        plan = st.Data.Plan,
        users = st.Data.Users,
        family = st.Data.Family,
        ownRemoteAllowed = st.OwnRemoteAllowed,
        remoteMode = st.RemoteMode,
        remoteAllowed = st.RemoteAllowed,
        remoteUntil = st.Data.RemoteUntil is { Year: < 9000 } u ? (DateTime?)u : null,
        paid = false,
        paidUntil = st.Data.PaidUntil,
        paymentIssue = st.Data.PaymentIssue,
        account = st.Data.Account,
        lastCheck = st.LastCheck,
        moveAvailable = st.Data.MoveAvailable,
        moveByPurchase = st.Data.MoveByPurchase,
        expiredPlan = st.ExpiredPlan,
        pendingPayment = st.Data.PendingPayment,
        trial = st.Data.Trial,
        trialUntil = st.Data.TrialUntil
    };
}
