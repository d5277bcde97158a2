/*
 * Update contract: the check may return null, download-and-install reports progress, and
 * UpdateAvailable carries an UpdateInfo.
 */
using TalleTia.Core.Models;

namespace TalleTia.Core.Interfaces;

public interface IUpdateService
{
    Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken ct = default);
    Task DownloadAndInstallAsync(UpdateInfo info, IProgress<DownloadProgress> progress,
        CancellationToken ct = default);
    event EventHandler<UpdateInfo> UpdateAvailable;
}
