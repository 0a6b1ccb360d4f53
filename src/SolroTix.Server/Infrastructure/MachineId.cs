using System.Security.Cryptography;
using System.Text;

namespace SolroTix.Server.Infrastructure;

// Hashed identifier of the machine the server runs on.
public static class MachineId
{
    // OS machine identifier (Windows MachineGuid / Linux /etc/machine-id), else hostname.
    private static readonly Lazy<string> Raw = new(Read);

    /// <summary>
    /// The "solrotix-pc|" prefix keeps this value apart from Hash. Hash also mixes in the server
    /// id, so each id on one machine gets its own value.
    /// </summary>
    public static string PcHash() => Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes("solrotix-pc|" + Raw.Value))).ToLowerInvariant();

    /// <summary>Hash bound to this server instance.</summary>
    public static string Hash(string serverId) => Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes("solrotix|" + Raw.Value + "|" + serverId))).ToLowerInvariant();

    /// <summary>
    /// Runs once per process through Lazy. Any failure or empty value falls back to the machine
    /// name, and the hash then follows that name.
    /// </summary>
    private static string Read()
    {
        try
        {
            if (HostInfo.IsContainer)
                return ContainerId();
            if (OperatingSystem.IsWindows())
            {
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Cryptography");
                if (k?.GetValue("MachineGuid") is string g && g.Length > 0) return g;
            }
            else
            {
                foreach (var f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                    if (File.Exists(f))
                    {
                        var s = File.ReadAllText(f).Trim();
                        if (s.Length > 0) return s;
                    }
            }
        }
        catch { }
        return Environment.MachineName;
    }

    // In a container /etc/machine-id belongs to the image, not the container.
    // Key containers off an id kept in the data folder instead.
    private static string ContainerId()
    {
        var file = Path.Combine(AppPaths.ResolveDataDir(Environment.GetCommandLineArgs()), "machine-id");
        if (File.Exists(file))
        {
            var s = File.ReadAllText(file).Trim();
            // A file holding fewer than 16 characters is replaced with a fresh id.
            if (s.Length >= 16) return s;
        }
        // 16 random bytes give 32 lowercase hex characters. The id lasts as long as the data
        // folder does.
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, id);
        return id;
    }
}
