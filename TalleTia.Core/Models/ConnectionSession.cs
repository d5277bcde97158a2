/*
 * Immutable record describing one connection session, its traffic counts, outcome and optional
 * error.
 */
using TalleTia.Core.Enums;

namespace TalleTia.Core.Models;

public record ConnectionSession
{
    /// <summary>
    /// Defaults to a fresh GUID string per instance unless set.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string ConfigName { get; init; } = "";
    public DateTime StartedAt { get; init; }
    public DateTime? EndedAt { get; init; }
    public long BytesUploaded { get; init; }
    public long BytesDownloaded { get; init; }
    public SessionStatus Status { get; init; }
    public string? ErrorMessage { get; init; }
}
