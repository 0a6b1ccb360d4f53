using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Win32;

namespace SolroTix.Server.Infrastructure;

// Network and display vocabulary shared by the server,
// so we do not repeat the same detection or formatting logic everywhere.

public static class LocalNetwork
{
    // Private-network IPv4 addresses to advertise.
    // VPN/container interfaces report Up and carry private addresses,
    // but they are not the network a client could reach us on.
    private static readonly string[] VirtualMarks =
    [
        "mullvad", "wireguard", "wintun", "tap-", "tun", "vpn", "vethernet",
        "hyper-v", "virtualbox", "vmware", "loopback", "docker", "wsl",
        "zerotier", "tailscale",
    ];

    /// <summary>
    /// Only interfaces that are Up, not tunnels and not virtual, and only their private IPv4
    /// addresses. Distinct drops an address reported by more than one interface. The list is empty
    /// when nothing qualifies.
    /// </summary>
    public static List<IPAddress> Addresses() => [.. NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up)
        .Where(n => n.NetworkInterfaceType is not (NetworkInterfaceType.Ppp
            or NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
        .Where(n => !IsVirtual(n))
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Select(a => a.Address)
        .Where(a => a.AddressFamily == AddressFamily.InterNetwork && IsPrivate(a))
        .Distinct()];

    public static List<string> HttpsUrls(int httpsPort) =>
        [.. Addresses().Select(a => $"https://{a}:{httpsPort}")];

    private static bool IsVirtual(NetworkInterface n)
    {
        var text = $"{n.Name} {n.Description}".ToLowerInvariant();
        // Substring match, so a short mark like "tun" hits any name or description containing
        // those letters.
        return VirtualMarks.Any(text.Contains);
    }

    public static bool IsPrivate(IPAddress a)
    {
        var b = a.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168);
    }
}

// Where we are running and what that implies for folders, mounts and access.
public static class HostInfo
{
    // Mount points that are part of the operating system, never folders to
    // store pictures in.
    private static readonly string[] SystemMounts =
    [
        "/boot", "/dev", "/proc", "/sys", "/run", "/snap", "/var/lib/docker",
        "/var/lib/containers", "/var/snap", "/tmp", "/etc",
    ];

    // Set by the container image, or detected from /.dockerenv on Linux.
    public static bool IsContainer { get; } =
        Environment.GetEnvironmentVariable("SOLROTIX_CONTAINER") == "1"
        || (OperatingSystem.IsLinux() && File.Exists("/.dockerenv"));

    /// <summary>
    /// "/" is never a system mount. Anything under /run/media counts as user storage even though
    /// /run is listed.
    /// </summary>
    private static bool IsSystemMount(string path) => path != "/"
        && !path.StartsWith("/run/media/", StringComparison.Ordinal)
        && SystemMounts.Any(m => path == m || path.StartsWith(m + "/", StringComparison.Ordinal));

    public static DriveInfo? MountFor(string path)
    {
        try
        {
            var p = Path.GetFullPath(path).TrimEnd('/');
            DriveInfo? best = null;
            foreach (var d in DriveInfo.GetDrives())
            {
                var root = d.RootDirectory.FullName.TrimEnd('/');
                // "/" trims to an empty root, which matches every path, and the longest matching
                // root wins. Example: for /mnt/data/pics with mounts "/" and "/mnt/data",
                // "/mnt/data" is returned.
                if (p != root && !p.StartsWith(root + "/", StringComparison.Ordinal) && root.Length != 0)
                    continue;
                if (best is null || root.Length > best.RootDirectory.FullName.TrimEnd('/').Length)
                    best = d;
            }
            return best;
        }
        catch { return null; }
    }

    /// <summary>
    /// Null on any failure, as with TotalSpace.
    /// </summary>
    public static long? FreeSpace(string path)
    {
        try
        {
            // DriveInfo on a file or folder throws on Windows; resolve to the drive first.
            if (OperatingSystem.IsWindows())
                return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
            return MountFor(path)?.AvailableFreeSpace;
        }
        catch { return null; }
    }

    public static long? TotalSpace(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).TotalSize;
            return MountFor(path)?.TotalSize;
        }
        catch { return null; }
    }

    // Folders a user could store pictures in, for the management folder picker:
    // the default storage, every home folder, every removable/network/fixed mount.
    // Each entry is (path, label, free bytes, hint).
    public static List<(string Path, string Label, long? FreeBytes, string Hint)> LinuxRoots(string defaultStorage)
    {
        var result = new List<(string, string, long?, string)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void Add(string path, string label)
        {
            try
            {
                // The first Add of a path wins, and later duplicates are dropped. The label
                // argument fills the Hint slot, and the path doubles as Label.
                if (!Directory.Exists(path) || !seen.Add(path)) return;
                result.Add((path, path, FreeSpace(path), label));
            }
            catch { }
        }

        // This order is the picker order: container /photos, default storage, home folders,
        // mounts, then "/".
        if (IsContainer && Directory.Exists("/photos"))
            Add("/photos", "");
        Add(defaultStorage, "HomePhoto");
        try
        {
            // Hidden home folders are skipped. A failure here only loses the home entries.
            if (Directory.Exists("/home"))
                foreach (var d in new DirectoryInfo("/home").EnumerateDirectories().OrderBy(d => d.Name, StringComparer.Ordinal))
                    if (!d.Name.StartsWith('.')) Add(d.FullName, "");
        }
        catch { }
        try
        {
            foreach (var d in DriveInfo.GetDrives().Where(d => d.DriveType is DriveType.Removable
                or DriveType.Network or DriveType.Fixed).OrderBy(d => d.RootDirectory.FullName, StringComparer.Ordinal))
            {
                var root = d.RootDirectory.FullName.TrimEnd('/');
                // "/" trims to empty and is skipped here, so it is added once, last.
                if (root.Length == 0 || IsSystemMount(root)) continue;
                Add(root, "");
            }
        }
        catch { }
        Add("/", "");

        return result;
    }

    // The commands that let the (non-root) Linux service account work in a
    // directory. Null when it is not needed or possible to offer: on a
    // container image, on other systems, or when the path is unusable.
    public static string? LinuxAccessCommand(string path)
    {
        // Single-quotes a path for the shell, turning an embedded quote into '\''. Example: it's
        // becomes 'it'\''s'.
        string Q(string p) => "'" + p.Replace("'", "'\\''") + "'";
        if (!OperatingSystem.IsLinux() || IsContainer) return null;
        string p;
        try { p = Path.GetFullPath(path).TrimEnd('/'); }
        catch { return null; }
        if (p.Length == 0) return null;
        var user = Environment.UserName;
        // Root needs no ACL entry, and an unknown user cannot be named in one.
        if (string.IsNullOrEmpty(user) || user == "root") return null;

        var cmds = new List<string>();
        // traverse permission (x) on the parents, without reading them:
        // under /home and the media mounts only
        var parents = new List<string>();
        // Example: /home/u/a/b gives parents /home, /home/u and /home/u/a. The filter below keeps
        // /home/u and /home/u/a, because single-segment parents like /home are skipped.
        for (var d = Path.GetDirectoryName(p); !string.IsNullOrEmpty(d) && d != "/";
            d = Path.GetDirectoryName(d))
            parents.Add(d);
        parents.Reverse();
        var trav = parents.Where(root => root.Split('/', StringSplitOptions.RemoveEmptyEntries) is { Length: >= 2 } parts
            && (parts[0] is "home" or "media" || (parts[0] == "run" && parts.Length >= 3 && parts[1] == "media"))).ToList();
        if (trav.Count > 0)
            cmds.Add($"sudo setfacl -m u:{user}:x " + string.Join(' ', trav.Select(Q)));
        cmds.Add($"sudo mkdir -p {Q(p)}");
        // rwX grants execute only on directories and already-executable files. The d: entry makes
        // new files and folders inherit the same access.
        cmds.Add($"sudo setfacl -R -m u:{user}:rwX,d:u:{user}:rwX {Q(p)}");
        // Joined with && so a failing step stops the rest.
        return string.Join(" && ", cmds);
    }

    // Offers the exact command when it can be done; otherwise the plain key
    // text.
    public static string NoAccess(string key, string path, string error)
    {
        var cmd = LinuxAccessCommand(path);
        return cmd is null
            ? L.T(key, error)
            : L.T("srv.folderNoAccessLinux", Environment.UserName, cmd);
    }
}

// Server strings, looked up from the shipped
// i18n/srv.<lang>.json files (English fallback).
public static class L
{
    public static readonly string[] Supported = ["en", "uk", "ru", "pl", "de"];

    public static string ServerLang { get; set; } = DefaultLang();

    // Language of the current request
    private static readonly AsyncLocal<string?> RequestLang = new();
    /// <summary>
    /// AsyncLocal keeps each request's language in its own async flow. Outside a request the server
    /// language applies.
    /// </summary>
    public static string Lang => RequestLang.Value ?? ServerLang;

    private static Dictionary<string, Dictionary<string, string>> _dicts = [];

    public static void Load(string webRoot)
    {
        var result = new Dictionary<string, Dictionary<string, string>>();
        foreach (var code in Supported)
        {
            var file = Path.Combine(webRoot, "i18n", $"srv.{code}.json");
            result[code] = File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? []
                : [];
        }
        // The whole table is swapped in one assignment, so readers see either the old set or the
        // new one. A missing file gives an empty set, and its lookups fall back.
        _dicts = result;
    }

    public static string DefaultLang()
    {
        var sys = System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
        return Supported.Contains(sys) ? sys : "en";
    }

    public static string? Normalize(string? lang)
    {
        var l = (lang ?? "").Trim().ToLowerInvariant();
        if (l.Length > 2) l = l[..2];   // "uk-UA" -> "uk"
        return Supported.Contains(l) ? l : null;
    }

    public static string? FromAcceptLanguage(string? header)
    {
        if (string.IsNullOrWhiteSpace(header)) return null;
        foreach (var part in header.Split(','))
        {
            // Takes the first supported entry in header order and ignores q weights. Example:
            // "fr-FR,de;q=0.8" gives "de".
            var l = Normalize(part.Split(';')[0]);
            if (l is not null) return l;
        }
        return null;
    }

    public static void SetRequestLanguage(string? lang) => RequestLang.Value = Normalize(lang);

    public static string T(string key, params object[] args)
    {
        // Tries the current language, then English, then the key itself. Without args the text is
        // returned unformatted, so literal braces only survive in that case.
        var s = Lookup(Lang, key) ?? Lookup("en", key) ?? key;
        return args.Length == 0 ? s : string.Format(System.Globalization.CultureInfo.InvariantCulture, s, args);
    }

    /// <summary>Plural-aware lookup: <c>P("x", 1)</c> uses <c>x.one</c>, <c>P("x", 5)</c> uses <c>x.few</c>/<c>x.other</c>.</summary>
    public static string P(string key, long n, params object[] args)
    {
        var form = PluralForm(Lang, n);
        var template = Lookup(Lang, $"{key}.{form}")
            ?? Lookup(Lang, $"{key}.other")
            ?? Lookup("en", $"{key}.{(n == 1 ? "one" : "other")}")
            ?? key;
        // n is always {0}, and extra args start at {1}. The English fallback only uses one/other.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, template,
            new object[] { n }.Concat(args).ToArray());
    }

    private static string? Lookup(string lang, string key)
        => _dicts.TryGetValue(lang, out var d) && d.TryGetValue(key, out var v) ? v : null;

    // CLDR plural rules for the supported languages.
    private static string PluralForm(string lang, long n)
    {
        if (lang == "pl")
        {
            if (n == 1) return "one";
            var mod10 = n % 10;
            var mod100 = n % 100;
            // Polish: 1 is one, 3 and 22 are few, and 0, 5, 12 and 25 are many.
            return mod10 is >= 2 and <= 4 && mod100 is < 12 or > 14 ? "few" : "many";
        }
        if (lang is "ru" or "uk")
        {
            // Russian/Ukrainian: 1 and 21 are one, 3 and 24 are few, and 11, 12 and 25 are many.
            if (n % 10 == 1 && n % 100 != 11) return "one";
            var mod10 = n % 10;
            var mod100 = n % 100;
            return mod10 is >= 2 and <= 4 && mod100 is < 12 or > 14 ? "few" : "many";
        }
        return n == 1 ? "one" : "other";
    }
}
