using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Win32;

namespace SolroTix.Server.Services;

/// <summary>
/// Raises the tray icon. The server itself runs as a service in session 0 and cannot
/// show an icon on the user's desktop — so the service registers the tray in the machine's
/// autostart and also starts it in the active console session with the user's token.
///
/// On Windows only, and only when the server is running as a service.
///
/// A tray already running in that session from a different SolroTix.Tray.exe (compared by
/// the file's size and last-write time) is stopped first, so that an update does not leave
/// the old icon next to the new one.
/// </summary>
public sealed class TrayLauncher(ILogger<TrayLauncher> log) : BackgroundService
{
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string RunName = @"SolroTix Tray";

    public static string Exe => Path.Combine(AppContext.BaseDirectory, "SolroTix.Tray.exe");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Leaving here ends this background service. Nothing is retried later.
        if (!OperatingSystem.IsWindows() || !WindowsServiceHelpers.IsWindowsService() || !File.Exists(Exe))
            return;

        try
        {
            // Register, then give the service a moment before the tray is started.
            Register();
            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
            LaunchForActiveUser();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { log.LogWarning("Tray icon: {Message}", ex.Message); }
    }

    /// <summary>
    /// Machine-wide autostart: one icon for everyone who signs in.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void Register()
    {
        // CreateSubKey also creates the key if it is missing. Writing under LocalMachine needs the
        // service's rights.
        using var key = Registry.LocalMachine.CreateSubKey(RunKey, writable: true)!;
        // Quoted because the install path may contain spaces.
        var value = $"\"{Exe}\"";
        // An unchanged value is not rewritten, so the log line appears only when the entry
        // actually changes.
        if (key.GetValue(RunName) as string == value) return;
        key.SetValue(RunName, value);
        log.LogInformation("Tray icon added to autostart");
    }

    /// <summary>
    /// Removes the tray from the machine's autostart.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static void Unregister()
    {
        // OpenSubKey returns null when the key does not exist, and then there is nothing to
        // remove.
        using var key = Registry.LocalMachine.OpenSubKey(RunKey, writable: true);
        key?.DeleteValue(RunName, throwOnMissingValue: false);
    }

    /// <summary>
    /// Full path of a process's image file, or null when it cannot be queried.
    /// The process name alone is no check — another installation may run a tray of the same name.
    /// </summary>
    private static string? ImagePath(int pid)
    {
        // Limited query access is enough to read the image name and is granted for more processes
        // than full query access.
        var h = OpenProcess(0x1000 /*PROCESS_QUERY_LIMITED_INFORMATION*/, false, pid);
        if (h == nint.Zero) return null;
        try
        {
            // `size` goes in as the buffer length in characters and comes back as the length
            // written. A longer path makes the call fail, and the result is null.
            var sb = new StringBuilder(1024);
            var size = sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
        }
        finally { CloseHandle(h); }
    }

    /// <summary>
    /// Whether two paths hold the same file, judged by length and last-write time.
    /// </summary>
    private static bool SameFile(string a, string b)
    {
        var x = new FileInfo(a);
        var y = new FileInfo(b);
        // Both files must exist, and a difference in either length or write time counts as another
        // build.
        return x.Exists && y.Exists && x.Length == y.Length && x.LastWriteTimeUtc == y.LastWriteTimeUtc;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void LaunchForActiveUser()
    {
        var session = WTSGetActiveConsoleSessionId();
        if (session == 0xFFFFFFFF) return;  // nobody is signed in

        // A tray from another build of the file is stopped; a fresh one is launched below in its place.
        foreach (var p in Process.GetProcessesByName("SolroTix.Tray").Where(p => p.SessionId == (int)session))
        {
            string? path = null;
            try { path = ImagePath(p.Id); } catch { }
            // `return` ends the whole launch, not just this loop step: a matching tray needs no
            // new one, and an unreadable one is left alone.
            if (path is null || SameFile(path, Exe)) return;  // no rights to the process, or already the right one
            try
            {
                p.Kill();
                // The exit wait is at most 3 seconds and its result is not checked.
                p.WaitForExit(3000);
                log.LogInformation("Updating tray icon");
            }
            catch { return; }  // could not stop it — launching another would show two icons
        }

        // The user's token is what makes the tray run as that user on their desktop rather than as
        // the service.
        if (!WTSQueryUserToken(session, out var token)) return;
        try
        {
            // If the block cannot be made, a null environment is passed and the new process gets
            // the service's own environment.
            var environment = CreateEnvironmentBlock(out var env, token, false) ? env : nint.Zero;
            try
            {
                // The interactive desktop of the user's session. Without it the icon would have
                // nowhere to appear.
                var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
                var cmd = $"\"{Exe}\"";
                // CreateEnvironmentBlock produces a Unicode block, so the flag must match it.
                if (CreateProcessAsUser(token, null, cmd, 0, 0, false,
                        CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW,
                        environment, Path.GetDirectoryName(Exe), ref si, out var pi))
                {
                    // The handles are closed at once. The tray keeps running on its own and the
                    // service does not track it.
                    CloseHandle(pi.hProcess);
                    CloseHandle(pi.hThread);
                    log.LogInformation("Tray icon started for the signed-in user");
                }
                else
                    log.LogWarning("Tray icon did not start: error {Code}", Marshal.GetLastWin32Error());
            }
            finally { if (environment != 0) DestroyEnvironmentBlock(environment); }
        }
        finally { CloseHandle(token); }
    }

    // ---------- Win32 ----------

    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    private const uint CREATE_NO_WINDOW = 0x08000000;

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint env, nint token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint env);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint process, int flags, StringBuilder name, ref int size);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(
        nint token, string? app, string cmd, nint procAttr, nint threadAttr, bool inherit,
        uint flags, nint env, string? dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

    /// <summary>
    /// The field order and types must match the Win32 STARTUPINFOW layout, since `cb` is taken from
    /// Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb; public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    private struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }
}
