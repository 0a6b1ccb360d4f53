/*
 * Picks the data directory from a "--data" argument, then the SOLROTIX_DATA variable, then a
 * platform default; the constructor makes it absolute and creates it with its uploads folder, and
 * the other paths derive from it.
 */
namespace SolroTix.Server.Infrastructure;

public sealed class AppPaths
{
    public string DataDir { get; }
    public string SettingsFile => Path.Combine(DataDir, "settings.json");
    public string DbFile => Path.Combine(DataDir, "solrotix.db");
    public string UploadsDir => Path.Combine(DataDir, "uploads");

    public AppPaths(string dataDir)
    {
        DataDir = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(UploadsDir);
    }

    public static string ResolveDataDir(string[] args)
    {
        // The loop stops one short of the end, so a trailing "--data" with no value is ignored.
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i] == "--data") return args[i + 1];
        var env = Environment.GetEnvironmentVariable("SOLROTIX_DATA");
        if (!string.IsNullOrWhiteSpace(env)) return env;
        return OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolroTix")
            : "/var/lib/solrotix";
    }
}

public sealed record RuntimeInfo(int Port, int HttpsPort, DateTime StartedAt);
