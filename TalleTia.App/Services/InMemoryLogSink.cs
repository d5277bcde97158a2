namespace TalleTia.App.Services;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using TalleTia.Core.Enums;
using TalleTia.Core.Models;
using Serilog.Core;
using Serilog.Events;

/// <summary>
/// Serilog sink that keeps a recent ring-buffer of <see cref="LogEntry"/> rows for the UI.
/// Listeners subscribe to <see cref="EntryAdded"/> to receive new rows.
/// </summary>
public sealed class InMemoryLogSink : ILogEventSink
{
    private readonly ConcurrentQueue<LogEntry> _buffer = new();
    private readonly int _capacity;

    /// <summary>
    /// Initializes a new instance of the <see cref="InMemoryLogSink"/> class.
    /// </summary>
    /// <param name="capacity">Max entries kept in memory; the oldest are dropped past this.</param>
    public InMemoryLogSink(int capacity = 1000)
    {
        // Zero or negative capacity falls back to the default of 1000 instead of keeping nothing.
        _capacity = capacity <= 0 ? 1000 : capacity;
    }

    /// <summary>
    /// Raised on the thread that wrote the log event, once per entry.
    /// </summary>
    public event Action<LogEntry>? EntryAdded;

    /// <summary>
    /// Returns a snapshot of the current buffer.
    /// </summary>
    public IReadOnlyList<LogEntry> Snapshot()
    {
        // ToArray copies the queue, so callers can enumerate the result while other threads keep
        // writing.
        return _buffer.ToArray();
    }

    /// <inheritdoc />
    public void Emit(LogEvent logEvent)
    {
        ArgumentNullException.ThrowIfNull(logEvent);

        var entry = new LogEntry
        {
            Timestamp = logEvent.Timestamp.UtcDateTime,
            Level = MapLevel(logEvent.Level),
            Message = BuildMessage(logEvent),
            Source = "App"
        };

        _buffer.Enqueue(entry);
        // Drops the oldest entries until the count is within capacity. A failed TryDequeue ends
        // the loop if another writer emptied the queue first.
        while (_buffer.Count > _capacity && _buffer.TryDequeue(out _))
        {
        }

        EntryAdded?.Invoke(entry);
    }

    private static string BuildMessage(LogEvent logEvent)
    {
        var text = logEvent.RenderMessage();
        if (logEvent.Exception is not null)
        {
            // Only the exception message is appended. The stack trace is not kept.
            text += " | " + logEvent.Exception.Message;
        }

        return text;
    }

    /// <summary>
    /// Verbose and Fatal fold into Debug and Error. Any other value maps to Info.
    /// </summary>
    private static LogLevel MapLevel(LogEventLevel level) => level switch
    {
        LogEventLevel.Verbose or LogEventLevel.Debug => LogLevel.Debug,
        LogEventLevel.Information => LogLevel.Info,
        LogEventLevel.Warning => LogLevel.Warning,
        LogEventLevel.Error or LogEventLevel.Fatal => LogLevel.Error,
        _ => LogLevel.Info
    };
}
