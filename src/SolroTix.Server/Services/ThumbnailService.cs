using SolroTix.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace SolroTix.Server.Services;

/// <summary>
/// Background thumbnail generation. Takes a batch of assets without a thumbnail,
/// works through it, remembers the result. An asset is never re-examined if it
/// failed — that is thumb_state=FAILED and it stays a failure.
/// </summary>
public sealed class ThumbnailService(
    IServiceScopeFactory scopes, ThumbStore store, ThumbnailQueue queue,
    StorageService storage, ILogger<ThumbnailService> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Yield();  // the service is running, only then heavy work starts

        var made = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            List<Asset> batch;
            using (var scope = scopes.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<AppDb>();
                var seq = scope.ServiceProvider.GetRequiredService<AssetSequence>();

                // From the newest to the oldest: the first screen has thumbnails right away.
                batch = await db.Assets
                    .Where(a => a.ThumbState == ThumbState.Pending && a.DeletedAt == null)
                    .OrderByDescending(a => a.Id)
                    .Take(20)
                    .ToListAsync(stoppingToken);

                // Every handled asset leaves Pending (Ready, Skipped or Failed). If one stayed
                // Pending, the next query would return the same rows again and again.
                foreach (var a in batch)
                {
                    if (stoppingToken.IsCancellationRequested) break;
                    try
                    {
                        // Video gets no thumbnail yet; a missing original is skipped, not failed.
                        var src = storage.Absolute(a.RelativePath);
                        (int W, int H)? dims = a.MimeType.StartsWith("video/") || !File.Exists(src)
                            ? null
                            : await Task.Run(() => store.Generate(a.Id, src),
                                stoppingToken);

                        // Video, a missing original and an unsupported format all end as Skipped.
                        // Only Ready counts toward `made`.
                        if (dims is { } d) { a.ThumbState = ThumbState.Ready; a.Width = d.W; a.Height = d.H; made++; }
                        else a.ThumbState = ThumbState.Skipped;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Cancellation is let through rather than recorded as a failure.
                        a.ThumbState = ThumbState.Failed;
                        log.LogWarning("Could not make a thumbnail for {Path}: {Message}",
                            a.RelativePath, ex.Message);
                    }
                    // The asset has changed for every device → a new sequence number,
                    // so it will be carried by the next sync with this very difference.
                    a.ChangeSeq = seq.Next();
                }

                // Not the stopping token: assets finished before a stop are still saved, so their
                // work is not repeated. Those not reached stay Pending.
                await db.SaveChangesAsync(CancellationToken.None);
            }

            // An empty batch means the backlog is drained, so the count is logged once per drain.
            if (batch.Count == 0)
            {
                if (made > 0)
                {
                    log.LogInformation("Thumbnails made: {Count}", made);
                    made = 0;
                }
                // Either a Notify or the timeout leads to a new query. Which one it was does not
                // matter.
                try { await queue.WaitAsync(TimeSpan.FromMinutes(5), stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
            // otherwise — straight to the next batch, without a break
        }
    }
}
