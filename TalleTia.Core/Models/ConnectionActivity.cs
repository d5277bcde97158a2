/*
 * Immutable record of one connection in a session: protocol, source, destination, optional domain,
 * action taken and bytes moved in each direction.
 */
namespace TalleTia.Core.Models;

public sealed record ConnectionActivity
{
    public long Id { get; init; }
    public string SessionId { get; init; } = "";
    /// <summary>
    /// Defaults to the UTC time of creation.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    public string Protocol { get; init; } = "";
    public string Source { get; init; } = "";
    public string Destination { get; init; } = "";
    public string? Domain { get; init; }
    public string Action { get; init; } = "";
    public long BytesDownloaded { get; init; }
    public long BytesUploaded { get; init; }
}
