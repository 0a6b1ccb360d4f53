using System.Diagnostics;
using SolroTix.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace SolroTix.Server.Services;

// Creates ready-to-download copies of videos in the background, one video at a time.
public sealed class VideoCopyWorker : BackgroundService
{
    VideoCopies copies;
    GoogleImport import;
    IServiceScopeFactory scopes;
    StorageService storage;
    IHttpClientFactory http;
    ILogger<VideoCopyWorker> log;
    /// <summary>
    /// The maximum count is 1, so any number of pokes between two waits collapse into one wake-up.
    /// </summary>
    readonly SemaphoreSlim _poke = new(0, 1);

    public VideoCopyWorker(VideoCopies copies, GoogleImport import, IServiceScopeFactory scopes, StorageService storage,
                           IHttpClientFactory http, ILogger<VideoCopyWorker> log)
    { this.copies = copies; this.import = import; this.scopes = scopes; this.storage = storage; this.http = http; this.log = log; }

    /// <summary>
    /// Releasing a full semaphore throws. A poke while one is already pending adds nothing.
    /// </summary>
    public void Poke() { try { _poke.Release(); } catch (SemaphoreFullException) { } }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Stopping during the start-up delay ends the worker before any work runs.
        try { await Task.Delay(TimeSpan.FromSeconds(40), stoppingToken); }
        catch (OperationCanceledException) { return; }
        // MinValue makes the first pass fetch the tool and prune at once.
        var nextToolTry = DateTime.MinValue;
        var nextToolCheck = DateTime.UtcNow.AddMinutes(10);   // the server start already checked; don't check twice at once
        var nextPrune = DateTime.MinValue;
        while (!stoppingToken.IsCancellationRequested)
        {
            var again = false;
            try
            {
                using var scope = scopes.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<AppDb>();

                // Drop copies for videos that are gone; find what's wanted without its copy yet.
                // (A video whose file is missing right now — asleep on its drive — keeps its copy.)
                if (DateTime.UtcNow >= nextPrune)
                {
                    // This is set before the query, so a pass that throws still waits 6 hours
                    // before pruning again.
                    nextPrune = DateTime.UtcNow.AddHours(6);
                    var alive = (await db.Assets.Where(a => a.DeletedAt == null && a.MimeType.StartsWith("video/")).Select(a => a.Id).ToListAsync(stoppingToken)).ToHashSet();
                    copies.Prune(alive);
                }
                var wanted = copies.WantedIds();
                var todo = wanted.Where(id => !copies.Exists(id) && !copies.Failed(id)).ToList();

                // No video tool yet: fetch it, and after a failure try again later.
                if (todo.Count > 0 && DateTime.UtcNow >= nextToolTry && copies.Ffmpeg() == null)
                {
                    // A false result retries after 6 hours and an exception after 1 hour.
                    // Cancellation is not caught here and ends the worker.
                    try { if (!await copies.EnsureTool(http.CreateClient("updates"), stoppingToken)) nextToolTry = DateTime.UtcNow.AddHours(6); }
                    catch (Exception ex) when (!stoppingToken.IsCancellationRequested) { nextToolTry = DateTime.UtcNow.AddHours(1); log.LogInformation("Video tool download failed: {Message}", ex.Message); }
                }

                // Also re-check, once a day, whether the tool has an update.
                if (copies.Ffmpeg() != null && wanted.Count > 0 && DateTime.UtcNow >= nextToolCheck)
                {
                    // This is set before the check, so a normal result waits a day and only an
                    // exception shortens the wait to 2 hours.
                    nextToolCheck = DateTime.UtcNow.AddDays(1);
                    try { await copies.EnsureTool(http.CreateClient("updates"), stoppingToken, updateCheck: true); }
                    catch (Exception ex) when (!stoppingToken.IsCancellationRequested) { nextToolCheck = DateTime.UtcNow.AddHours(2); log.LogInformation("Video tool update check failed: {Message}", ex.Message); }
                }

                // Wait while an upload or a Google import is running: their files may still be half-written.
                // The newest videos first.
                var since = DateTime.UtcNow.AddMinutes(-2);
                // Uploads updated in the last 2 minutes count as running. Videos whose file is
                // missing right now are passed over this round, not dropped.
                if (todo.Count > 0 && copies.Ffmpeg() != null && !import.IsBusy && !await db.Uploads.AnyAsync(u => u.UpdatedAt > since, stoppingToken)
                    && (await db.Assets.Where(a => todo.Contains(a.Id) && a.DeletedAt == null).OrderByDescending(a => a.TakenAt)
                        .Select(a => new { a.Id, a.RelativePath }).ToListAsync(stoppingToken))
                        .FirstOrDefault(a => File.Exists(storage.Absolute(a.RelativePath))) is { } next)
                {
                    var sw = Stopwatch.StartNew();
                    if (await copies.Make(next.Id, storage.Absolute(next.RelativePath), stoppingToken))
                        log.LogInformation("Video copy {Id} ready in {Seconds:N0} s", next.Id, sw.Elapsed.TotalSeconds);
                    // This is set even when Make returns false, so one failed video doesn't hold
                    // up the rest.
                    again = true;   // next item without waiting
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.LogWarning(ex, "Video copy error");
            }
            if (again) continue;
            // Sleeps until a poke, or one minute at most. Cancellation is swallowed here so the
            // loop condition ends the worker.
            try { await _poke.WaitAsync(TimeSpan.FromMinutes(1), stoppingToken); }
            catch (OperationCanceledException) { }
        }
    }

    string? Ffmpeg() => copies.Ffmpeg();
}
