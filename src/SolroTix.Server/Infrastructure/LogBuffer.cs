/*
 * Keeps log messages at Information level and above in a bounded in-memory queue that can be read
 * back as a snapshot. The provider gives each category its own logger, and all of them write to
 * one shared buffer.
 */
using Microsoft.Extensions.Logging;

namespace SolroTix.Server.Infrastructure;

public sealed record LogEntry(DateTime Time, string Level, string Category, string Message);

// Ring buffer of the most recent log entries.
public sealed class LogBuffer(int capacity)
{
    private readonly System.Collections.Concurrent.ConcurrentQueue<LogEntry> _queue = new();
    public void Add(LogEntry e)
    {
        _queue.Enqueue(e);
        // Drops the oldest entries until the count is back within capacity. Concurrent adders may
        // push it briefly over the limit. With a capacity of zero or less, every entry is removed
        // right away.
        while (_queue.Count > capacity && _queue.TryDequeue(out _)) { }
    }
    public IReadOnlyList<LogEntry> Snapshot() => _queue.ToArray();
}

public sealed class LogBufferProvider(LogBuffer buffer) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new BufferLogger(buffer, categoryName);
    public void Dispose() { }

    private sealed class BufferLogger(LogBuffer buffer, string category) : ILogger
    {
        /// <summary>
        /// The last segment of the dotted category, for example "A.B.Worker" becomes "Worker".
        /// </summary>
        private readonly string _short = category.Contains('.')
            ? category[(category.LastIndexOf('.') + 1)..] : category;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var message = formatter(state, exception);
            // Only the exception's message is kept; the stack trace is dropped.
            if (exception is not null) message += " | " + exception.Message;
            buffer.Add(new LogEntry(DateTime.UtcNow, logLevel.ToString(), _short, message));
        }
    }
}
