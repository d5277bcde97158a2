namespace TalleTia.Core.Models;

/// <summary>
/// A subscription feed whose tt:// links are imported as profiles.
/// </summary>
public sealed class Subscription
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string Login { get; set; } = "";
    public string Password { get; set; } = "";
    public string TlsPrefix { get; set; } = "";
    /// <summary>
    /// Profiles created by the last refresh; the next refresh deletes those the feed no longer lists.
    /// </summary>
    public List<string> ImportedProfileNames { get; set; } = new();
    public int UnsupportedProfileCount { get; set; }
    public int InvalidProfileCount { get; set; }
    /// <summary>
    /// UTC; null when never synced.
    /// </summary>
    public DateTime? LastSyncedAt { get; set; }
    /// <summary>
    /// <c>Kind</c>, <c>Kind|HTTP nnn</c> or <c>Kind|HTTP nnn|body</c>; null after a successful refresh.
    /// </summary>
    public string? LastError { get; set; }
}
