using System.Text.Json;

namespace SolroTix.Server.Infrastructure;

public sealed class SettingsStore
{
    private readonly AppPaths _paths;
    private ServerSettings _current;
    private readonly object _lock = new();
    private CancellationTokenSource _changed = new();

    public SettingsStore(AppPaths paths)
    {
        _paths = paths;
        _current = Load();
    }

    /// <summary>
    /// Callers get a copy; mutating it never changes stored settings.
    /// </summary>
    public ServerSettings Current { get { lock (_lock) return _current.Clone(); } }

    public CancellationToken ChangeToken { get { lock (_lock) return _changed.Token; } }

    public ServerSettings Update(Action<ServerSettings> change)
    {
        CancellationTokenSource old;
        ServerSettings snapshot;
        lock (_lock)
        {
            var next = _current.Clone();
            change(next);
            // Saving before swapping _current leaves the in-memory settings untouched if the write
            // or the change throws.
            Save(next);
            _current = next;
            old = _changed;
            _changed = new CancellationTokenSource();
            snapshot = next.Clone();
        }
        // Cancel runs callbacks synchronously, so it runs outside the lock; a callback reading
        // ChangeToken already gets the new token.
        old.Cancel();
        old.Dispose();
        return snapshot;
    }

    private ServerSettings Load()
    {
        var s = File.Exists(_paths.SettingsFile)
            ? JsonSerializer.Deserialize<ServerSettings>(File.ReadAllText(_paths.SettingsFile)) ?? new()
            : new ServerSettings();
        // A missing file counts as migrated, so first-run defaults get written out.
        var migrated = !File.Exists(_paths.SettingsFile);
        if (string.IsNullOrWhiteSpace(s.ServerId))
        {
            s.ServerId = Guid.NewGuid().ToString("N");
            migrated = true;
        }
        // The container must default to its mounted drive, else first run indexes the baked-in test photos.
        if (string.IsNullOrWhiteSpace(s.StoragePath))
        {
            s.StoragePath = HostInfo.IsContainer && Directory.Exists("/photos") ? "/photos" : Path.Combine(_paths.DataDir, "storage");
            migrated = true;
        }
        s.ExternalUrls ??= [];
        s.Tunnel ??= new TunnelSettings();

        // Trimming trailing slashes lets "/"-suffixed old server URLs match too.
        var server = (s.LicenseServer ?? "").TrimEnd('/');
        if (string.IsNullOrWhiteSpace(server) || server is "https://old-license.example" or "https://legacy-license.example")
        {
            s.LicenseServer = "https://license.example";
            migrated = true;
        }
        if (s.HttpsPort == 0) { s.HttpsPort = 8443; migrated = true; }
        // Only the exact old default name is swapped, so a name the user chose survives.
        if (s.ServerName == "SolroTix") { s.ServerName = "HomePhoto"; migrated = true; }
        if (migrated) Save(s);
        return s;
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private void Save(ServerSettings s)
    {
        // Writing a temp file, then moving it over, means a crash mid-write never leaves a
        // truncated settings file.
        var tmp = _paths.SettingsFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(s, Json));
        File.Move(tmp, _paths.SettingsFile, overwrite: true);
    }
}
