/*
 * Implements the update-service contract on macOS without doing any update work. A check logs at
 * debug level and completes with null. A download throws PlatformNotSupportedException before
 * touching its arguments. Subscriptions to UpdateAvailable are discarded.
 */
using System.Net.Http.Json;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using Microsoft.Extensions.Logging;

namespace TalleTia.Infrastructure.Services;

/// <summary>
/// macOS-версия <see cref="IUpdateService"/>. Автообновление на macOS пока не реализовано.
/// Реализация намеренно возвращает «нет обновления» и бросает на скачивании.
/// </summary>
public sealed class MacUpdateService : IUpdateService
{
    private readonly ILogger<MacUpdateService> _logger;

    public MacUpdateService(ILogger<MacUpdateService> logger)
    {
        _logger = logger;
    }

    public Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken ct = default)
    {
        _logger.LogDebug("macOS: автообновление не поддерживается — CheckForUpdate вернул null.");
        return Task.FromResult<UpdateInfo?>(null);
    }

    public Task DownloadAndInstallAsync(UpdateInfo info,
        IProgress<DownloadProgress> progress, CancellationToken ct = default)
    {
        throw new PlatformNotSupportedException(
            "Автообновление на macOS пока не реализовано. Обновите приложение вручную.");
    }

    /// <summary>
    /// Empty add and remove accessors keep no handler, so subscribing is harmless and the event can
    /// never be raised.
    /// </summary>
    public event EventHandler<UpdateInfo>? UpdateAvailable
    {
        add { }
        remove { }
    }
}
