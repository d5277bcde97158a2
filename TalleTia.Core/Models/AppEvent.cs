/*
 * Immutable record of one application event with its type, a summary and optional JSON details.
 */
using TalleTia.Core.Enums;

namespace TalleTia.Core.Models;

public record AppEvent
{
    public long Id { get; init; }
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    public AppEventType Type { get; init; }
    public string Summary { get; init; } = "";
    public string? DetailsJson { get; init; }
}
