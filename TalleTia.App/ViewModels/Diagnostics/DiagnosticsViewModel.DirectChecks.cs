/*
 * Runs the direct diagnostic checks of DiagnosticsViewModel: client binary presence, profile
 * validation, plain internet access, endpoint DNS and reachability, and ICMP stability. Each check
 * returns a TestOutcome carrying a status, a report text and optional advice. Three checks branch
 * on _settingsService.Current.ActiveProtocol: they use services resolved from _serviceProvider for
 * VpnProtocol.AmneziaWG, and _vpnService with _configRepository otherwise. The checks read
 * ActiveConfig and the shared _diagnosticContext, whose DirectChecksMayUseExistingTunnel flag
 * annotates or downgrades results, and TestInternetDirectAsync stores the measured public IP on
 * that context. AnalyzeTrustTunnelFailureLog turns the tail of a client log into a summary and
 * advice pair.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using TalleTia.App.Services;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace TalleTia.App.ViewModels.Diagnostics;

public sealed partial class DiagnosticsViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Reports Failure with install advice when the protocol's binary is missing, and Success
    /// otherwise; an unknown version still counts as Success, with a different message.
    /// </summary>
    private async Task<TestOutcome> TestBinaryExistsAsync(CancellationToken ct)
    {
        // The protocol setting is read on every call, so changing it between runs switches which
        // binary is checked.
        if (_settingsService.Current.ActiveProtocol == VpnProtocol.AmneziaWG)
        {
            // The AmneziaWG service is resolved from the container on each call rather than held
            // in a field.
            var awgService = _serviceProvider.GetRequiredService<IAmneziaWgService>();
            var exists = await awgService.IsBinaryInstalledAsync().ConfigureAwait(false);
            if (!exists)
            {
                return new TestOutcome(DiagnosticTestStatus.Failure,
                    "Бинарник awg-quick не найден в стандартных путях и в PATH.",
                    "Установите AmneziaWG через вкладку «Установщик» либо укажите путь к awg-quick в настройках.");
            }
            // The version is only queried after existence is confirmed; a null version produces
            // the "found, version unavailable" text instead of failing.
            var version = await awgService.GetBinaryVersionAsync().ConfigureAwait(false);
            var versionStr = version is null ? "awg-quick найден, версия недоступна." : $"awg-quick найден. Версия: {version}";
            return new TestOutcome(DiagnosticTestStatus.Success, versionStr);
        }

        // Default branch: any protocol other than AmneziaWG is checked through _vpnService.
        var ttExists = await _vpnService.IsBinaryInstalledAsync().ConfigureAwait(false);
        if (!ttExists)
        {
            return new TestOutcome(DiagnosticTestStatus.Failure,
                "Бинарник trusttunnel_client не найден в стандартных путях и в PATH.",
                "Установите клиент через вкладку «Установщик» либо укажите путь к бинарнику в настройках.");
        }
        var ttVersion = await _vpnService.GetBinaryVersionAsync().ConfigureAwait(false);
        var ttVersionText = ttVersion is null ? "Бинарник найден, версия недоступна." : $"Бинарник найден. Версия: {ttVersion}";
        return new TestOutcome(DiagnosticTestStatus.Success, ttVersionText);
    }

    /// <summary>
    /// A missing active profile is a Warning, not a Failure; a missing file or invalid content on
    /// disk is a Failure whose message lists each validator error.
    /// </summary>
    private async Task<TestOutcome> TestConfigValidationAsync(CancellationToken ct)
    {
        // ActiveConfig is read once into a local so the null check and the later uses of
        // config.Name see the same instance.
        var config = ActiveConfig;
        if (config is null)
        {
            // Chooses between two cases: no profile selected at all (localized text), or a name is
            // selected but ActiveConfig came back null, meaning it failed to load.
            var message = string.IsNullOrWhiteSpace(SelectedProfileName)
                ? Loc.Get("diagnostics_no_active_config")
                : $"Выбран профиль: {SelectedProfileName}, но его не удалось загрузить.";
            return new TestOutcome(DiagnosticTestStatus.Warning, message,
                "Выберите активный профиль на вкладке «Панель».");
        }

        if (_settingsService.Current.ActiveProtocol == VpnProtocol.AmneziaWG)
        {
            // The .conf path is derived from the profile name by the AmneziaWG repository, so it
            // can differ from the path _configRepository would give for the same name.
            var awgRepo = _serviceProvider.GetRequiredService<IAmneziaWgConfigRepository>();
            var path = awgRepo.GetConfigFilePath(config.Name);
            // Checking existence first lets a missing file be reported with its path instead of
            // reaching the validator.
            if (!File.Exists(path))
            {
                return new TestOutcome(DiagnosticTestStatus.Failure,
                    $"Файл .conf не найден: {path}",
                    "Сохраните профиль повторно или пересоздайте его.");
            }

            var awgService = _serviceProvider.GetRequiredService<IAmneziaWgService>();
            var awgResult = await awgService.ValidateConfigAsync(path, ct).ConfigureAwait(false);
            if (awgResult.IsValid)
            {
                return new TestOutcome(DiagnosticTestStatus.Success, $"Конфиг AmneziaWG валиден: {path}");
            }

            // Each error becomes a bulleted line under a header; TrimEnd below drops the trailing
            // newline that AppendLine leaves after the last bullet.
            var awgErrors = new StringBuilder();
            awgErrors.AppendLine("Ошибки валидации .conf:");
            foreach (var error in awgResult.Errors)
            {
                awgErrors.AppendLine($"  • {error}");
            }
            return new TestOutcome(DiagnosticTestStatus.Failure,
                awgErrors.ToString().TrimEnd(),
                "Откройте профиль в редакторе и заполните все обязательные поля (PrivateKey, Address, PublicKey, Endpoint).");
        }

        // Same flow as the AmneziaWG branch: resolve the path, check that it exists, validate,
        // then list the errors.
        var ttPath = _configRepository.GetConfigFilePath(config.Name);
        if (!File.Exists(ttPath))
        {
            return new TestOutcome(DiagnosticTestStatus.Failure,
                $"Файл профиля не найден: {ttPath}",
                "Сохраните профиль повторно или пересоздайте его.");
        }

        // The cancellation token is passed through, so cancelling the run can stop validation.
        var result = await _vpnService.ValidateConfigAsync(ttPath, ct).ConfigureAwait(false);
        if (result.IsValid)
        {
            return new TestOutcome(DiagnosticTestStatus.Success, $"Конфиг валиден: {ttPath}");
        }

        // An invalid result with an empty Errors list still yields Failure, with only the header
        // line as the message.
        var sb = new StringBuilder();
        sb.AppendLine("Ошибки валидации:");
        foreach (var error in result.Errors)
        {
            sb.AppendLine($"  • {error}");
        }

        return new TestOutcome(DiagnosticTestStatus.Failure,
            sb.ToString().TrimEnd(),
            "Откройте профиль в редакторе и устраните ошибки TOML.");
    }

    /// <summary>
    /// Probes plain internet access in a fixed order: HTTP probe, public IP query, then two TCP
    /// probes. Every probe runs and is added to the report whatever the earlier results were. The
    /// status is then chosen in priority order: HTTP success, then any TCP success, then Failure.
    /// </summary>
    private async Task<TestOutcome> TestInternetDirectAsync(CancellationToken ct)
    {
        var context = _diagnosticContext;
        var sb = new StringBuilder();
        // When a tunnel was already up before the run, these probes may have gone through it, so
        // the report opens with that caveat.
        if (context?.DirectChecksMayUseExistingTunnel == true)
        {
            sb.AppendLine("VPN был активен до старта диагностики: прямой тест мог пройти через уже поднятый туннель.");
            sb.AppendLine();
        }

        // The HTTP probe alone decides Success; the public IP and TCP results only add detail or
        // pick between Warning and Failure.
        var http = await ProbeHttpAsync(HttpClient, ct).ConfigureAwait(false);
        sb.AppendLine(http.RawOutput);

        // A successful public IP lookup is stored on the run context under DirectPublicIp; a
        // failed lookup leaves the previous context value untouched.
        var publicIp = await QueryPublicIpAsync(HttpClient, ct).ConfigureAwait(false);
        sb.AppendLine();
        sb.AppendLine(publicIp.RawOutput);
        if (publicIp.Success && context is not null)
        {
            context.DirectPublicIp = publicIp.Ip;
        }

        // The boolean results of TryParseEndpoint are ignored here, so whatever host and port
        // values come out are passed straight to the probes.
        TryParseEndpoint(_connectivityOptions.TcpProbePrimary, out var primaryHost, out var primaryPort);
        TryParseEndpoint(_connectivityOptions.TcpProbeSecondary, out var secondaryHost, out var secondaryPort);
        // The two TCP probes run one after the other with 4 s each, so they can add up to about 8
        // s to this check.
        var tcpPrimary = await ProbeTcpAsync(primaryHost, primaryPort, TimeSpan.FromSeconds(4), ct).ConfigureAwait(false);
        var tcpSecondary = await ProbeTcpAsync(secondaryHost, secondaryPort, TimeSpan.FromSeconds(4), ct).ConfigureAwait(false);
        sb.AppendLine();
        sb.AppendLine("TCP fallback:");
        sb.AppendLine("  " + tcpPrimary.RawOutput);
        sb.AppendLine("  " + tcpSecondary.RawOutput);

        // HTTP success becomes Warning, with a rerun-without-VPN hint, when the run context flags
        // an existing tunnel, and Success otherwise.
        if (http.Success)
        {
            return new TestOutcome(
                context?.DirectChecksMayUseExistingTunnel == true
                    ? DiagnosticTestStatus.Warning
                    : DiagnosticTestStatus.Success,
                sb.ToString().TrimEnd(),
                context?.DirectChecksMayUseExistingTunnel == true
                    ? "Для чистого сравнения «без TT» запустите диагностику при отключённом VPN."
                    : null);
        }

        // HTTP failed but at least one TCP target connected, which points at DNS, a proxy or HTTPS
        // filtering rather than a missing route.
        if (tcpPrimary.Success || tcpSecondary.Success)
        {
            return new TestOutcome(DiagnosticTestStatus.Warning,
                sb.ToString().TrimEnd(),
                "TCP до публичных адресов проходит, но HTTP-проверка не ответила. Проверьте DNS, прокси или фильтрацию HTTPS.");
        }

        // Neither HTTP nor either TCP probe succeeded, so no basic connectivity is confirmed.
        return new TestOutcome(DiagnosticTestStatus.Failure,
            sb.ToString().TrimEnd(),
            "Нет подтверждённого доступа в интернет без TrustTunnel. Сначала восстановите базовую сеть.");
    }

    /// <summary>
    /// Resolves the host part of the active profile's Endpoint and reports how many addresses came
    /// back and how long resolution took.
    /// </summary>
    private async Task<TestOutcome> TestDnsResolutionAsync(CancellationToken ct)
    {
        // A null ActiveConfig or Endpoint reaches TryParseEndpoint as null; when parsing fails,
        // the check is a Warning rather than an error.
        var endpointValue = ActiveConfig?.Endpoint;
        if (!TryParseEndpoint(endpointValue, out var host, out _))
        {
            return new TestOutcome(DiagnosticTestStatus.Warning,
                "Эндпоинт не указан в активном профиле.",
                "Проверьте поле Endpoint в настройках профиля.");
        }

        try
        {
            // The stopwatch wraps only the DNS call, so the reported milliseconds exclude building
            // the outcome.
            var sw = Stopwatch.StartNew();
            var addresses = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
            sw.Stop();
            if (addresses.Length == 0)
            {
                return new TestOutcome(DiagnosticTestStatus.Failure,
                    $"DNS-резолвинг {host} вернул пустой список.",
                    "Проверьте доступность DNS-серверов.");
            }

            var sample = string.Join(", ", addresses.Select(static a => a.ToString()));
            return new TestOutcome(DiagnosticTestStatus.Success,
                $"Адреса ({addresses.Length}) за {sw.ElapsedMilliseconds} мс: {sample}");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so a user abort is not recorded as a DNS failure by the
            // general catch below.
            throw;
        }
        catch (Exception ex)
        {
            // Any other resolver exception, such as an unknown host, becomes a Failure that shows
            // the exception message.
            return new TestOutcome(DiagnosticTestStatus.Failure,
                $"Не удалось разрешить {host}: {ex.Message}",
                "Проверьте DNS и сетевое подключение.");
        }
    }

    /// <summary>
    /// Checks that the endpoint is reachable. AmneziaWG profiles get an ICMP ping, where every
    /// failure is only a Warning; other protocols get a 5 s TCP connect, where failure is a
    /// Failure.
    /// </summary>
    private async Task<TestOutcome> TestTcpConnectivityAsync(CancellationToken ct)
    {
        var endpointValue = ActiveConfig?.Endpoint;
        if (!TryParseEndpoint(endpointValue, out var host, out var port))
        {
            return new TestOutcome(DiagnosticTestStatus.Warning,
                "Эндпоинт не указан в активном профиле.");
        }

        // Every exception in this branch, including ping errors, is turned into a Warning so that
        // a blocked ICMP path does not fail the run.
        if (_settingsService.Current.ActiveProtocol == VpnProtocol.AmneziaWG)
        {
            // UDP probing is not reliable because WireGuard does not respond to arbitrary UDP.
            // Use ICMP ping instead — if the host is reachable via ping, it is likely up,
            // but ICMP may be blocked, so treat failure as Warning, not Error.
            try
            {
                using var ping = new Ping();
                // A fixed 3000 ms timeout is used; the port is reported in the message but never
                // probed.
                var reply = await ping.SendPingAsync(host, 3000).ConfigureAwait(false);
                if (reply.Status == IPStatus.Success)
                {
                    return new TestOutcome(
                        DiagnosticTestStatus.Success,
                        $"Хост {host} отвечает на ICMP (RTT={reply.RoundtripTime}мс). " +
                        $"UDP-порт {port} не проверяется — WireGuard сервер не отвечает на незапрошенные UDP-пакеты.");
                }
                return new TestOutcome(
                    DiagnosticTestStatus.Warning,
                    $"Хост {host} не отвечает на ICMP (статус: {reply.Status}). " +
                    "Это нормально если ICMP заблокирован — AmneziaWG использует UDP.",
                    "ICMP может быть заблокирован фаерволом. Реальная проверка UDP произойдёт при подключении.");
            }
            catch (Exception ex)
            {
                // Also catches exceptions raised for hosts that cannot be resolved, still as a
                // Warning.
                return new TestOutcome(DiagnosticTestStatus.Warning,
                    $"Не удалось пропинговать {host}: {ex.Message}",
                    "ICMP может быть заблокирован. AmneziaWG использует UDP — реальная проверка при подключении.");
            }
        }

        // The host and port come from the profile's Endpoint, unlike the fixed probe targets used
        // by TestInternetDirectAsync.
        var result = await ProbeTcpAsync(host, port, TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
        var raw = result.RawOutput;
        // The tunnel caveat is appended to the raw output whether the connect succeeded or not.
        if (_diagnosticContext?.DirectChecksMayUseExistingTunnel == true)
        {
            raw += "\nVPN был активен до старта диагностики: маршрут к endpoint мог быть уже изменён текущим туннелем.";
        }

        if (result.Success)
        {
            return new TestOutcome(DiagnosticTestStatus.Success, raw);
        }

        return new TestOutcome(
            DiagnosticTestStatus.Failure,
            raw,
            "Эндпоинт недоступен по TCP без TrustTunnel. Проверьте сеть, фаервол, порт и корректность host:port.");
    }

    /// <summary>
    /// Sends 20 ICMP echoes 500 ms apart and grades loss, jitter and latency. Full loss, or loss
    /// above 5%, is a Failure. Loss above 1%, jitter above 50 ms, average above 250 ms or maximum
    /// above 600 ms is a Warning. Anything below all of these is Success.
    /// </summary>
    private async Task<TestOutcome> TestStabilityAsync(CancellationToken ct)
    {
        var endpointValue = ActiveConfig?.Endpoint;
        if (!TryParseEndpoint(endpointValue, out var host, out _))
        {
            return new TestOutcome(DiagnosticTestStatus.Warning,
                "Эндпоинт не указан — тест стабильности пропущен.");
        }

        // At 500 ms spacing, 20 packets take about 10 s, plus up to 2 s of wait for the last
        // reply.
        const int PingCount = 20;
        const int IntervalMs = 500;
        const int PerPacketTimeoutMs = 2000;

        try
        {
            // On Linux the system `ping` binary is used and its summary output is parsed.
            PingStats stats;
            // The system ping binary is only tried on Linux; PingStabilityLinuxAsync itself falls
            // back to the managed loop when no binary is found.
            if (OperatingSystem.IsLinux())
            {
                stats = await PingStabilityLinuxAsync(host, PingCount, IntervalMs, PerPacketTimeoutMs, ct).ConfigureAwait(false);
            }
            else
            {
                // Managed Ping fallback for non-Linux targets.
                stats = await PingStabilityManagedAsync(host, PingCount, IntervalMs, PerPacketTimeoutMs, ct).ConfigureAwait(false);
            }

            // SentCount is zero only when nothing was sent; with count 20 the managed loop always
            // reports 20, so this mostly covers parsed output that reports zero transmitted.
            if (stats.SentCount == 0)
            {
                return new TestOutcome(DiagnosticTestStatus.Warning,
                    "Не удалось отправить ни одного ICMP-пакета.",
                    "Возможно, в системе нет привилегий на Ping.");
            }

            var lossPercent = stats.PacketLossPercent;
            string? advice = null;
            DiagnosticTestStatus status;

            // All packets lost is checked before the loss percentage, so it gets its own advice
            // text even though the loss is also above 5%.
            if (stats.ReceivedCount == 0)
            {
                status = DiagnosticTestStatus.Failure;
                advice = "Все пакеты потеряны. Эндпоинт недоступен или ICMP заблокирован на маршруте.";
            }
            else if (lossPercent > 5)
            {
                // Loss strictly above 5% is a Failure; a loss of exactly 5% falls through to the
                // Warning test, since 5 is above 1.
                status = DiagnosticTestStatus.Failure;
                advice = "Высокие потери пакетов. Проверьте сеть (Wi-Fi, кабель, провайдер).";
            }
            else if (lossPercent > 1 || stats.JitterMs > 50 || stats.AvgMs > 250 || stats.MaxMs > 600)
            {
                // Example: loss 0%, jitter 20 ms, average 80 ms, maximum 700 ms gives Warning
                // because the maximum exceeds 600; the advice is the delay text because the jitter
                // is not above 50.
                status = DiagnosticTestStatus.Warning;
                advice = stats.JitterMs > 50
                    ? "Высокий джиттер — канал нестабилен (слабый Wi-Fi или перегрузка)."
                    : "Заметные задержки или потери. Канал рабочий, но может деградировать под нагрузкой.";
            }
            else
            {
                status = DiagnosticTestStatus.Success;
            }

            // The jitter line is labelled mdev, but on the managed path the value is the mean
            // absolute deviation computed in PingStabilityManagedAsync.
            var report = new StringBuilder()
                .AppendLine($"Хост: {host} ({PingCount} пакетов, интервал {IntervalMs} мс)")
                .AppendLine($"Отправлено: {stats.SentCount}, получено: {stats.ReceivedCount}, потери: {lossPercent:F1}%")
                .AppendLine($"RTT min/avg/max: {stats.MinMs:F1} / {stats.AvgMs:F1} / {stats.MaxMs:F1} мс")
                .Append($"Джиттер (mdev): {stats.JitterMs:F1} мс")
                .ToString();

            return new TestOutcome(status, report, advice);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Errors other than cancellation, such as a failed process start or a ping failure
            // outside PingException, become a Warning.
            return new TestOutcome(DiagnosticTestStatus.Warning,
                $"Тест стабильности не выполнен: {ex.Message}",
                "Возможно, ICMP недоступен в этой системе.");
        }
    }

    /// <summary>
    /// Runs the system ping with count, interval and per-packet timeout arguments, waits for it to
    /// exit, and parses its summary; if neither known path exists, it uses the managed loop.
    /// </summary>
    private static async Task<PingStats> PingStabilityLinuxAsync(
        string host,
        int count,
        int intervalMs,
        int perPacketTimeoutMs,
        CancellationToken ct)
    {
        // `-i` takes fractional seconds, `-W` an integer number of seconds.
        var pingPath = new[] { "/bin/ping", "/usr/bin/ping" }.FirstOrDefault(File.Exists);
        // Neither /bin/ping nor /usr/bin/ping exists, so the same parameters go to the managed
        // Ping loop.
        if (pingPath is null)
        {
            return await PingStabilityManagedAsync(host, count, intervalMs, perPacketTimeoutMs, ct).ConfigureAwait(false);
        }

        // The interval is formatted with the invariant culture so the decimal separator is always
        // a dot: 500 ms gives "0.5" and 200 ms gives "0.2".
        var intervalSeconds = (intervalMs / 1000.0).ToString("0.0##", System.Globalization.CultureInfo.InvariantCulture);
        // Rounds up to whole seconds with a floor of 1: 2000 ms gives "2", 2500 ms gives "3", and
        // 300 ms gives "1" instead of "0".
        var timeoutSeconds = Math.Max(1, (int)Math.Ceiling(perPacketTimeoutMs / 1000.0))
            .ToString(System.Globalization.CultureInfo.InvariantCulture);

        var startInfo = new ProcessStartInfo
        {
            FileName = pingPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each argument separately, so a host value is not split or
        // reinterpreted as more arguments.
        startInfo.ArgumentList.Add("-c");
        startInfo.ArgumentList.Add(count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add("-i");
        startInfo.ArgumentList.Add(intervalSeconds);
        startInfo.ArgumentList.Add("-W");
        startInfo.ArgumentList.Add(timeoutSeconds);
        startInfo.ArgumentList.Add(host);

        // Process.Start can return null, and that case is turned into an exception, which
        // TestStabilityAsync reports as a Warning.
        using var proc = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Не удалось запустить /bin/ping.");

        // Standard output is read from the start so the pipe keeps draining while ping runs,
        // instead of being read only after exit.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
        try
        {
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // When cancelled, the ping process and its children are killed before the cancellation
            // is rethrown; errors from the kill are swallowed so they do not replace it.
            try { proc.Kill(entireProcessTree: true); } catch { /* ignore */ }
            throw;
        }

        // After a normal exit, the read task completes with the full output, including the summary
        // lines that ParsePingOutput needs.
        var stdout = await stdoutTask.ConfigureAwait(false);
        return ParsePingOutput(stdout, count);
    }

    /// <summary>
    /// Turns ping summary text into PingStats. For example, "20 packets transmitted, 18 received"
    /// with "rtt min/avg/max/mdev = 1.2/5.6/9.0/0.3 ms" gives sent 20, received 18, min 1.2, avg
    /// 5.6, max 9.0 and mdev 0.3.
    /// </summary>
    internal static PingStats ParsePingOutput(string output, int expectedSent)
    {
        // GNU iputils summary:
        //   20 packets transmitted, 20 received, 0% packet loss, time 9573ms
        //   rtt min/avg/max/mdev = 1.234/5.678/9.012/0.345 ms
        //
        // The rtt tail can be `min/avg/max/mdev` or `min/avg/max/stddev` depending on
        // the implementation; we accept both.
        var packetLine = Regex.Match(
            output,
            @"(\d+)\s+packets? transmitted,\s*(\d+)\s+received",
            RegexOptions.IgnoreCase);
        // Without a matching packet line, sent falls back to the expected count and received to
        // zero, so TestStabilityAsync reports total loss.
        var sent = packetLine.Success ? int.Parse(packetLine.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : expectedSent;
        // The group text holds only digits, so int.Parse throws only on a value too large for an
        // int.
        var received = packetLine.Success ? int.Parse(packetLine.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;

        var rttLine = Regex.Match(
            output,
            @"rtt\s+min/avg/max/(?:mdev|stddev)\s*=\s*([\d.]+)/([\d.]+)/([\d.]+)/([\d.]+)\s*ms",
            RegexOptions.IgnoreCase);

        // Without a matching rtt line, all four timings stay zero while the packet counts are
        // kept.
        double min = 0, avg = 0, max = 0, mdev = 0;
        if (rttLine.Success)
        {
            min = double.Parse(rttLine.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            avg = double.Parse(rttLine.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
            max = double.Parse(rttLine.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
            mdev = double.Parse(rttLine.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        return new PingStats(sent, received, min, avg, max, mdev);
    }

    /// <summary>
    /// Sends count pings one after another, waiting intervalMs between them (none before the
    /// first), and collects round-trip times only from successful replies.
    /// </summary>
    private static async Task<PingStats> PingStabilityManagedAsync(
        string host,
        int count,
        int intervalMs,
        int perPacketTimeoutMs,
        CancellationToken ct)
    {
        using var ping = new Ping();
        // Holds only successful round-trip times; their count becomes ReceivedCount.
        var rtts = new List<long>(count);
        var sent = 0;

        for (var i = 0; i < count; i++)
        {
            ct.ThrowIfCancellationRequested();

            // Skipping the delay before the first packet means n packets need n − 1 pauses.
            if (i > 0)
            {
                await Task.Delay(intervalMs, ct).ConfigureAwait(false);
            }

            // sent is counted before the attempt, so timeouts and PingException losses still count
            // as sent.
            sent++;
            try
            {
                // WaitAsync lets cancellation stop the wait for the current reply without waiting
                // out the per-packet timeout.
                var reply = await ping
                    .SendPingAsync(host, TimeSpan.FromMilliseconds(perPacketTimeoutMs))
                    .WaitAsync(ct)
                    .ConfigureAwait(false);
                if (reply.Status == IPStatus.Success)
                {
                    rtts.Add(reply.RoundtripTime);
                }
            }
            catch (PingException)
            {
                // packet lost — no RTT recorded
            }
        }

        // With no replies at all, every timing is reported as zero.
        if (rtts.Count == 0)
        {
            return new PingStats(sent, 0, 0, 0, 0, 0);
        }

        var min = rtts.Min();
        var max = rtts.Max();
        var avg = rtts.Average();
        // Jitter here is the mean absolute deviation from the average: RTTs 10, 20 and 30 give avg
        // 20 and jitter (10 + 0 + 10) / 3 ≈ 6.7.
        var jitter = rtts.Select(r => Math.Abs(r - avg)).Average();

        return new PingStats(sent, rtts.Count, min, avg, max, jitter);
    }

    /// <summary>
    /// Reads the last 400 lines of the client log and returns a summary and advice for the first
    /// pattern found, in this priority: authorization refusal, unexpected protocol, TLS start
    /// together with ping timeouts, then timeouts alone. If none match, both fields are null.
    /// </summary>
    private static TrustTunnelFailureAnalysis AnalyzeTrustTunnelFailureLog(DiagnosticRunContext? context)
    {
        // A null context or missing log file yields an empty analysis rather than an error.
        if (context is null || !File.Exists(context.TrustTunnelLogPath))
        {
            return new TrustTunnelFailureAnalysis(null, null);
        }

        List<string> lines;
        try
        {
            // Only the tail is kept, so older lines from earlier sessions in the same file are
            // left out of the counts.
            lines = File.ReadLines(context.TrustTunnelLogPath)
                .TakeLast(400)
                .ToList();
        }
        catch
        {
            return new TrustTunnelFailureAnalysis(null, null);
        }

        // The last line that parses as an interface description wins; if none parses,
        // outboundInterface is null and the summaries omit that line.
        var outboundInterface = lines
            .Select(TryParseOutboundInterface)
            .Where(static value => value is not null)
            .LastOrDefault();

        // Each counter counts matching lines, not occurrences, and compares case-insensitively.
        var tlsStarts = lines.Count(static line =>
            line.Contains("Starting TLS handshake", StringComparison.OrdinalIgnoreCase));
        var timeouts = lines.Count(static line =>
            line.Contains("PING on_timer", StringComparison.OrdinalIgnoreCase)
            && line.Contains("Timed out", StringComparison.OrdinalIgnoreCase));
        var unexpectedProtocol = lines.Count(static line =>
            line.Contains("Unexpected protocol", StringComparison.OrdinalIgnoreCase));
        var authorizationRequired = lines.Count(static line =>
            line.Contains("Authorization Required", StringComparison.OrdinalIgnoreCase)
            || line.Contains("HTTP/2.0 407", StringComparison.OrdinalIgnoreCase));

        // An authorization refusal takes precedence over every other pattern, even when timeouts
        // also appear in the same tail.
        if (authorizationRequired > 0)
        {
            var summary = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(outboundInterface))
            {
                summary.AppendLine($"Исходящий интерфейс TrustTunnel: {outboundInterface}.");
            }

            var endpointLine = lines.LastOrDefault(static line =>
                line.Contains("Using endpoint", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(endpointLine))
            {
                summary.AppendLine(ExtractDiagnosticTrustTunnelPayload(endpointLine));
            }

            summary.AppendLine($"TLS/HTTP2 до TrustTunnel endpoint установлен, но сервер вернул `Authorization Required` {authorizationRequired} раз.");
            summary.Append("Gateway и TT endpoint уже сработали; отказ находится на авторизации SOCKS5 Egress.");

            return new TrustTunnelFailureAnalysis(
                summary.ToString(),
                "Проверьте `talletia-core-egress`: есть ли активные credentials для логина из профиля, совпадает ли пароль после ротации, не истекла ли подписка и не исчерпан ли лимит. В логах Egress ищите причину отказа авторизации (`CacheEmpty`, `UnknownLogin`, `InvalidPassword`, `Expired`, `TrafficLimitExceeded` и похожие).");
        }

        // Reached only when no authorization refusal was found; it uses the same interface and
        // endpoint lines as the branch above.
        if (unexpectedProtocol > 0)
        {
            var summary = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(outboundInterface))
            {
                summary.AppendLine($"Исходящий интерфейс TrustTunnel: {outboundInterface}.");
            }

            var endpointLine = lines.LastOrDefault(static line =>
                line.Contains("Using endpoint", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(endpointLine))
            {
                summary.AppendLine(ExtractDiagnosticTrustTunnelPayload(endpointLine));
            }

            summary.AppendLine($"TLS до endpoint установлен, но сервер выбрал не HTTP/2: `Unexpected protocol` {unexpectedProtocol} раз.");
            summary.Append("Чаще всего это означает, что Gateway отправил marked ClientHello в cover-ветку из-за `no_marker_match`.");

            return new TrustTunnelFailureAnalysis(
                summary.ToString(),
                "Сверьте `client_random` активного TOML-профиля с TLS Prefix в настройках TT Gateway/Core. В логах Gateway ищите `h2 ClientHello has no marker match` за время теста; после смены TLS Prefix нужно перегенерировать профиль.");
        }

        // Needs both at least one TLS handshake start and at least one ping timeout; timeouts
        // without any TLS start fall to the next branch.
        if (tlsStarts > 0 && timeouts > 0)
        {
            var summary = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(outboundInterface))
            {
                summary.AppendLine($"Исходящий интерфейс TrustTunnel: {outboundInterface}.");
            }

            summary.AppendLine($"TCP до endpoint установлен, TLS/TT handshake стартовал {tlsStarts} раз.");
            summary.AppendLine($"Ответ TrustTunnel endpoint не получен: pinger timeout {timeouts} раз.");
            summary.Append("Это уже не DNS/TCP-доступность клиента и не выбор Radmin/виртуального интерфейса.");

            return new TrustTunnelFailureAnalysis(
                summary.ToString(),
                "Проверьте серверные логи TT Gateway и tt-shared за время теста: при `marker_match` смотреть `talletia-plugin-tt-shared`/`trusttunnel_endpoint`, при `no_marker_match` сверить TLS Random и активный marker.");
        }

        // Timeouts with no TLS start line in the tail.
        if (timeouts > 0)
        {
            var summary = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(outboundInterface))
            {
                summary.AppendLine($"Исходящий интерфейс TrustTunnel: {outboundInterface}.");
            }

            summary.Append("TrustTunnel pinger получил timeout до завершения TLS/TT handshake.");
            return new TrustTunnelFailureAnalysis(
                summary.ToString(),
                "Проверьте outbound interface, локальный firewall/провайдера и доступность endpoint по TCP/TLS.");
        }

        // No known pattern in the tail, so both summary and advice are null.
        return new TrustTunnelFailureAnalysis(null, null);
    }

    /// <summary>
    /// Returns the text after the first "TrustTunnel:" marker, found case-insensitively and
    /// trimmed, or the whole trimmed line if the marker is absent.
    /// </summary>
    private static string ExtractDiagnosticTrustTunnelPayload(string line)
    {
        var tokenIndex = line.IndexOf("TrustTunnel:", StringComparison.OrdinalIgnoreCase);
        if (tokenIndex < 0)
        {
            return line.Trim();
        }

        // The slice starts right after the marker, so "x TrustTunnel:  Using endpoint e" gives
        // "Using endpoint e".
        return line[(tokenIndex + "TrustTunnel:".Length)..].Trim();
    }

    /// <summary>
    /// Extracts an interface name and index from a log line, or returns null when the line does not
    /// match that pattern.
    /// </summary>
    private static string? TryParseOutboundInterface(string line)
    {
        var match = Regex.Match(
            line,
            @"Interface name\s+(?<name>\S+)\s+with index\s+(?<index>\d+)",
            RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return null;
        }

        // For example, "Interface name eth0 with index 3" becomes "eth0 / ifIndex 3".
        return $"{match.Groups["name"].Value} / ifIndex {match.Groups["index"].Value}";
    }
}
