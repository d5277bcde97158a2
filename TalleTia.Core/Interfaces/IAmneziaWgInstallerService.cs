/*
 * Contract for detecting, listing releases of, downloading and installing AmneziaWG tooling; the
 * download reports progress and yields a string, and the install step takes an archive path.
 */
using TalleTia.Core.Models;

namespace TalleTia.Core.Interfaces;

/// <summary>Detects, downloads and installs the AmneziaWG tooling.</summary>
public interface IAmneziaWgInstallerService
{
    Task<DetectionResult> DetectAsync(CancellationToken ct = default);
    Task<IReadOnlyList<ReleaseInfo>> GetReleasesAsync(CancellationToken ct = default);
    Task<string> DownloadAsync(ReleaseInfo release, IProgress<DownloadProgress> progress,
        CancellationToken ct = default);
    Task InstallAsync(string archivePath, CancellationToken ct = default);
}
