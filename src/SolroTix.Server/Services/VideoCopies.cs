using System.Diagnostics;
using SolroTix.Server.Data;
using SolroTix.Server.Infrastructure;

namespace SolroTix.Server.Services;

/// <summary>
/// Ready-to-download copies of videos: an H.264/AAC MP4 per video, made by ffmpeg,
/// one at a time (the worker decides when).
/// </summary>
public sealed class VideoCopies(SettingsStore settings, IServiceScopeFactory scopes, ILogger<VideoCopies> log)
{
    private const string FolderName = ".videos";

    /// <summary>
    /// In the storage itself, as the thumbnails are: the copies are bound to the videos in it.
    /// </summary>
    private string Root => Path.Combine(settings.Current.StoragePath, FolderName);

    /// <summary>
    /// 1000 videos per folder: id 12345 goes to ".videos/12/12345.mp4".
    /// </summary>
    private string PathFor(long id) => Path.Combine(Root, (id / 1000).ToString(), $"{id}.mp4");

    // A marker file beside the copy: the failure is remembered across restarts.
    private string FailedMark(long id) => PathFor(id) + ".failed";

    private static string ToolBesideProgram =>
        Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg");

    /// <summary>Drops the copies and failure marks of videos that are gone.</summary>
    public void Prune(HashSet<long> alive)
    {
        if (!Directory.Exists(Root)) return;
        // The id is the name before the first dot, so "12345.mp4", "12345.mp4.failed" and
        // "12345.mp4.tmp" all belong to video 12345. Names that do not parse are left alone.
        foreach (var file in Directory.GetFiles(Root, "*", SearchOption.AllDirectories))
            if (long.TryParse(Path.GetFileName(file).Split('.')[0], out var id) && !alive.Contains(id))
                File.Delete(file);
    }

    // The videos as they are now, so that one added since the last prune gets its copy at the next pass.
    public List<long> WantedIds()
    {
        using var scope = scopes.CreateScope();
        return [.. scope.ServiceProvider.GetRequiredService<AppDb>().Assets
            .Where(a => a.DeletedAt == null && a.MimeType.StartsWith("video/")).Select(a => a.Id)];
    }

    public bool Exists(long id) => File.Exists(PathFor(id));

    public bool Failed(long id) => File.Exists(FailedMark(id));

    /// <summary>The ffmpeg beside the program (where EnsureTool puts it), else the one on the PATH.</summary>
    public string? Ffmpeg()
    {
        // The copy beside the program wins over one on the PATH.
        if (File.Exists(ToolBesideProgram)) return ToolBesideProgram;
        var name = Path.GetFileName(ToolBesideProgram);
        return (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, name))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Windows: fetches ffmpeg from the update server beside the program, and with updateCheck
    /// replaces it when the server offers another version. The update server is expected to serve
    /// "tools/ffmpeg.version" (the offered version, one line of text) and "tools/ffmpeg.exe".
    /// Elsewhere ffmpeg comes from the system's package: this only says whether there is one.
    /// </summary>
    public async Task<bool> EnsureTool(HttpClient client, CancellationToken ct, bool updateCheck = false)
    {
        if (!OperatingSystem.IsWindows()) return Ffmpeg() != null;

        var exe = ToolBesideProgram;
        var versionFile = exe + ".version";
        // Without updateCheck, an existing exe is enough and no request is made.
        if (File.Exists(exe) && !updateCheck) return true;
        var offered = (await client.GetStringAsync("tools/ffmpeg.version", ct)).Trim();
        if (File.Exists(exe) && File.Exists(versionFile) && File.ReadAllText(versionFile).Trim() == offered) return true;

        // Downloaded to ".tmp" first, so a broken download never replaces a working exe.
        var tmp = exe + ".tmp";
        using (var res = await client.GetAsync("tools/ffmpeg.exe", HttpCompletionOption.ResponseHeadersRead, ct))
        {
            res.EnsureSuccessStatusCode();
            await using var file = File.Create(tmp);
            await res.Content.CopyToAsync(file, ct);
        }
        File.Move(tmp, exe, overwrite: true);
        // The version is written only once the new exe is in place.
        File.WriteAllText(versionFile, offered);
        log.LogInformation("Video tool {Version} downloaded", offered);
        return true;
    }

    /// <summary>
    /// Makes the copy into a temporary file and moves it into place when ffmpeg is done.
    /// A video ffmpeg cannot turn into a copy is marked failed, so it is not tried again.
    /// </summary>
    public async Task<bool> Make(long id, string sourcePath, CancellationToken ct)
    {
        var ffmpeg = Ffmpeg();
        if (ffmpeg == null) return false;

        var dest = PathFor(id);
        EnsureRoot();
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        var tmp = dest + ".tmp";

        // The first video and audio stream; yuv420p and faststart so that every player can play it at once.
        var psi = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        // "0:a:0?" makes audio optional, so silent videos still convert. ArgumentList passes each
        // item as one argument, so paths with spaces stay intact.
        foreach (var arg in new[]
                 {
                     "-nostdin", "-y", "-v", "error", "-i", sourcePath, "-map", "0:v:0", "-map", "0:a:0?",
                     "-c:v", "libx264", "-preset", "veryfast", "-crf", "23", "-pix_fmt", "yuv420p",
                     "-c:a", "aac", "-b:a", "160k", "-movflags", "+faststart", "-f", "mp4", tmp,
                 })
            psi.ArgumentList.Add(arg);

        using var p = Process.Start(psi)!;
        // stderr is drained while ffmpeg runs, so a full pipe cannot stall it.
        var errors = p.StandardError.ReadToEndAsync(CancellationToken.None);
        try { await p.WaitForExitAsync(ct); }
        catch (OperationCanceledException)
        {
            p.Kill(entireProcessTree: true);
            // Windows keeps the file open until ffmpeg has really gone.
            p.WaitForExit();
            File.Delete(tmp);
            // A cancel leaves no failure mark, so the video is tried again next time.
            throw;
        }

        if (p.ExitCode != 0)
        {
            File.Delete(tmp);
            var why = (await errors).Trim();
            // The mark holds ffmpeg's error text.
            File.WriteAllText(FailedMark(id), why);
            log.LogWarning("Could not make a video copy of {Path}: {Message}", sourcePath, why);
            return false;
        }
        // Only a finished copy reaches the final name, so Exists means complete.
        File.Move(tmp, dest, overwrite: true);
        return true;
    }

    /// <summary>Creates the folder and hides it in Explorer, as the thumbnails' folder is.</summary>
    private void EnsureRoot()
    {
        var dir = Directory.CreateDirectory(Root);
        if (OperatingSystem.IsWindows() && !dir.Attributes.HasFlag(FileAttributes.Hidden))
            dir.Attributes |= FileAttributes.Hidden;
    }
}
