using System.IO.Compression;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SolroTix.Server.Infrastructure;
using SolroTix.Server.Data;

namespace SolroTix.Server.Services;

/// <summary>Watches for Google Takeout archives and imports them for the
/// account that owns them, one export at a time.</summary>
public sealed partial class TakeoutWatcher(
    GoogleImport import,
    AppPaths paths,
    SettingsStore settings,
    IServiceScopeFactory scopes,
    ILogger<TakeoutWatcher> log) : BackgroundService
{
    public const string InboxName = "Google Takeout";
    const string LegacyInboxName = "Архивы Google";

    /// <summary>Root of the per-account archive folders inside StoragePath.
    /// A folder with the older name is renamed on first use; if that fails,
    /// the old folder keeps being used.</summary>
    public string InboxRoot
    {
        get
        {
            var store = settings.Current.StoragePath;
            var name = Path.Combine(store, InboxName);
            var legacy = Path.Combine(store, LegacyInboxName);
            if (!Directory.Exists(name) && Directory.Exists(legacy))
                try { Directory.Move(legacy, name); } catch { return legacy; }
            return name;
        }
    }

    public string Inbox(string userFolder) => Path.Combine(InboxRoot, userFolder);

    public string EnsureInbox(string userFolder)
    {
        var d = Inbox(userFolder);
        try
        {
            var fresh = !Directory.Exists(d);
            Directory.CreateDirectory(d);
            // Local users need Modify to drop archives here and to have them
            // deleted later. Only a folder created just now gets the grant, so
            // an ACL an admin tightened on purpose is left alone.
            if (fresh && OperatingSystem.IsWindows()) AllowUsers(d);
        }
        catch (Exception ex) { log.LogWarning("Archive folder {Dir}: {Message}", d, ex.Message); }
        return d;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static void AllowUsers(string dir)
    {
        var info = new DirectoryInfo(dir);
        var rule = new System.Security.AccessControl.FileSystemAccessRule(
            new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
            System.Security.AccessControl.FileSystemRights.Modify,
            System.Security.AccessControl.InheritanceFlags.ContainerInherit
            | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
            System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow);
        var ac = info.GetAccessControl();
        ac.AddAccessRule(rule);
        info.SetAccessControl(ac);
    }

    List<(int Id, string FolderName)> Users()
    {
        try
        {
            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDb>();
            // Accounts with an empty FolderName get no inbox. If the query fails, only the outside
            // folders are scanned.
            return db.Users.Select(u => new { u.Id, u.FolderName })
                .AsEnumerable().Where(u => u.FolderName.Length > 0)
                .Select(u => (u.Id, u.FolderName)).ToList();
        }
        catch { return new(); }
    }

    string StateFile => Path.Combine(paths.DataDir, "takeout.json");

    // Export parts are named takeout-<date>T<time>Z-NNN.zip, optionally with an
    // extra number before the part number and a browser duplicate suffix such
    // as " (2)". The prefix is what groups them.
    [GeneratedRegex(@"^(takeout-\d{8}T\d{6}Z)(?:-\d+)?-(\d{3})(?: \(\d+\))?\.zip$", RegexOptions.IgnoreCase)]
    private static partial Regex PartName();

    readonly object _lock = new();
    State _state = new();
    List<Export> _exports = new();
    readonly Dictionary<string, (long Size, DateTime Since)> _sizes
        = new(StringComparer.OrdinalIgnoreCase);
    List<string>? _running;   // parts of the export we kicked off

    public List<Export> Exports { get { lock (_lock) return _exports.ToList(); } }

    /// <summary>Where to look for archives: every account's inbox, the local
    /// Downloads folders and any configured folders. Owned by an account when
    /// inside its inbox, unowned (assignable) otherwise.</summary>
    List<(string Dir, int? Owner)> Folders()
    {
        // Each account's inbox is created, if missing, on every scan.
        var own = Users().Select(u => (Dir: EnsureInbox(u.FolderName), (int?)u.Id)).ToList();
        var outside = new List<string>();

        if (OperatingSystem.IsWindows())
        {
            // Every local profile's Downloads folder, skipping the system profiles.
            var users = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "Users");
            if (Directory.Exists(users))
                foreach (var u in Directory.EnumerateDirectories(users))
                {
                    var n = Path.GetFileName(u);
                    if (n is "Public" or "Default" or "Default User" or "All Users") continue;
                    var d = Path.Combine(u, "Downloads");
                    if (Directory.Exists(d)) outside.Add(d);
                }
        }
        else
        {
            var home = Environment.GetEnvironmentVariable("HOME");
            if (home != null) outside.Add(Path.Combine(home, "Downloads"));
        }

        outside.AddRange(settings.Current.TakeoutFolders.Where(Directory.Exists));

        var ownPaths = own.Select(o => o.Dir).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Account inboxes come first. An outside path equal to an inbox is dropped so that folder
        // is not scanned a second time as unowned.
        return own.Concat(outside.Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(p => !ownPaths.Contains(p)).Select(p => (p, (int?)null))).ToList();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Load();
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                Scan();
                AutoImport();
            }
            catch (Exception ex) { log.LogWarning("Google archive scan: {Message}", ex.Message); }
            // Cancellation during the wait ends the loop at the next check.
            try { await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken); }
            catch (OperationCanceledException) { }
        }
    }

    void Scan()
    {
        var byPrefix = new Dictionary<string, List<Part>>(StringComparer.OrdinalIgnoreCase);
        var prefixUser = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (dir, owner) in Folders())
        {
            IEnumerable<string> files;
            try { files = Directory.EnumerateFiles(dir, "takeout-*.zip"); }
            catch { continue; }
            foreach (var f in files)
            {
                var m = PartName().Match(Path.GetFileName(f));
                if (!m.Success) continue;
                var fi = new FileInfo(f);
                bool imported;
                bool opens;
                lock (_lock)
                {
                    imported = _state.Imported.Contains(Key(f, fi.Length));
                    // A part counts as ready only once its size has held still
                    // for a minute and the archive then opens; a file still
                    // being downloaded keeps changing size.
                    if (!_sizes.TryGetValue(f, out var seen) || seen.Size != fi.Length)
                        _sizes[f] = (fi.Length, DateTime.UtcNow);
                    // The first sighting stamps the current time, so even a finished file waits
                    // over a minute, which is at least three 20-second passes, before it counts as
                    // stable.
                    opens = DateTime.UtcNow - _sizes[f].Since > TimeSpan.FromSeconds(60);
                }
                // Opening the zip is skipped for parts already imported; their Ready flag rests on
                // stability alone.
                if (opens && !imported) opens = Opens(f);
                if (!byPrefix.TryGetValue(m.Groups[1].Value, out var ps)) byPrefix[m.Groups[1].Value] = ps = new();
                ps.Add(new Part(f, fi.Length, opens, imported));
                // The first owned folder wins. Folders lists the account inboxes first, so an
                // inbox owner is recorded before any unowned sighting.
                if (owner is { } o) prefixUser.TryAdd(m.Groups[1].Value, o);
            }
        }

        lock (_lock)
        {
            // An export found in an account's own inbox belongs to that
            // account unless someone already owns it.
            bool dirty = false;
            foreach (var (id, u) in prefixUser)
                if (!_state.Owners.ContainsKey(id)) { _state.Owners[id] = u; dirty = true; }
            if (dirty) Save();

            // Ids start with a fixed-width date and time, so descending string order puts the
            // newest export first, and AutoImport tries that one first.
            _exports = byPrefix.Select(kv =>
            {
                var id = kv.Key;
                // Sorting by path keeps each folder's parts in part-number order.
                var parts = kv.Value.OrderBy(p => p.Path).ToList();
                return new Export(id, parts, _state.Owners.TryGetValue(kv.Key, out var u) ? u : null);
            }).OrderByDescending(e => e.Id).ToList();
        }
    }

    static bool Opens(string path)
    {
        try
        {
            using var z = ZipFile.OpenRead(path);
            // An archive with no entries is treated as not ready.
            return z.Entries.Count > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// The key is file name plus size, not full path, so a part moved to another watched folder
    /// still counts as imported, while a re-download with a different size does not. Example:
    /// "takeout-20240101T120000Z-001.zip|2147483648".
    /// </summary>
    static string Key(string path, long size) => $"{Path.GetFileName(path)}|{size}";

    void AutoImport()
    {
        lock (_lock)
        {
            // _running is set only for an import this watcher started; IsBusy turning false means
            // that run has ended.
            if (!import.IsBusy && _running != null)
            {
                // Record only once the run actually ended, and only if it
                // completed, so a failed run is retried.
                if (import.LastCompleted)
                    foreach (var p in _running)
                        if (File.Exists(p)) _state.Imported.Add(Key(p, new FileInfo(p).Length));
                _running = null;
                Save();
            }
        }
        // Refresh the list before picking the next export.
        if (_running == null) Scan();
        if (import.IsBusy) return;

        foreach (var e in Exports)
        {
            if (e.UserId is not { } user) continue;
            var pending = e.Parts.Where(p => p.Ready && !p.Imported).Select(p => p.Path).ToList();
            if (pending.Count == 0) continue;

            // Parts already imported are passed along with the ready ones; pending names only the
            // parts not yet recorded.
            var all = e.Parts.Where(p => p.Ready || p.Imported).Select(p => p.Path).ToList();
            // On a non-null result _running stays unset, so the next pass offers the same export
            // again.
            if (import.StartImportArchives(user, all, pending) != null) return;
            lock (_lock) _running = pending;
            log.LogInformation("Importing Google archive {Id}: {Count} parts", e.Id, pending.Count);
            return;   // one at a time; the next goes when this one is done
        }
    }

    /// <summary>Hand an export to a user. Fails if another user already owns it.</summary>
    public string? Claim(string exportId, int userId)
    {
        lock (_lock)
        {
            // Claiming again by the same owner just rewrites the entry and succeeds.
            if (_state.Owners.TryGetValue(exportId, out var o) && o != userId)
                return L.T("srv.takeoutOtherOwner");
            _state.Owners[exportId] = userId;
            Save();
        }
        Scan();
        AutoImport();
        return null;
    }

    public void Unclaim(int userId)
    {
        lock (_lock)
        {
            // The keys are copied out first because the dictionary cannot change while it is being
            // enumerated.
            foreach (var k in _state.Owners.Where(kv => kv.Value == userId).Select(kv => kv.Key).ToList())
                _state.Owners.Remove(k);
            Save();
        }
        Scan();
    }

    /// <summary>Delete an export's already-imported parts. Unimported parts are
    /// never touched.</summary>
    public (int Deleted, long Bytes) Cleanup(string exportId, int userId)
    {
        var e = Exports.FirstOrDefault(x => x.Id == exportId);
        // Only the owning account can delete parts.
        if (e == null || e.UserId != userId) return (0, 0);
        int deleted = 0; long bytes = 0;
        foreach (var p in e.Parts.Where(p => p.Imported))
            try
            {
                File.Delete(p.Path);
                deleted++;
                bytes += p.Size;
            }
            catch (Exception ex) { log.LogWarning("Could not delete {Path}: {Message}", p.Path, ex.Message); }
        // The rescan drops deleted parts from Exports. Their keys stay in Imported.
        Scan();
        return (deleted, bytes);
    }

    void Load()
    {
        try
        {
            if (File.Exists(StateFile))
                _state = System.Text.Json.JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile)) ?? new();
            // A deserialized set loses its comparer, so it is rebuilt to keep lookups
            // case-insensitive like the file names.
            _state.Imported = new(_state.Imported, StringComparer.OrdinalIgnoreCase);
        }
        catch { _state = new(); }
    }

    void Save()
    {
        // A failed write is ignored; the in-memory state still holds until the service restarts.
        try { File.WriteAllText(StateFile, System.Text.Json.JsonSerializer.Serialize(_state)); }
        catch { }
    }

    public sealed record Part(string Path, long Size, bool Ready, bool Imported);
    public sealed record Export(string Id, List<Part> Parts, int? UserId)
    {
        public long Size => Parts.Sum(p => p.Size);
    }
    sealed class State
    {
        public Dictionary<string, int> Owners { get; set; } = new();
        public HashSet<string> Imported { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
