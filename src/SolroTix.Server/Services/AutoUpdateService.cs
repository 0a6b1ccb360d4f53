using SolroTix.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace SolroTix.Server.Services;

/// <summary>
/// Keeps the service up to date on its own, with no users and no display to
/// click anything on: every few hours it looks for a newer version and
/// downloads it, then waits for a quiet moment (no upload, no import) and
/// applies it.
/// </summary>
public sealed class AutoUpdateService : BackgroundService
{
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);

    private readonly UpdateService up;
    private readonly GoogleImport import;
    private readonly IServiceScopeFactory scopes;
    private readonly IHttpClientFactory http;
    private readonly ILogger<AutoUpdateService> log;
    private DateTime nextCheck;

    public AutoUpdateService(UpdateService up, GoogleImport import, IServiceScopeFactory scopes,
        IHttpClientFactory http, ILogger<AutoUpdateService> log)
    {
        this.up = up;
        this.import = import;
        this.scopes = scopes;
        this.http = http;
        this.log = log;
        nextCheck = DateTime.UtcNow.AddMinutes(2); // let the server settle before the first check
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // This short pause comes before the loop. The first check still waits for the two minutes
        // set in the constructor.
        try { await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            if (DateTime.UtcNow >= nextCheck && UpdateService.CanSelfUpdate)
            {
                // This is moved forward before downloading, so a slow or failing download is not
                // retried every 30 seconds.
                nextCheck = DateTime.UtcNow + CheckEvery;
                try
                {
                    var version = await up.DownloadLatest(http.CreateClient("updates"), stoppingToken);
                    if (version != null) log.LogInformation("Update {Version} downloaded", version);
                }
                catch (Exception e) when (!stoppingToken.IsCancellationRequested)
                {
                    // A failed check is retried after one hour rather than six. The filter above
                    // lets shutdown end the loop instead of being logged.
                    nextCheck = DateTime.UtcNow.AddHours(1);
                    log.LogInformation("Update check failed: {Message}", e.Message);
                }
            }

            // Apply a downloaded update without waiting for anyone: nothing is
            // uploaded and no import is running for five quiet minutes.
            try
            {
                // Both this in-memory test and the database test below must show five quiet
                // minutes before anything is applied.
                if (up.Pending != null && !import.IsBusy && UploadActivity.IsQuiet(TimeSpan.FromMinutes(5)))
                {
                    using (var scope = scopes.CreateScope())
                    {
                        var db = scope.ServiceProvider.GetRequiredService<AppDb>();
                        var since = DateTime.UtcNow.AddMinutes(-5);
                        bool activeNow = await db.Uploads.AnyAsync(u => u.UpdatedAt > since, stoppingToken);
                        if (!activeNow)
                        {
                            up.ApplyPending();
                            // This holds the loop, so the same pending update is not applied again
                            // while the process restarts.
                            await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);   // let the restart land
                        }
                    }
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Cancellation is not caught here, so shutdown during the wait above leaves
                // ExecuteAsync.
                log.LogWarning(e, "Auto update check failed");
            }

            try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); } catch (OperationCanceledException) { }
        }
    }
}
