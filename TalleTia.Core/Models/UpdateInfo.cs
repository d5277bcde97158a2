namespace TalleTia.Core.Models;

/// <summary>
/// A newer release found on the update feed.
/// </summary>
public sealed record UpdateInfo(
    Version Version,
    string ReleaseNotes,
    string ChangelogMarkdown,
    string? DownloadUrl,
    long AssetSize);
