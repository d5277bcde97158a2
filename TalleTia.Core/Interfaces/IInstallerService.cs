/*
 * Installer contract with the same detect, release listing, download and install steps as the
 * AmneziaWG installer, plus installing a service from a config path and installing a VPN helper.
 */
using TalleTia.Core.Models;

namespace TalleTia.Core.Interfaces;

public interface IInstallerService
{
    Task<DetectionResult> DetectAsync(CancellationToken ct = default);
    Task<IReadOnlyList<ReleaseInfo>> GetReleasesAsync(CancellationToken ct = default);
    Task<string> DownloadAsync(ReleaseInfo release, IProgress<DownloadProgress> progress,
        CancellationToken ct = default);
    Task InstallAsync(string archivePath, CancellationToken ct = default);
    Task InstallServiceAsync(string configPath, CancellationToken ct = default);
    Task InstallVpnHelperAsync(CancellationToken ct = default);
}
