using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SolroTix.Server.Data;
using SolroTix.Server.Infrastructure;

namespace SolroTix.Server.Services;

/// <summary>Imports a Google Takeout, from an unpacked folder or from its zip
/// parts, one job at a time for the whole server. Every file is stored the way
/// an upload is, so a photo the account already has is skipped.</summary>
public sealed class GoogleImport(
    IServiceScopeFactory scopes,
    StorageService storage,
    AppPaths paths,
    AssetSequence seq,
    ThumbnailQueue thumbs,
    ILogger<GoogleImport> log)
{
    /// <summary>
    /// Name is the folder relative to the scanned root. Files directly in the root get ".".
    /// </summary>
    sealed record Group(string Name, List<string> Files, long Bytes);

    readonly object _lock = new();
    CancellationTokenSource? _cts;
    /// <summary>
    /// The states are idle, scanning, scanned, importing, done, cancelled and failed.
    /// </summary>
    volatile string _state = "idle";
    volatile bool _lastCompleted;
    string? _path;
    List<Group> _groups = [];
    int? _userId;
    int _total, _done, _imported, _skipped, _failed;
    string? _message;

    /// <summary>
    /// Scanning counts as busy too, so a scan and an import never overlap.
    /// </summary>
    public bool IsBusy => _state is "scanning" or "importing";
    public bool LastCompleted => _lastCompleted;
    public int? UserId => _userId;

    public string? StartScan(string path)
    {
        if (!Directory.Exists(path)) return L.T("srv.importFolderMissing", path);
        // A scan passes no user, so the user of the last import stays in the snapshot.
        return Begin("scanning", null, _ =>
        {
            // Google puts each album and each "Photos from <year>" in a folder of its own.
            var files = Directory.EnumerateFiles(path, "*",
                new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true });
            var groups = files.Where(IsMedia)
                .GroupBy(f => Path.GetRelativePath(path, Path.GetDirectoryName(f)!))
                .Select(g => new Group(g.Key, g.ToList(), g.Sum(f => new FileInfo(f).Length)))
                .OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // This replaces the previous scan, so groups of an earlier scan can no longer be
            // picked.
            lock (_lock) { _path = path; _groups = groups; }
            return Task.CompletedTask;
        });
    }

    public string? StartImport(int userId, List<string> groups)
    {
        List<string> files;
        // Names that are not in the last scan are ignored. Only known groups contribute files.
        lock (_lock) files = _groups.Where(g => groups.Contains(g.Name)).SelectMany(g => g.Files).ToList();
        if (files.Count == 0) return L.T("srv.importNoGroups");
        return Begin("importing", userId, async ct =>
        {
            _total = files.Count;
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                // The original stays where it is: a copy goes into storage.
                await StoreCounted(userId, file, temp =>
                {
                    // The temp name is fresh, so the copy never overwrites anything.
                    File.Copy(file, temp);
                    return TakenFromSidecar(file) ?? File.GetLastWriteTimeUtc(file);
                });
            }
        });
    }

    /// <summary>
    /// "all" holds every zip part and is read only for dates. "pending" holds the parts whose media
    /// are stored now.
    /// </summary>
    public string? StartImportArchives(int userId, List<string> all, List<string> pending)
        => Begin("importing", userId, async ct =>
        {
            // A photo and its metadata file may sit in different parts, so the
            // dates are read from every part first.
            var dates = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in all)
            {
                using var zip = ZipFile.OpenRead(part);
                foreach (var e in zip.Entries.Where(e => e.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
                {
                    ct.ThrowIfCancellationRequested();
                    using var s = e.Open();
                    // Keyed by the full path inside the zip, so the lookup below appends ".json"
                    // to the same path. A later part overwrites an earlier duplicate.
                    if (TakenTime(s) is { } d) dates[e.FullName] = d;
                }
            }

            var parts = new List<ZipArchive>();
            try
            {
                // If opening a part throws, the finally still closes the parts already opened.
                foreach (var part in pending) parts.Add(ZipFile.OpenRead(part));
                var entries = parts.SelectMany(z => z.Entries).Where(e => IsMedia(e.Name)).ToList();
                _total = entries.Count;
                foreach (var e in entries)
                {
                    ct.ThrowIfCancellationRequested();
                    await StoreCounted(userId, e.Name, temp =>
                    {
                        e.ExtractToFile(temp);
                        // When no sidecar in any part matches, the zip entry's own time is used.
                        return dates.TryGetValue(e.FullName + ".json", out var d)
                               || dates.TryGetValue(e.FullName + ".supplemental-metadata.json", out d)
                            ? d : e.LastWriteTime.UtcDateTime;
                    });
                }
            }
            finally { parts.ForEach(z => z.Dispose()); }
        });

    public void Cancel() { lock (_lock) _cts?.Cancel(); }

    public object Snapshot()
    {
        lock (_lock)
            return new
            {
                state = _state,
                path = _path,
                groups = _groups.Select(g => new { name = g.Name, files = g.Files.Count, bytes = g.Bytes }),
                userId = _userId,
                total = _total, done = _done, imported = _imported, skipped = _skipped, failed = _failed,
                message = _message,
            };
    }

    /// <summary>Stores one file for an account as an upload is stored. The file
    /// must already be a temp file in the uploads folder; it is moved into
    /// storage or deleted. False when the account already had it.</summary>
    public async Task<bool> StoreAsync(int userId, string tempPath, string fileName, DateTime takenAt, string mimeType)
    {
        try
        {
            string sha;
            await using (var fs = File.OpenRead(tempPath))
                sha = Convert.ToHexString(await SHA256.HashDataAsync(fs)).ToLowerInvariant();

            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDb>();
            // Duplicates are found per account, so the same photo under another account is stored
            // again.
            if (await db.Assets.AnyAsync(a => a.UserId == userId && a.Sha256 == sha)) return false;

            var user = await db.Users.FindAsync(userId) ?? throw new InvalidOperationException("User not found");
            var name = StorageService.SafeFileName(fileName);
            var size = new FileInfo(tempPath).Length;
            // The temp file is moved here, so the delete in the finally finds nothing, which
            // File.Delete ignores.
            var relative = storage.MoveIntoStorage(tempPath, user.FolderName, takenAt, name);
            // The original date also goes on the file, as for an upload.
            try { File.SetLastWriteTimeUtc(storage.Absolute(relative), takenAt); } catch { }

            db.Assets.Add(new Asset
            {
                UserId = userId,
                Sha256 = sha,
                OriginalName = name,
                RelativePath = relative,
                Size = size,
                MimeType = mimeType,
                TakenAt = takenAt,
                UploadedAt = DateTime.UtcNow,
                ChangeSeq = seq.Next(),
            });
            await db.SaveChangesAsync();
            thumbs.Notify();
            return true;
        }
        finally
        {
            // This runs on every path, so a skipped or failed file never stays in the uploads
            // folder.
            try { File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>
    /// The file sits in the uploads folder, as StoreAsync requires. The GUID gives every call its
    /// own name.
    /// </summary>
    public string TempPath() => Path.Combine(paths.UploadsDir, "google-" + Guid.NewGuid().ToString("N") + ".part");

    // One file of an import: written to a temp file by `write`, which gives its date, then stored.
    // A file that fails is counted and the import goes on.
    async Task StoreCounted(int userId, string name, Func<string, DateTime> write)
    {
        var temp = TempPath();
        try
        {
            var taken = write(temp);
            if (await StoreAsync(userId, temp, Path.GetFileName(name), taken, MimeTypes.For(name))) _imported++;
            else _skipped++;
        }
        catch (Exception ex)
        {
            // write can fail before StoreAsync runs, so the temp file is removed here too.
            try { File.Delete(temp); } catch { }
            _failed++;
            log.LogWarning("Import of {Name} failed: {Message}", name, ex.Message);
        }
        // Failures are counted too, so done equals total when the loop ends.
        _done++;
    }

    string? Begin(string state, int? userId, Func<CancellationToken, Task> work)
    {
        lock (_lock)
        {
            // The check and the new state sit under one lock, so two callers cannot both start a
            // job.
            if (IsBusy) return L.T("srv.importBusy");
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            // Set before the task starts, so the next caller sees IsBusy at once.
            _state = state;
            _lastCompleted = false;
            _message = null;
            _total = _done = _imported = _skipped = _failed = 0;
            if (userId != null) _userId = userId;
            _ = Task.Run(async () =>
            {
                try
                {
                    await work(ct);
                    // Set before the state, so whoever sees the job ended sees how it ended.
                    _lastCompleted = state == "importing";
                    _state = state == "scanning" ? "scanned" : "done";
                }
                catch (OperationCanceledException) { _state = "cancelled"; }
                catch (Exception ex)
                {
                    log.LogWarning("Google import: {Message}", ex.Message);
                    _message = L.T("srv.importFailed", ex.Message);
                    _state = "failed";
                }
            });
        }
        return null;
    }

    static bool IsMedia(string name) => MimeTypes.For(name) is var t && (t.StartsWith("image/") || t.StartsWith("video/"));

    static DateTime? TakenFromSidecar(string file)
    {
        // The first sidecar that exists decides. If it has no time, the other name is not tried
        // and the caller falls back.
        foreach (var json in new[] { file + ".json", file + ".supplemental-metadata.json" })
            if (File.Exists(json))
            {
                using var s = File.OpenRead(json);
                return TakenTime(s);
            }
        return null;
    }

    // Takeout keeps the time a photo was taken as Unix seconds in a string.
    static DateTime? TakenTime(Stream json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // "86400" gives midnight one day after the Unix epoch. A missing or non-string
            // timestamp ends in the catch and gives null.
            return doc.RootElement.TryGetProperty("photoTakenTime", out var t)
                   && long.TryParse(t.GetProperty("timestamp").GetString(), out var secs)
                ? DateTimeOffset.FromUnixTimeSeconds(secs).UtcDateTime : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException) { return null; }
    }
}
