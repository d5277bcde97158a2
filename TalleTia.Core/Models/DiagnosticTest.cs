/*
 * Describes one diagnostic check: name, description, status, and optional timing, raw output and
 * recommendation.
 */
using TalleTia.Core.Enums;

namespace TalleTia.Core.Models;

public record DiagnosticTest
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public DiagnosticTestStatus Status { get; init; }
    public TimeSpan? Duration { get; init; }
    public string? RawOutput { get; init; }
    public string? Recommendation { get; init; }
}
