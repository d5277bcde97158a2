/*
 * Immutable record of one log line, stamped with the current UTC time and Info level unless the
 * creator sets them otherwise.
 */
using TalleTia.Core.Enums;

namespace TalleTia.Core.Models;

public record LogEntry
{
    public long Id { get; init; }
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    public LogLevel Level { get; init; } = LogLevel.Info;
    public string Message { get; init; } = "";
    public string Source { get; init; } = "";
    public string? SessionId { get; init; }
    public VpnProtocol Protocol { get; init; }
}
