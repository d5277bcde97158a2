/*
 * Aggregates a run of diagnostic tests with an overall verdict and recommendations.
 */
using TalleTia.Core.Enums;

namespace TalleTia.Core.Models;

public record DiagnosticResult
{
    public IReadOnlyList<DiagnosticTest> Tests { get; init; } = Array.Empty<DiagnosticTest>();
    public DiagnosticTestStatus OverallVerdict { get; init; }
    public IReadOnlyList<string> Recommendations { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Holds the UTC construction time unless one is supplied.
    /// </summary>
    public DateTime CompletedAt { get; init; } = DateTime.UtcNow;
}
