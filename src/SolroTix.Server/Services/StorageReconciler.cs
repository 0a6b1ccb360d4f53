using SolroTix.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace SolroTix.Server.Services;

/// <summary>
/// Notices that a photo was deleted straight from the folder, by
/// whoever has the server's machine.
///
/// The upload path, the thumbnails and the original-file download all
/// treat "a row in the database" and "a file in storage" as the same
/// thing, so a file deleted by hand leaves a row that says everything is
/// fine and does not work. This watches the folder, and where a file has
/// gone it marks the row deleted, the same as the bin does. A file that
/// comes back is un-deleted the same way.
/// </summary>
public sealed class StorageReconciler : BackgroundService
{
    // A watcher says at once that a file has gone, but it can miss
    // events, and a mount may raise none at all. So the folder is also
    // checked every half hour.
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(30);

    // A watcher says a file is gone the moment it goes, often while more
    // changes are still coming. The check waits until the folder has been
    // quiet for a few seconds, so a copy of many files into the folder
    // leads to one check after a pause instead of one per file, and each
    // row is checked against the folder once more before it is changed.
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The maximum count is 1, so a burst of events leaves one pending wake, not one per file.
    /// </summary>
    private readonly SemaphoreSlim _changed = new(0, 1);
    private FileSystemWatcher? _watcher;
    private string? _watchedRoot;

    private readonly IServiceScopeFactory _scopes;
    private readonly StorageService _storage;
    private readonly AssetSequence _seq;
    private readonly ILogger<StorageReconciler> _log;

    public StorageReconciler(
        IServiceScopeFactory scopes, StorageService storage, AssetSequence seq, ILogger<StorageReconciler> log)
    {
        _scopes = scopes;
        _storage = storage;
        _seq = seq;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Once at the start: a file could have been deleted while the
        // server was not running to see it.
        try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            Watch();
            try { await Reconcile(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "Storage check failed");
            }
            try
            {
                // Waits out the half hour, or until a file arrives or goes.
                await _changed.WaitAsync(Every, stoppingToken);
                // Each event within Settle restarts the wait. The check runs only after five quiet
                // seconds.
                while (await _changed.WaitAsync(Settle, stoppingToken)) { }
            }
            catch (OperationCanceledException) { }
        }

        _watcher?.Dispose();
    }

    // The watcher is the fast way to hear of a change. Anything that
    // fails to start it - the folder is gone, there is no permission,
    // the filesystem says no - is not the end of anything: the half-hour
    // check still runs.
    private void Watch()
    {
        string root = _storage.Root;
        // This is called on every pass, so a changed root, or a folder that appears later, gets a
        // watcher then.
        if (root == _watchedRoot && _watcher is not null) return;

        _watcher?.Dispose();
        _watcher = null;
        _watchedRoot = root;
        // _watchedRoot is set even when the folder is missing. _watcher stays null, so the next
        // pass tries again.
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return;

        FileSystemWatcher? watcher = null;
        try
        {
            watcher = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = true,
                InternalBufferSize = 64 * 1024,
            };
            FileSystemEventHandler changed = (_, _) => Signal();
            watcher.Deleted += changed;
            watcher.Created += changed;
            // A file that gets a new name is gone under the old and here under
            // the new, and either end may be a file we keep account of.
            watcher.Renamed += (_, _) => Signal();
            // Error can mean events were dropped, so it triggers a full check like any change.
            watcher.Error += (_, _) => Signal();
            watcher.EnableRaisingEvents = true;
            _watcher = watcher;
        }
        catch (Exception ex)
        {
            watcher?.Dispose();
            _log.LogInformation("Cannot watch the storage folder: {Message}", ex.Message);
        }
    }

    private void Signal()
    {
        // A signal already pending covers this one, so a full semaphore is ignored.
        try { _changed.Release(); } catch (SemaphoreFullException) { }
    }

    public async Task Reconcile(CancellationToken ct)
    {
        string root = _storage.Root;
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return;

        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDb>();
        // Rows under the trash folder were deleted through the bin, so their file being there does
        // not mean they came back.
        string trash = StorageService.TrashDir + "/";

        // A file check cannot be turned into SQL, so this reads the
        // id/path pairs and checks the folder here. Rows that are
        // already deleted are not looked for.
        var all = await db.Assets
            .Where(a => a.DeletedAt == null)
            .Select(a => new { a.Id, a.RelativePath })
            .ToListAsync(ct);

        // There is one File.Exists per row, run here rather than in SQL.
        var gone = all.Where(a =>
            !File.Exists(_storage.Absolute(a.RelativePath))).Select(a => a.Id).ToList();

        var back = await db.Assets
            .Where(a => a.DeletedAt != null && !a.RelativePath.StartsWith(trash))
            .Select(a => new { a.Id, a.RelativePath })
            .ToListAsync(ct);
        var restore = back.Where(a =>
            File.Exists(_storage.Absolute(a.RelativePath))).Select(a => a.Id).ToList();

        // Nothing is saved and nothing is logged when the folder matches the rows.
        if (gone.Count == 0 && restore.Count == 0) return;
        DateTime when = DateTime.UtcNow;

        // Ids go in batches of 500 to keep each IN list small. Each row is checked again, since
        // the file or the row may have changed since the first read.
        foreach (long[] chunk in gone.Chunk(500))
        {
            List<Asset> rows = await db.Assets.Where(a => chunk.Contains(a.Id)
                                                          && a.DeletedAt == null).ToListAsync(ct);
            foreach (Asset a in rows)
                if (!File.Exists(_storage.Absolute(a.RelativePath)))
                {
                    a.DeletedAt = when;
                    // A new sequence number makes listings pick up the deletion.
                    a.ChangeSeq = _seq.Next();
                }
        }

        foreach (long[] chunk in restore.Chunk(500))
        {
            List<Asset> rows = await db.Assets.Where(a => chunk.Contains(a.Id)
                                                          && a.DeletedAt != null).ToListAsync(ct);
            foreach (Asset a in rows)
                if (!a.RelativePath.StartsWith(trash)
                    && File.Exists(_storage.Absolute(a.RelativePath)))
                {
                    a.DeletedAt = null;
                    // A new sequence number, so every listing fetches it again.
                    a.ChangeSeq = _seq.Next();
                }
        }
        // One save covers both lists. A cancellation before this leaves the database unchanged.
        await db.SaveChangesAsync(ct);
        _log.LogInformation("Storage check: {Gone} files removed by hand, {Back} came back",
            gone.Count, restore.Count);
    }
}
