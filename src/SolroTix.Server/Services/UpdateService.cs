using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using SolroTix.Server.Infrastructure;

namespace SolroTix.Server.Services;

/// <summary>
/// Update packages: a .zip whose root holds <c>version.txt</c>, the installer (an .exe) and maybe
/// <c>notes.txt</c>. Packages are kept in the updates folder of the data folder; an administrator may
/// also name a folder of their own. Only the Windows service applies one, by running its installer,
/// which stops the service, replaces the program and starts it again.
/// </summary>
public sealed class UpdateService
{
    public sealed record Package(string Version, string Path);

    // The update server's answer to GET latest.json.
    private sealed record Latest(string Version, string Url, string Sig);

    private readonly SettingsStore settings;
    private readonly AppPaths paths;
    private readonly ILogger<UpdateService> log;

    public UpdateService(SettingsStore settings, AppPaths paths, ILogger<UpdateService> log)
    {
        this.settings = settings;
        this.paths = paths;
        this.log = log;

        // An installer that worked starts the new version; starting on the old one means it failed.
        if (File.Exists(ApplyingFile))
        {
            var version = File.ReadAllText(ApplyingFile).Trim();
            if (version != "0.18.3") RememberFailed(version);
            File.Delete(ApplyingFile);
        }
    }

    public static string Platform =>
        HostInfo.IsContainer ? "docker" : OperatingSystem.IsWindows() ? "windows" : "linux";

    // A container is updated by pulling its image, Linux by its package manager.
    public static bool CanSelfUpdate => OperatingSystem.IsWindows() && !HostInfo.IsContainer;

    // The installer puts the notes of the package it came in beside the program.
    public static string? Notes()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "notes.txt");
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    public Package? Pending { get; private set; }

    private string Folder => Path.Combine(paths.DataDir, "updates");
    private string ApplyingFile => Path.Combine(Folder, "applying.txt");
    private string FailedFile => Path.Combine(Folder, "failed.txt");

    public object Status() => new
    {
        version = "0.18.3",
        platform = Platform,
        canSelfUpdate = CanSelfUpdate,
        folder = settings.Current.UpdateFolder,
        available = FindAvailable(),
        pending = Pending,
    };

    public async Task<(Package? Package, string? Problem)> SaveUpload(Stream body, CancellationToken ct)
    {
        Directory.CreateDirectory(Folder);
        var tmp = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await using (var file = File.Create(tmp))
                await body.CopyToAsync(file, ct);
        }
        catch
        {
            File.Delete(tmp);
            throw;
        }

        var (package, problem) = Read(tmp);
        if (package is null)
        {
            File.Delete(tmp);
            return (null, problem);
        }
        var path = Path.Combine(Folder, $"SolroTix-{package.Version}.zip");
        File.Move(tmp, path, overwrite: true);
        return (package with { Path = path }, null);
    }

    public static bool IsNewer(string version) =>
        Version.TryParse(version, out var v) && v > new Version("0.18.3");

    public Package? FindAvailable() =>
        new[] { settings.Current.UpdateFolder, Folder }
            .Where(Directory.Exists)
            .SelectMany(folder => Directory.EnumerateFiles(folder, "*.zip"))
            .Select(path => Read(path).Package)
            .Where(package => package is not null && IsNewer(package.Version))
            .MaxBy(package => Version.Parse(package!.Version));

    // The signature is ECDSA P-256 over the package's bytes with SHA-256, in base64, made with the
    // private half of the key that signs licences.
    public static bool SignatureOk(string path, string signature)
    {
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(LicenseService.PublicKey), out _);
            using var file = File.OpenRead(path);
            return ec.VerifyData(file, Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
        }
        catch
        {
            return false;
        }
    }

    public static void SaveSignature(Package package, string signature) =>
        File.WriteAllText(package.Path + ".sig", signature);

    public void Schedule(Package package, string reason)
    {
        Pending = package;
        log.LogInformation("Update {Version} scheduled: {Reason}", package.Version, reason);
    }

    public void ApplyPending()
    {
        var package = Pending;
        if (package is null) return;
        Pending = null;
        var error = Apply(package.Path);
        if (error is not null) log.LogWarning("Update {Version} not applied: {Error}", package.Version, error);
    }

    public string? Apply(string path)
    {
        if (!CanSelfUpdate) return L.T("srv.updateWindowsOnly");
        var (package, problem) = Read(path);
        if (package is null) return problem;
        try
        {
            var installer = Path.Combine(Folder, package.Version + ".exe");
            using (var zip = ZipFile.OpenRead(path))
                Installer(zip)!.ExtractToFile(installer, overwrite: true);
            File.WriteAllText(ApplyingFile, package.Version);
            // The installer stops this service, so it must not wait for it.
            Process.Start(new ProcessStartInfo(installer, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART")
                { UseShellExecute = false, WorkingDirectory = Folder });
            log.LogInformation("Update {Version} installer started", package.Version);
            return null;
        }
        catch (Exception ex)
        {
            File.Delete(ApplyingFile);
            RememberFailed(package.Version);
            return L.T("srv.updateFailed", package.Version, ex.Message);
        }
    }

    public bool FailedBefore(string version) =>
        File.Exists(FailedFile) && File.ReadAllLines(FailedFile).Contains(version);

    private void RememberFailed(string version)
    {
        Directory.CreateDirectory(Folder);
        File.AppendAllLines(FailedFile, [version]);
        log.LogWarning("Update {Version} failed; it will not be tried again", version);
    }

    // The update server answers GET latest.json (relative to its address) with
    // {"version": "0.19.0", "url": "<package, relative or absolute>", "sig": "<SignatureOk's base64>"}.
    public async Task<string?> DownloadLatest(HttpClient client, CancellationToken ct)
    {
        var latest = await client.GetFromJsonAsync<Latest>("latest.json", ct);
        if (latest is null || !IsNewer(latest.Version) || FailedBefore(latest.Version)) return null;

        using var res = await client.GetAsync(latest.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        var (package, problem) = await SaveUpload(await res.Content.ReadAsStreamAsync(ct), ct);
        if (package is null)
        {
            log.LogWarning("Downloaded update {Version} refused: {Problem}", latest.Version, problem);
            return null;
        }
        // A package other than the one announced could be an older, signed one.
        if (package.Version != latest.Version || !SignatureOk(package.Path, latest.Sig))
        {
            File.Delete(package.Path);
            log.LogWarning("Downloaded update {Version} refused: its version or signature does not match", latest.Version);
            return null;
        }
        SaveSignature(package, latest.Sig);
        Schedule(package, "downloaded from the update server");
        return package.Version;
    }

    // The package read from a .zip, or why it is none.
    private static (Package? Package, string? Problem) Read(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var entry = zip.GetEntry("version.txt");
            if (entry is null || Installer(zip) is null) return (null, L.T("srv.updateNotPackage"));
            using var reader = new StreamReader(entry.Open());
            var version = reader.ReadToEnd().Trim();
            return Version.TryParse(version, out _) ? (new Package(version, path), null) : (null, L.T("srv.updateNotPackage"));
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return (null, L.T("srv.updateNotPackage"));
        }
    }

    private static ZipArchiveEntry? Installer(ZipArchive zip) =>
        zip.Entries.FirstOrDefault(e => e.FullName == e.Name && e.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
}
