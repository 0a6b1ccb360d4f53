namespace SolroTix.Server.Services;

/// <summary>
/// A signal for the background work: there are new files to handle.
/// The queue itself lives in the database — that is what the work runs on —
/// so this does not duplicate anything, it just does not make it wait up to five minutes.
/// </summary>
public sealed class ThumbnailQueue
{
    private readonly SemaphoreSlim _signal = new(0);

    public void Notify()
    {
        // At most one signal is kept, so several Notify calls before a wait wake the worker only
        // once.
        if (_signal.CurrentCount == 0) _signal.Release();
    }

    public Task WaitAsync(TimeSpan timeout, CancellationToken ct)
        => _signal.WaitAsync(timeout, ct);
}
