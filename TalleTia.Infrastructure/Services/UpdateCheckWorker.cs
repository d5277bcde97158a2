using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using Microsoft.Extensions.Logging;

namespace TalleTia.Infrastructure.Services;

/// <summary>
/// Фоновый worker периодической проверки обновлений. Первая проверка
/// выполняется через 10 секунд после старта, далее — раз в 24 часа.
///
/// Политика:
/// * <see cref="UpdatePolicy.Never"/> → проверка пропускается.
/// * Ошибки проверки логируются на уровне Debug, цикл продолжается.
/// </summary>
public sealed class UpdateCheckWorker : IDisposable
{
    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    private readonly IUpdateService _updateService;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<UpdateCheckWorker> _logger;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loopTask;

    public UpdateCheckWorker(
        IUpdateService updateService,
        ISettingsService settingsService,
        ILogger<UpdateCheckWorker> logger)
    {
        _updateService = updateService;
        _settingsService = settingsService;
        _logger = logger;
    }

    public void Start()
    {
        if (_loopTask is not null) return;
        // Idempotent: a second Start while the loop task exists is ignored, so only one loop runs
        // per instance; after StopAsync the token stays cancelled, so a restart would exit at
        // once.
        _loopTask = Task.Run(() => RunAsync(_cts.Token));
    }

    public async Task StopAsync()
    {
        try { _cts.Cancel(); } catch { /* already disposed */ }
        if (_loopTask is not null)
        {
            try { await _loopTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { /* normal */ }
            catch (Exception ex) { _logger.LogDebug(ex, "Update worker finished with error"); }
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Дадим приложению стартануть, прежде чем обращаться к фиду обновлений.
        try { await Task.Delay(InitialDelay, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            // Cancellation thrown from CheckOnceAsync is not caught here, so the loop task ends as
            // cancelled and StopAsync swallows it as normal.
            await CheckOnceAsync(ct).ConfigureAwait(false);
            try { await Task.Delay(CheckInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task CheckOnceAsync(CancellationToken ct)
    {
        // Policy is read on every pass, so a change to Never takes effect at the next tick without
        // restarting the worker.
        if (_settingsService.Current.UpdatePolicy == UpdatePolicy.Never)
        {
            _logger.LogDebug("Update check skipped: policy is Never");
            return;
        }

        try
        {
            await _updateService.CheckForUpdateAsync(ct).ConfigureAwait(false);
            // Результат публикуется через событие UpdateAvailable.
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the worker's own cancellation is rethrown, so shutdown stops the loop; every
            // other failure, a request timeout included, is logged and the next check still runs
            // in 24 hours.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Periodic update check failed");
        }
    }

    public void Dispose()
    {
        try { _cts.Cancel(); } catch { /* ignore */ }
        // Dispose does not await the loop; callers wanting a clean stop should await StopAsync
        // first.
        _cts.Dispose();
    }
}
