using System.Security.Cryptography;
using System.Text;

namespace SolroTix.Server.Infrastructure;

// The first-run claim for the PUBLIC setup wizard.
//
// Threat: a fresh server that has no owner yet lets anyone who can reach it claim it. With no code a
// visitor becomes the household owner over HTTPS before the real owner finds the box, and the wizard
// resists that, but only after that visitor has already typed their email and a password.
//
// Why not "verify against the license server"? The unit is about to be claimed, so it has no
// ownership record yet. The license server has nothing to check the password against, and can only
// say that a code is well-formed. The useful check happens here: the FIRST code to finish the wizard
// is stored as the server's admin password hash, so a second attempt is simply a wrong-password
// attempt and is treated exactly like one.
//
// So anyone who knows the code may claim the server. That is why it is generated per install and only
// revealed by possession: it is written to a file next to the database (the data directory is
// root-readable only; see post-install.sh), printed in the install log, and prefilled into the wizard
// when the admin opens it. The same bar as the license activation code.
public static class SetupCode
{
    public const string Header = "X-Setup-Code";

    // Letters I and O and digits 0 and 1 omitted, so a code read off a monitor is unambiguous.
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static string FilePath(string dataDir) => Path.Combine(dataDir, "setup-code.txt");

    /// <summary>
    /// One lock guards the code and the failure counters. Check calls Get while holding it, which
    /// works because C# locks are re-entrant for the same thread.
    /// </summary>
    static readonly object Gate = new();
    static string? _code;
    static int _failures;
    static DateTime _lockedUntil;

    public static string Get(string dataDir)
    {
        lock (Gate)
        {
            if (_code is not null) return _code;
            var path = FilePath(dataDir);
            try
            {
                if (File.Exists(path))
                {
                    var existing = Normalize(File.ReadAllText(path));
                    // The file holds the dashed form, and Normalize strips the dash, so a valid
                    // file reads back as eight characters. A file of any other length is replaced
                    // by a fresh code.
                    if (existing?.Length == 8) return _code = existing;
                }
            }
            catch { }

            var bytes = RandomNumberGenerator.GetBytes(8);
            var sb = new StringBuilder(8);
            // 256 is a multiple of 32, so every byte maps evenly onto the alphabet. Eight
            // characters give 32^8 = 2^40 codes.
            foreach (var b in bytes) sb.Append(Alphabet[b % Alphabet.Length]);
            _code = sb.ToString();
            // If the file cannot be written, the code still holds for this process, but a restart
            // makes a new one.
            try { File.WriteAllText(path, Pretty(_code) + Environment.NewLine); } catch { }
            return _code;
        }
    }

    /// <summary>
    /// "ABCDEFGH" becomes "ABCD-EFGH". Any other length is returned unchanged.
    /// </summary>
    public static string Pretty(string code) => code.Length == 8 ? code[..4] + "-" + code[4..] : code;

    static string Normalize(string? s) => new string((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    // True when the request carries the right code. Throttled so the code cannot be brute-forced: a
    // visitor on an internet-facing server must not be able to claim it by guessing.
    public static bool Check(HttpContext ctx, string dataDir)
    {
        var given = Normalize(ctx.Request.Headers[Header].ToString());
        // A missing header is not counted as a wrong guess.
        if (given.Length == 0) return false;
        lock (Gate)
        {
            if (DateTime.UtcNow < _lockedUntil) return false;
            var ok = CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(given),
                Encoding.ASCII.GetBytes(Get(dataDir)));
            if (ok) { _failures = 0; return true; }
            // Ten wrong codes lock every caller out for 15 minutes. The count then starts again
            // from zero.
            if (++_failures >= 10) { _failures = 0; _lockedUntil = DateTime.UtcNow.AddMinutes(15); }
            return false;
        }
    }

    // Forgotten once the owner exists, so the code is no use to anything after setup.
    public static void Clear(string dataDir)
    {
        lock (Gate) { _code = null; try { File.Delete(FilePath(dataDir)); } catch { } }
    }
}
