using System.Diagnostics;
using System.Runtime.Versioning;

namespace SolroTix.Server.Infrastructure;

// Bring the registrations an existing install made under its old names up to date: the Windows
// service keeps the name "SolroTix" but is shown as "HomePhoto Server"; the shortcuts and the
// Apps list entry get the new name. Each step does nothing once the names match.
public static class BrandMigration
{
    const string Service = "SolroTix", DisplayName = "HomePhoto Server";
    const string Description = "HomePhoto: keeps photos and videos from family phones on your own server.";

    // Windows: the service and anything the installer didn't get to. Never throws.
    public static void Run(ILogger log)
    {
        if (!OperatingSystem.IsWindows()) return;
        try { RunWindows(log); }
        catch (Exception ex) { log.LogInformation("Rename to HomePhoto skipped: {Message}", ex.Message); }
    }

    [SupportedOSPlatform("windows")]
    static void RunWindows(ILogger log)
    {
        // No service key means the server isn't installed as a service, so there is nothing to
        // rename.
        using (var svc = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SolroTix"))
            if (svc != null && svc.GetValue("DisplayName") as string != DisplayName)
                if (Sc("config", Service, "DisplayName=", DisplayName) && Sc("description", Service, Description))
                    log.LogInformation("Service display name changed to {Name}", DisplayName);

        // Start menu programs and the public desktop.
        foreach (var dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) })
        {
            // GetFolderPath gives an empty string for a folder that doesn't exist on this machine.
            if (string.IsNullOrEmpty(dir)) continue;
            var oldLnk = Path.Combine(dir, "SolroTix.lnk");
            var newLnk = Path.Combine(dir, "HomePhoto.lnk");
            if (!File.Exists(oldLnk)) continue;
            if (File.Exists(newLnk)) File.Delete(oldLnk);   // the installer made the new name already
            else File.Move(oldLnk, newLnk);
            log.LogInformation("Shortcut renamed: {Path}", newLnk);
        }

        const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{3F6A2C91-8B4D-4E7A-A1C5-2D9E7B6F0A84}_is1";
        // The uninstall entry may sit under either registry view, so both are opened for writing.
        // A view without the key is skipped, and so is one whose name is already current.
        foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
            using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view))
            using (var key = root.OpenSubKey(uninstall, true))
            {
                if (key == null || key.GetValue("DisplayName") as string == DisplayName) continue;
                key.SetValue("DisplayName", DisplayName);
                key.SetValue("Publisher", "HomePhoto");
                log.LogInformation("Uninstall entry renamed to {Name}", DisplayName);
            }
    }

    static bool Sc(params string[] args)
    {
        var psi = new ProcessStartInfo("sc.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Waits at most 10 s. A sc.exe still running after that counts as failure, and HasExited
        // is checked first because ExitCode throws on a live process.
        p.WaitForExit(10000);
        return p.HasExited && p.ExitCode == 0;
    }
}
