/*
 * Reports whether something was found, with optional path and version.
 */
namespace TalleTia.Core.Models;

public record DetectionResult(
    bool Found,
    string? Path = null,
    string? Version = null
);
