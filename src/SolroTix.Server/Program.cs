/*
 * Starts the photo server: it reads the data folder, settings, certificate and language strings,
 * has Kestrel listen on one plain and one HTTPS port, creates the SQLite schema, registers
 * services and background workers, then maps the endpoints and runs until shutdown. The database
 * is read before the container is built so that the change-number sequence can be seeded from the
 * highest stored ChangeSeq.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using SolroTix.Server.Auth;
using SolroTix.Server.Data;
using SolroTix.Server.Endpoints;
using SolroTix.Server.Infrastructure;
using SolroTix.Server.Services;

namespace SolroTix.Server;

public static class Program
{
    public static async Task Main(string[] args)
    {
        // The strings and the program sit together, wherever the service was started from.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Host.UseWindowsService();

        // The data folder comes from the arguments; the settings, certificate and database below
        // are all found through these paths.
        var paths = new AppPaths(AppPaths.ResolveDataDir(args));
        var settings = new SettingsStore(paths);
        var certs = new CertificateService(paths);
        var s = settings.Current;
        // Ports are read from the settings once, here, and Kestrel binds them at start.
        var runtime = new RuntimeInfo(s.Port, s.HttpsPort, DateTime.UtcNow);

        L.Load(builder.Environment.WebRootPath ?? Path.Combine(AppContext.BaseDirectory, "wwwroot"));
        // When Normalize gives null, ServerLang keeps its default.
        if (L.Normalize(s.Language) is { } lang) L.ServerLang = lang;

        var logs = new LogBuffer(2000);
        builder.Logging.AddProvider(new LogBufferProvider(logs));

        builder.WebHost.ConfigureKestrel(k =>
        {
            k.ListenAnyIP(runtime.Port);
            // TunnelService has frpc forward to this HTTPS port.
            k.ListenAnyIP(runtime.HttpsPort, o => o.UseHttps(certs.Certificate));
        });

        // The schema is made at start; the change numbers carry on from the highest one kept.
        long lastSeq;
        // The container does not exist yet, so the context is made directly and disposed before
        // the services are registered.
        using (var db = new AppDb(paths))
        {
            db.Database.EnsureCreated();
            // The cast to long? makes Max over an empty table give null instead of throwing, so a
            // fresh database starts at 0 and the first Next() returns 1.
            lastSeq = db.Assets.Max(a => (long?)a.ChangeSeq) ?? 0;
        }

        var services = builder.Services;
        services.AddSingleton(paths);
        services.AddSingleton(settings);
        services.AddSingleton(certs);
        services.AddSingleton(runtime);
        services.AddSingleton(logs);
        services.AddSingleton(new AssetSequence(lastSeq));
        // One context per request scope.
        services.AddScoped<AppDb>();
        services.AddScoped<UploadService>();
        services.AddSingleton<StorageService>();
        services.AddSingleton<ThumbStore>();
        services.AddSingleton<ThumbnailQueue>();
        services.AddSingleton<TunnelStatus>();
        services.AddSingleton<FirewallStatus>();
        services.AddSingleton<RecoveryCodes>();
        services.AddSingleton<LoginThrottle>();
        services.AddSingleton<PairingCodes>();
        services.AddSingleton<GoogleImport>();
        services.AddSingleton<GooglePhotosPicker>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<VideoCopies>();
        services.AddHttpClient("license");
        services.AddHttpClient("updates", c => c.BaseAddress = new Uri(builder.Configuration["UpdateServer"] ?? "https://updates.example/"));

        // Injected by the endpoints and run in the background: one instance for both.
        services.AddSingleton<LicenseService>();
        services.AddHostedService(sp => sp.GetRequiredService<LicenseService>());
        services.AddSingleton<TakeoutWatcher>();
        services.AddHostedService(sp => sp.GetRequiredService<TakeoutWatcher>());
        services.AddHostedService<DiscoveryService>();
        services.AddHostedService<FirewallService>();
        services.AddHostedService<MaintenanceService>();
        services.AddHostedService<StorageReconciler>();
        services.AddHostedService<ThumbnailService>();
        services.AddHostedService<VideoCopyWorker>();
        services.AddHostedService<AutoUpdateService>();
        services.AddHostedService<TrayLauncher>();
        services.AddHostedService<TunnelService>();

        services.AddAuthentication(TokenAuthHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, TokenAuthHandler>(TokenAuthHandler.SchemeName, null);
        // The admin policy passes only when the signed-in principal carries the role "admin".
        services.AddAuthorization(o => o.AddPolicy("admin", p => p.RequireRole("admin")));

        var app = builder.Build();
        var log = app.Services.GetRequiredService<ILogger<RuntimeInfo>>();
        // Runs after Build so that ThumbStore comes from the container, and before RunAsync so
        // that it finishes before hosted services start or requests are served.
        BrandMigration.Run(log);
        app.Services.GetRequiredService<ThumbStore>().MoveLegacyThumbs();
        // The setup code is logged only while no user exists.
        using (var db = new AppDb(paths))
            if (!await db.Users.AnyAsync())
                log.LogInformation("Setup code: {Code} (also in {File})",
                    SetupCode.Pretty(SetupCode.Get(paths.DataDir)), SetupCode.FilePath(paths.DataDir));

        // Each request speaks the language its client asks for.
        app.Use((ctx, next) =>
        {
            // Placed before authentication, so everything later in the pipeline sees the request's
            // language.
            L.SetRequestLanguage(L.FromAcceptLanguage(ctx.Request.Headers.AcceptLanguage));
            return next(ctx);
        });
        app.UseAuthentication();
        app.UseAuthorization();

        app.MapAuth();
        app.MapAdmin();
        app.MapAssets();
        app.MapAlbums();
        app.MapRecovery();
        app.MapLicense();
        app.MapFolders();
        app.MapGoogle();
        app.MapUpdates();

        // Starts the hosted services and the listeners and waits until shutdown.
        await app.RunAsync();
    }
}
