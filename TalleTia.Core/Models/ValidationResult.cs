namespace TalleTia.Core.Models;

/// <summary>
/// Outcome of checking a config file; Errors is empty when valid.
/// </summary>
public sealed record ValidationResult(bool IsValid, IReadOnlyList<string> Errors)
{
    public static ValidationResult Ok { get; } = new(true, Array.Empty<string>());

    public static ValidationResult Fail(params string[] errors) => new(false, errors);
}
