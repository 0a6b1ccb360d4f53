using System.Collections.Concurrent;

namespace SolroTix.Server.Auth;

// Failed sign-ins in a row lock the name for a while, so a password cannot be guessed at speed.
public sealed class LoginThrottle
{
    const int MaxFailures = 5;
    static readonly TimeSpan LockTime = TimeSpan.FromMinutes(5);

    private readonly ConcurrentDictionary<string, (int Failures, DateTime Until)> _keys = new();

    public TimeSpan? LockedFor(string key)
        => _keys.TryGetValue(key, out var e) && e.Until > DateTime.UtcNow ? e.Until - DateTime.UtcNow : null;

    public void Failure(string key)
        => _keys.AddOrUpdate(key, _ => (1, DateTime.MinValue), (_, e) =>
            e.Failures + 1 >= MaxFailures ? (0, DateTime.UtcNow + LockTime) : (e.Failures + 1, e.Until));

    public void Success(string key) => _keys.TryRemove(key, out _);
}
