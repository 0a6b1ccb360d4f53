using SolroTix.Server.Infrastructure;

namespace SolroTix.Server.Services;

/// <summary>
/// The one place that knows where storage is and what a file path may be.
///
/// A file path is always relative to the storage root, because the root can
/// change and the rows in the database must not depend on it.
/// </summary>
public sealed class StorageService
{
    // Deleted files live inside the same drive as the rest on purpose:
    // moving a file is then a rename and not a copy, and a "delete" that
    // returns immediately is what people expect of the button.
    public const string TrashDir = ".trash";
    private readonly SettingsStore _settings;

    public StorageService(SettingsStore settings)
    {
        _settings = settings;
    }

    public string Root => _settings.Current.StoragePath;

    public string Absolute(string relativePath)
    {
        // GetFullPath resolves "." and ".." parts, and Root is read on every call, so a changed
        // storage path applies to the next call.
        return Path.GetFullPath(Path.Combine(Root, relativePath));
    }

    // Invalid file characters and Windows name habits (leading or
    // trailing dots and spaces): the rest of the path is already built
    // from parts this server chose, only the name the user typed is free.
    public static string SafeFileName(string? name)
    {
        // Backslashes become slashes first, so that GetFileName drops a Windows-style folder part
        // on every OS: "C:\pics\a.jpg" gives "a.jpg".
        string s = Path.GetFileName((name ?? "").Replace('\\', '/')).Trim();
        foreach (char c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        s = s.Trim(' ', '.');
        // A name that cleans down to nothing, such as "...", still needs a file name.
        if (s.Length == 0) s = "file";
        // Capped at 150 characters with the extension kept. A 200-character name ending ".jpeg"
        // becomes 145 characters plus ".jpeg". An extension over 20 characters is cut along with
        // the rest.
        if (s.Length > 150)
        {
            string ext = Path.GetExtension(s);
            if (ext.Length > 20) ext = "";
            s = s[..(150 - ext.Length)] + ext;
        }
        return s;
    }

    public string MoveIntoStorage(string tempPath, string userFolder, DateTime takenAtUtc, string fileName)
    {
        // Date folders follow the local time the photo was taken at, which
        // is the day people mean when they say when a photo is.
        DateTime day = takenAtUtc.ToLocalTime();
        string folder = Path.Combine(userFolder, day.ToString("yyyy"), day.ToString("MM"));
        return MoveUnique(tempPath, folder, fileName);
    }

    public string RestoreFromTrash(string trashRelativePath)
    {
        // Put back where it was, which the deleted row still knows. If a
        // file has taken that name since, this one gets a numbered name:
        // what matters is that the file comes back.
        string dest = trashRelativePath.StartsWith(TrashDir + "/")
            ? trashRelativePath[(TrashDir.Length + 1)..]
            : trashRelativePath;
        return MoveUnique(Absolute(trashRelativePath), Path.GetDirectoryName(dest) ?? "",
            Path.GetFileName(dest));
    }

    public string MoveToTrash(string relativePath)
    {
        string rel = Path.Combine(TrashDir, relativePath);
        // The trash mirrors the original folders: "photos/a.jpg" goes to ".trash/photos/a.jpg".
        return MoveUnique(Absolute(relativePath), Path.GetDirectoryName(rel)!, Path.GetFileName(relativePath));
    }

    // The destination folder is made now rather than trusted to exist,
    // because in the trash, or for a new month, it may not exist yet.
    private string MoveUnique(string sourceAbs, string relDir, string fileName)
    {
        Directory.CreateDirectory(Path.Combine(Root, relDir));

        string baseName = Path.GetFileNameWithoutExtension(fileName);
        string ext = Path.GetExtension(fileName);

        // Tries "a.jpg", then "a (1).jpg" up to "a (9999).jpg", and throws after that.
        for (int i = 0; i < 10000; i++)
        {
            string candidate = i == 0 ? fileName : $"{baseName} ({i}){ext}";
            string rel = Path.Combine(relDir, candidate);
            string abs = Absolute(rel);
            // File.Move without overwrite throws on an existing target, so taken names are skipped
            // here first.
            if (File.Exists(abs)) continue;
            try
            {
                File.Move(sourceAbs, abs);
                // Stored paths use '/' on every OS, which the ".trash/" prefix test in
                // RestoreFromTrash relies on.
                return rel.Replace('\\', '/');
            }
            catch (IOException) when (File.Exists(abs))
            {
                // Lost a race for this name: two uploads with the same
                // name at the same moment. The next name is no worry.
            }
        }
        throw new IOException("Could not find a free name for " + fileName);
    }

    // Write and delete a test file: the only reliable answer on a
    // mount, where permissions and "read-only" are not what the OS says
    // they are.
    public static string? CheckWritable(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            // A random name never meets an existing file or a check running at the same time.
            string probe = Path.Combine(path, ".hf-write-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return null;
        }
        catch (Exception ex)
        {
            // null means writable; otherwise the OS message is returned for display.
            return ex.Message;
        }
    }

    public (long? free, long? total) DiskSpace()
    {
        return (HostInfo.FreeSpace(Root), HostInfo.TotalSpace(Root));
    }
}
