/*
 * Runs a trial connection for the active profile and turns the outcome into a TestOutcome for the
 * diagnostics run. AmneziaWG is handed to its own interface check, and a session that is already
 * Connected or Connecting is left alone. Otherwise it subscribes to the VPN state stream, calls
 * ConnectAsync, and waits up to 40 seconds for Connected or Error. After Connected it waits out a
 * stability window, during which Error or Disconnected counts as a drop. The diagnostic context,
 * when present, gets log lines and ownership flags at each step.
 */
using System.Globalization;
using TalleTia.App.ViewModels;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Common;

namespace TalleTia.App.ViewModels.Diagnostics;

public sealed partial class DiagnosticsViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Пробное подключение активного профиля: ждёт Connected/Error, затем проверяет,
    /// что сессия держится в течение короткого окна стабильности.
    /// </summary>
    private async Task<TestOutcome> TestProbeConnectionAsync(System.Threading.CancellationToken ct)
    {
        // Read once into a local so every later step uses the same context instance; it may be
        // null, so each use is null-conditional.
        DiagnosticRunContext? context = _diagnosticContext;
        VpnConfig? config = ActiveConfig;
        if (config is null)
        {
            return new TestOutcome(
                DiagnosticTestStatus.Skipped,
                "Активный профиль не выбран — пробное подключение пропущено.",
                "Выберите активный профиль на вкладке «Панель».");
        }

        // The branch is chosen by the protocol in settings, not by anything on the selected
        // profile.
        if (_settingsService.Current.ActiveProtocol == VpnProtocol.AmneziaWG)
        {
            return await TestAmneziaWgInterfaceAsync(ct).ConfigureAwait(false);
        }

        VpnState current = _vpnService.CurrentState;
        if (current.Status == VpnStatus.Connected)
        {
            // Unlike the probe path below, this sets UsedExistingConnection and never sets the
            // attempted/owned flags.
            if (context is not null)
            {
                context.UsedExistingConnection = true;
                context.AppendTrustTunnelLine("[DIAG] VPN уже подключён, диагностика использует текущую сессию.");
            }

            return new TestOutcome(
                DiagnosticTestStatus.Success,
                $"VPN уже подключён: профиль {current.ActiveConfigName ?? "—"}.\nДиагностика не перезапускала существующую сессию.",
                null);
        }

        // Returning here instead of connecting keeps a second ConnectAsync from being started on
        // top of one already in progress.
        if (current.Status == VpnStatus.Connecting)
        {
            return new TestOutcome(
                DiagnosticTestStatus.Skipped,
                "VPN уже находится в состоянии Connecting. Диагностика не запускает второе подключение поверх текущего.",
                "Дождитесь завершения текущего подключения или остановите его и запустите диагностику повторно.");
        }

        context?.AppendTrustTunnelLine($"[DIAG] Запуск пробного подключения профиля {config.Name}.");
        // These flags are only set on the path where diagnostics itself calls ConnectAsync.
        if (context is not null)
        {
            context.ConnectionAttemptedByDiagnostics = true;
            context.ConnectionOwnedByDiagnostics = true;
        }

        // RunContinuationsAsynchronously keeps the awaiting code below from running inline inside
        // the state-stream callback when TrySetResult is called there.
        var terminalState = new TaskCompletionSource<VpnState>(TaskCreationOptions.RunContinuationsAsynchronously);
        var postConnectFailureState = new TaskCompletionSource<VpnState>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Captured by the handler so it can tell an Error before Connected (a failed attempt) from
        // an Error after it (a dropped session).
        bool connectedObserved = false;

        // The subscription is made before ConnectAsync so transitions raised during the connect
        // are seen. For example, Connecting, Connected, Disconnected resolves terminalState with
        // Connected and postConnectFailureState with Disconnected. A Disconnected seen before any
        // Connected is ignored. TrySetResult makes repeated events harmless, because only the
        // first result is kept.
        IDisposable subscription = _vpnService.StateStream.Subscribe(state =>
        {
            if (state.Status == VpnStatus.Connected)
            {
                connectedObserved = true;
                terminalState.TrySetResult(state);
            }
            else if (state.Status == VpnStatus.Error)
            {
                if (connectedObserved)
                {
                    postConnectFailureState.TrySetResult(state);
                }
                else
                {
                    terminalState.TrySetResult(state);
                }
            }
            else if (state.Status == VpnStatus.Disconnected && connectedObserved)
            {
                postConnectFailureState.TrySetResult(state);
            }
        });

        try
        {
            await _vpnService.ConnectAsync(config, ct).ConfigureAwait(false);

            VpnState afterConnect = _vpnService.CurrentState;
            // If the state is already terminal when ConnectAsync returns, the wait below finishes
            // at once instead of depending on the handler alone. This does not conflict with a
            // result the handler already set, because TrySetResult does nothing the second time.
            if (afterConnect.Status is VpnStatus.Connected or VpnStatus.Error)
            {
                terminalState.TrySetResult(afterConnect);
            }

            // The 40 seconds here is also written into the failure text below, so both must change
            // together.
            Task timeout = Task.Delay(TimeSpan.FromSeconds(40), ct);
            Task completed = await Task.WhenAny(terminalState.Task, timeout).ConfigureAwait(false);
            if (completed != terminalState.Task)
            {
                // WhenAny also returns the delay when ct cancels it, so this check turns that case
                // into an OperationCanceledException instead of a reported timeout.
                ct.ThrowIfCancellationRequested();
                context?.AppendTrustTunnelLine("[DIAG] Таймаут ожидания состояния Connected/Error.");
                return new TestOutcome(
                    DiagnosticTestStatus.Failure,
                    $"TrustTunnel не дошёл до Connected/Error за 40 секунд.\nЛог: {context?.TrustTunnelLogPath ?? "—"}",
                    "Откройте лог диагностики TrustTunnel и проверьте последние ошибки pinger/TLS/socket.");
            }

            // The task has already completed here, so this only reads the result.
            VpnState terminal = await terminalState.Task.ConfigureAwait(false);
            if (terminal.Status != VpnStatus.Connected)
            {
                context?.AppendTrustTunnelLine($"[DIAG] Пробное подключение завершилось состоянием {terminal.Status}: {terminal.ErrorMessage}");
                // The log analysis is appended only when its RawOutput is not blank. Its
                // Recommendation, when null, falls back to the fixed hint.
                TrustTunnelFailureAnalysis analysis = AnalyzeTrustTunnelFailureLog(context);
                string details = $"TrustTunnel не подключился.\nСостояние: {terminal.Status}\nОшибка: {terminal.ErrorMessage ?? "—"}\nЛог: {context?.TrustTunnelLogPath ?? "—"}";
                if (!string.IsNullOrWhiteSpace(analysis.RawOutput))
                {
                    details = string.Concat(details, "\n\nАвторазбор лога:\n", analysis.RawOutput);
                }

                return new TestOutcome(
                    DiagnosticTestStatus.Failure,
                    details,
                    analysis.Recommendation ?? "Смотрите отдельный лог TrustTunnel в отчёте: там должны быть строки endpoint-pinger/TLS/socket перед отказом.");
            }

            Task stabilityDelay = Task.Delay(TrustTunnelPostConnectStabilityWindow, ct);
            Task stabilityCompleted = await Task.WhenAny(postConnectFailureState.Task, stabilityDelay).ConfigureAwait(false);
            // A cancelled delay also completes WhenAny; it is a cancellation, not an elapsed window.
            ct.ThrowIfCancellationRequested();
            if (stabilityCompleted == postConnectFailureState.Task)
            {
                VpnState dropped = await postConnectFailureState.Task.ConfigureAwait(false);
                context?.AppendTrustTunnelLine($"[DIAG] Пробное подключение быстро оборвалось: {dropped.Status}: {dropped.ErrorMessage}");
                TrustTunnelFailureAnalysis analysis = AnalyzeTrustTunnelFailureLog(context);
                string details = $"TrustTunnel подключился, но быстро отключился.\nСостояние: {dropped.Status}\nОшибка: {dropped.ErrorMessage ?? "—"}\nЛог: {context?.TrustTunnelLogPath ?? "—"}";
                if (!string.IsNullOrWhiteSpace(analysis.RawOutput))
                {
                    details = string.Concat(details, "\n\nАвторазбор лога:\n", analysis.RawOutput);
                }

                return new TestOutcome(
                    DiagnosticTestStatus.Failure,
                    details,
                    analysis.Recommendation ?? "Проверьте последние строки TrustTunnel-лога: соединение успело подняться, но серверная сессия закрылась почти сразу.");
            }

            // The handler only routes Error and Disconnected as drops, so any other non-Connected
            // status at the end of the window, for example a return to Connecting, is caught by
            // reading CurrentState here.
            VpnState settled = _vpnService.CurrentState;
            if (settled.Status != VpnStatus.Connected)
            {
                context?.AppendTrustTunnelLine($"[DIAG] После окна стабильности VPN уже не подключён: {settled.Status}: {settled.ErrorMessage}");
                TrustTunnelFailureAnalysis analysis = AnalyzeTrustTunnelFailureLog(context);
                // The window is formatted with no decimals in the invariant culture, so a 5-second
                // window reads "5".
                string seconds = TrustTunnelPostConnectStabilityWindow.TotalSeconds.ToString("0", CultureInfo.InvariantCulture);
                string details = $"TrustTunnel подключился, но не удержался {seconds} секунды.\nСостояние: {settled.Status}\nОшибка: {settled.ErrorMessage ?? "—"}\nЛог: {context?.TrustTunnelLogPath ?? "—"}";
                if (!string.IsNullOrWhiteSpace(analysis.RawOutput))
                {
                    details = string.Concat(details, "\n\nАвторазбор лога:\n", analysis.RawOutput);
                }

                return new TestOutcome(
                    DiagnosticTestStatus.Failure,
                    details,
                    analysis.Recommendation ?? "Проверьте последние строки TrustTunnel-лога: соединение поднялось, но сразу потеряло серверную сессию.");
            }

            context?.AppendTrustTunnelLine("[DIAG] Пробное подключение успешно и прошло короткое окно стабильности.");
            // The profile name reported by the Connected state is preferred, and the requested
            // config's name is the fallback.
            return new TestOutcome(
                DiagnosticTestStatus.Success,
                $"TrustTunnel подключён.\nПрофиль: {terminal.ActiveConfigName ?? config.Name}\nЛог: {context?.TrustTunnelLogPath ?? "—"}",
                null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the general catch, so a cancelled run is not
            // reported as a connection failure.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, from ConnectAsync or later, becomes a Failure outcome instead
            // of propagating to the caller.
            context?.AppendTrustTunnelLine($"[DIAG] Ошибка запуска пробного подключения: {ex.Message}");
            return new TestOutcome(
                DiagnosticTestStatus.Failure,
                $"Не удалось запустить TrustTunnel: {ex.Message}\nЛог: {context?.TrustTunnelLogPath ?? "—"}",
                "Проверьте бинарник, права на TUN/WinTun и активный профиль.");
        }
        finally
        {
            // Runs on every exit, including the early returns and the rethrow, so the handler
            // stops touching these completion sources after the method leaves.
            subscription.Dispose();
        }
    }
}
