/*
 * Selects release-note tags from an index text and merges note bodies into a single Markdown
 * string. ParseIndex reads one tag per line, skipping blank lines, lines starting with '#' and
 * tags that do not parse. It keeps tags newer than the current version and no newer than the
 * remote one, newest first. Every version is normalized to four components before comparison.
 */
namespace TalleTia.Infrastructure.Services;

internal readonly record struct ReleaseNoteEntry(string Tag, Version Version);

internal static class ReleaseNotesHelper
{
    private static readonly char[] VersionSuffixSeparators = ['-', '+'];

    public static IReadOnlyList<ReleaseNoteEntry> ParseIndex(string indexText, Version currentVersion, Version remoteVersion)
    {
        var current = NormalizeVersion(currentVersion);
        var remote = NormalizeVersion(remoteVersion);
        var entries = new List<ReleaseNoteEntry>();

        foreach (var line in indexText.Split('\n'))
        {
            var tag = line.Trim();
            if (tag.Length == 0 || tag.StartsWith('#'))
            {
                continue;
            }

            if (!TryParseTag(tag, out var entry))
            {
                continue;
            }

            // Example: with current 1.0.0 and remote 1.2.0, tag v1.0.0 is excluded, v1.1.0 and
            // v1.2.0 are kept, and v1.3.0 is dropped.
            if (entry.Version.CompareTo(current) > 0 && entry.Version.CompareTo(remote) <= 0)
            {
                entries.Add(entry);
            }
        }

        return entries
            .OrderByDescending(x => x.Version)
            .ToArray();
    }

    /// <summary>
    /// Notes that are blank are dropped, and the rest are trimmed and separated by a Markdown "---"
    /// rule. The result is an empty string when no note remains.
    /// </summary>
    public static string CombineMarkdown(IReadOnlyList<string> notes)
    {
        var normalized = notes
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .ToArray();

        return normalized.Length == 0
            ? string.Empty
            : string.Join("\n\n---\n\n", normalized);
    }

    public static Version NormalizeVersion(Version version)
    {
        var build = version.Build < 0 ? 0 : version.Build;
        var revision = version.Revision < 0 ? 0 : version.Revision;
        return new Version(version.Major, version.Minor, build, revision);
    }

    private static bool TryParseTag(string tag, out ReleaseNoteEntry entry)
    {
        entry = default;

        var trimmedTag = tag.Trim();
        if (trimmedTag.Length == 0)
        {
            return false;
        }

        // Example: "v1.4.0-beta+5" becomes "1.4.0", so a prerelease compares equal to its release.
        // The entry keeps the original trimmed tag.
        var normalizedTag = trimmedTag.StartsWith('v') || trimmedTag.StartsWith('V')
            ? trimmedTag[1..]
            : trimmedTag;

        var suffixIndex = normalizedTag.IndexOfAny(VersionSuffixSeparators);
        if (suffixIndex >= 0)
        {
            normalizedTag = normalizedTag[..suffixIndex];
        }

        if (!Version.TryParse(normalizedTag, out var version))
        {
            return false;
        }

        entry = new ReleaseNoteEntry(trimmedTag, NormalizeVersion(version));
        return true;
    }
}
