namespace TalleTia.Core.Interfaces;

/// <summary>Represents a published release.</summary>
public record ReleaseInfo(
    string TagName,
    string Name,
    string Body,
    DateTimeOffset PublishedAt,
    bool IsLatest,
    IReadOnlyList<ReleaseAsset> Assets);

/// <summary>Represents a release download asset.</summary>
public record ReleaseAsset(
    string Name,
    string DownloadUrl,
    long SizeBytes);
