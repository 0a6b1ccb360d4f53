using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace SolroTix.Server.Endpoints;

/// <summary>
/// One-time six-digit codes for email-based admin flows (account recovery, code change). A
/// code is valid for 15 minutes and tried at most five times; <b>stored hashed</b> (SHA-256),
/// so the generated-secret plaintext never sits in a dictionary after issue.
/// </summary>
public sealed class RecoveryCodes
{
    private readonly ConcurrentDictionary<string, Entry> _codes = new();
    /// <summary>
    /// Pending emails expire after 15 minutes. Expired entries read as null but stay until
    /// ClearPending.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Email, DateTime Expires)> _pending = new();
    // An entry is read, checked and written back as one step, so a new code or another try is not lost in between.
    private readonly Lock _gate = new();

    private sealed record Entry(byte[] Hash, string? Email, DateTime Expires, int Tries);

    public void SetPending(string key, string email) => _pending[key] = (email, DateTime.UtcNow.AddMinutes(15));
    public string? GetPending(string key)
        => _pending.TryGetValue(key, out var e) && e.Expires > DateTime.UtcNow ? e.Email : null;
    public void ClearPending(string key) => _pending.TryRemove(key, out _);

    /// <summary>Issue a fresh six-digit code under <paramref name="key"/> (replacing any
    /// existing one), optionally bound to an <paramref name="email"/>; returns the
    /// PLAINTEXT code — the only time it is handed out.</summary>
    public string Issue(string key, string? email = null)
    {
        // The upper bound is exclusive, so codes run 0–999999, and "D6" pads them, e.g. 42 →
        // "000042".
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        using var held = _gate.EnterScope();
        // Replacing an entry resets both Tries and the 15-minute expiry.
        _codes[key] = new Entry(SHA256.HashData(Encoding.UTF8.GetBytes(code)), email, DateTime.UtcNow.AddMinutes(15), 0);
        return code;
    }

    public (bool Ok, string? Email) Take(string key, string code)
    {
        using var held = _gate.EnterScope();
        // Expired entries are removed when met, so a stale key never lingers after a Take.
        if (!_codes.TryGetValue(key, out var e) || e.Expires < DateTime.UtcNow)
        {
            _codes.TryRemove(key, out _);
            return (false, null);
        }
        // Input is trimmed before hashing; null counts as empty.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes((code ?? "").Trim()));
        if (CryptographicOperations.FixedTimeEquals(hash, e.Hash))
        {
            _codes.TryRemove(key, out _);
            return (true, e.Email);
        }
        // Tries counts earlier misses: misses 1–4 store Tries 1–4, and the fifth miss removes the
        // code.
        if (e.Tries + 1 >= 5) _codes.TryRemove(key, out _);
        else _codes[key] = e with { Tries = e.Tries + 1 };
        return (false, null);
    }

    /// <summary>Keyless redeem of ANY live code whose key begins with
    /// <paramref name="prefix"/> (e.g. "reset:" — the rest of the key names an account
    /// the client does not know): on a match the entry is removed and its FULL
    /// KEY is returned; expired entries met on the way are dropped. When nothing matches, every
    /// live entry under the prefix counts a failed try and is dropped after five, as in Take.</summary>
    public string? FindAndTake(string prefix, string code)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes((code ?? "").Trim()));
        // Misses are charged after the scan, so one wrong code costs each entry a single try.
        var missed = new List<KeyValuePair<string, Entry>>();
        using var held = _gate.EnterScope();
        foreach (var (key, e) in _codes)
        {
            if (!key.StartsWith(prefix, StringComparison.Ordinal)) continue;
            if (e.Expires < DateTime.UtcNow) { _codes.TryRemove(key, out _); continue; }
            if (!CryptographicOperations.FixedTimeEquals(hash, e.Hash))
            {
                missed.Add(new KeyValuePair<string, Entry>(key, e));
                continue;
            }
            // On a match the scan stops here, and the misses collected so far are not charged.
            _codes.TryRemove(key, out _);
            return key;
        }
        foreach (var miss in missed)
        {
            // The KeyValuePair TryRemove and the comparand TryUpdate act only if the entry is
            // still the one that was read.
            if (miss.Value.Tries + 1 >= 5) _codes.TryRemove(miss);
            else _codes.TryUpdate(miss.Key, miss.Value with { Tries = miss.Value.Tries + 1 }, miss.Value);
        }
        return null;
    }
}
