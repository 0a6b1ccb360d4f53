using SolroTix.Server.Infrastructure;

namespace SolroTix.Server.Services;

/// <summary>
/// What the server says about its way to the cloud. In memory only:
/// the state is no value of its own, and a server starting from scratch has nothing to report.
/// </summary>
public sealed class TunnelStatus
{
    private readonly object _lock = new();

    public string State { get; private set; } = "off";
    public string Message { get; private set; } = L.T("srv.tunnelOff");
    public DateTime Since { get; private set; } = DateTime.UtcNow;

    // The current route mode and its address, if there is one.
    public string Mode { get; private set; } = "";
    public string? Url { get; private set; }

    public void SetRoute(string mode, string? url)
    {
        lock (_lock) { Mode = mode; Url = url; }
    }

    public void Set(string state, string message)
    {
        lock (_lock)
        {
            // Since marks a change of state only: a new message under the same state keeps the old
            // time.
            if (State != state) Since = DateTime.UtcNow;
            State = state;
            Message = message;
        }
    }

    public object Snapshot()
    {
        // All five values are read under one lock, so a reader never sees a state paired with
        // another call's message.
        lock (_lock) return new { state = State, message = Message, since = Since, mode = Mode, url = Url };
    }
}
