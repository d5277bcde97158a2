namespace TalleTia.Core.Enums;

/// <summary>Diagnostic test execution status.</summary>
public enum DiagnosticTestStatus
{
    /// <summary>
    /// Pending is zero, the default for a test status never assigned.
    /// </summary>
    Pending,
    Running,
    Success,
    Warning,
    Failure,
    Skipped
}
