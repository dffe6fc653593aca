using System.Collections.Concurrent;
using Syvanex.Autologon.Shared.Protocol;

namespace Syvanex.Autologon.Agent.Diagnostics;

/// <summary>
/// Keeps the agent's own recent log lines in memory for <see cref="LogShipper"/> to upload. It is
/// registered as a logging provider, so every logger of the host writes here too. Bounded: when
/// nothing drains it (diagnostics off), the oldest lines are dropped.
/// </summary>
public sealed class AgentLogBuffer : ILoggerProvider
{
    public const int Capacity = 5000;

    private readonly ConcurrentQueue<AgentLogLine> _lines = new();

    /// <summary>Removes and returns up to <paramref name="maxCount"/> of the oldest buffered lines.</summary>
    public List<AgentLogLine> Drain(int maxCount)
    {
        var batch = new List<AgentLogLine>();
        while (batch.Count < maxCount && _lines.TryDequeue(out var line))
            batch.Add(line);
        return batch;
    }

    public void Add(string text)
    {
        _lines.Enqueue(new AgentLogLine { TimestampUtc = DateTimeOffset.UtcNow, Source = "agent", Text = text });
        while (_lines.Count > Capacity && _lines.TryDequeue(out _)) { }
    }

    public ILogger CreateLogger(string categoryName) => new BufferLogger(this, categoryName);

    public void Dispose() { }

    private sealed class BufferLogger(AgentLogBuffer buffer, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var text = $"{logLevel} {category}: {formatter(state, exception)}";
            buffer.Add(exception is null ? text : text + Environment.NewLine + exception);
        }
    }
}
