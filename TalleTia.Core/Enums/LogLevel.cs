namespace TalleTia.Core.Enums;

/// <summary>Log entry severity.</summary>
public enum LogLevel
{
    /// <summary>
    /// Values rise with severity, so comparisons like level &gt;= Warning filter correctly.
    /// </summary>
    Debug,
    Info,
    Warning,
    Error
}
