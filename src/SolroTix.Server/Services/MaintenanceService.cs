/*
 * Once an hour, removes upload records whose UpdatedAt is older than the configured number of
 * days. For each one it deletes the temp file, drops the database row and clears its entry in the
 * shared lock table, then saves all removals in one call. Other errors are logged and the loop
 * goes on, while cancellation stops it.
 */
using SolroTix.Server.Data;
using SolroTix.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace SolroTix.Server.Services;

/// <summary>Regular cleanup: resumable uploads that were never finished are removed after a while.</summary>
public sealed class MaintenanceService : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly SettingsStore _settings;
    private readonly ILogger<MaintenanceService> _log;

    public MaintenanceService(
        IServiceScopeFactory scopes,
        SettingsStore settings,
        ILogger<MaintenanceService> log)
    {
        _scopes = scopes; _settings = settings; _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A new scope each pass gives a fresh AppDb and UploadService and disposes them
                // when the pass ends.
                using var scope = _scopes.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AppDb>();
                var uploads = scope.ServiceProvider.GetRequiredService<UploadService>();
                // A setting of 0 or less is raised to 1. For example, 7 removes uploads untouched
                // for over 7 days, and 0 still keeps anything touched in the last day.
                var cutoff = DateTime.UtcNow.AddDays(-Math.Max(1, _settings.Current.StaleUploadDays));
                var stale = await db.Uploads.Where(u => u.UpdatedAt < cutoff).ToListAsync(stoppingToken);
                foreach (var up in stale)
                {
                    // A failed or missing file delete is ignored, so the record is still removed.
                    try { File.Delete(uploads.TempPath(up.Id)); } catch { /* already gone */ }
                    db.Uploads.Remove(up);
                    UploadService.Locks.TryRemove(up.Id, out _);
                }
                if (stale.Count > 0)
                {
                    await db.SaveChangesAsync(stoppingToken);
                    _log.LogInformation("Abandoned uploads removed: {Count}", stale.Count);
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _log.LogWarning(e, "Maintenance error");
            }

            // Cancellation during the hourly wait ends the loop.
            try { await Task.Delay(TimeSpan.FromHours(1), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
