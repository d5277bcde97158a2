using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using TalleTia.App.Services;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Common;
using TalleTia.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TalleTia.App.ViewModels.Diagnostics;

public sealed partial class DiagnosticsViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Shared by the direct probes and the server API check. A stage that must not reuse pooled
    /// connections passes its own client instead.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// The server report covers the whole run window and can be large, hence the longer timeout.
    /// </summary>
    private static readonly HttpClient ServerDiagnosticsHttpClient = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// How long a fresh TrustTunnel session must stay Connected before the probe stage passes.
    /// </summary>
    private static readonly TimeSpan TrustTunnelPostConnectStabilityWindow = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Web defaults give the camelCase names the server API uses. Relaxed escaping keeps Cyrillic
    /// report text as UTF-8 (two bytes a letter) instead of six-byte \u escapes, which also keeps
    /// the upload further from its size cap.
    /// </summary>
    private static readonly JsonSerializerOptions ServerApiJsonOptions = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// DF payload sizes for the MTU stage, largest first. With the 28-byte IPv4+ICMP header they
    /// stand for path MTUs of 1500, 1428 and 1308.
    /// </summary>
    private static readonly int[] MtuPayloadSizes = [1472, 1400, 1280];

    private readonly record struct TestOutcome(
        DiagnosticTestStatus Status,
        string RawOutput,
        string? Recommendation = null);

    internal readonly record struct PingStats(
        int SentCount,
        int ReceivedCount,
        double MinMs,
        double AvgMs,
        double MaxMs,
        double JitterMs)
    {
        /// <summary>
        /// Zero sent gives 0 rather than a division by zero; callers check SentCount first.
        /// </summary>
        public double PacketLossPercent => SentCount == 0 ? 0 : 100.0 * (SentCount - ReceivedCount) / SentCount;
    }

    /// <summary>
    /// Both null when the log matched no known failure pattern.
    /// </summary>
    private readonly record struct TrustTunnelFailureAnalysis(
        string? RawOutput,
        string? Recommendation);

    private readonly partial record struct ServerDiagnosticsSummary(
        string GeneratedAt,
        string WindowFromUtc,
        string WindowToUtc,
        int AuditLogCount,
        int RequestLogCount,
        int ConnectionLogCount,
        int ServerMetricCount,
        int ContainerLogCount,
        int SuccessfulContainerLogCount,
        int DiagnosticErrorCount,
        string[] DiagnosticErrorLines,
        GatewayPreludeSummary GatewayPrelude,
        ContainerRuntimeSignalSummary ContainerSignals);

    public void Dispose()
    {
        Loc.LanguageChanged -= OnLanguageChanged;

        var cts = _runCts;
        _runCts = null;
        if (cts is not null)
        {
            // The running command disposes its own source too; a second Dispose is harmless, and a
            // Cancel on an already disposed source is swallowed.
            try { cts.Cancel(); } catch { /* ignore */ }
            cts.Dispose();
        }

        StopDiagnosticLogCapture();
    }

    private void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(RunConnectionDiagnosticsLabel));
        OnPropertyChanged(nameof(ValidateServerApiLabel));
        OnPropertyChanged(nameof(CancelLabel));
        OnPropertyChanged(nameof(ExportReportLabel));
        OnPropertyChanged(nameof(ServerDiagnosticsApiUrlLabel));
        OnPropertyChanged(nameof(ServerDiagnosticsTokenLabel));
        OnPropertyChanged(nameof(ServerDiagnosticsApiUrlHint));
        OnPropertyChanged(nameof(ServerDiagnosticsTokenHint));
        OnPropertyChanged(nameof(VerdictLabel));
        OnPropertyChanged(nameof(RecommendationsLabel));
        OnPropertyChanged(nameof(ProgressLabel));
        OnPropertyChanged(nameof(RawOutputLabel));
        OnPropertyChanged(nameof(NoActiveConfigLabel));
        OnPropertyChanged(nameof(DetailsLabel));
        OnPropertyChanged(nameof(VerdictText));
        OnPropertyChanged(nameof(SelectedProfileText));

        foreach (var test in Tests)
            test.NotifyLocalizedChanged();
    }

    /// <summary>
    /// ActiveConfigPath holds the profile name, not a file path.
    /// </summary>
    private string? ResolveSelectedProfileName()
    {
        var name = _settingsService.Current.ActiveConfigPath;
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    /// <summary>
    /// Also run by the view each time the page is shown, so the header names the active profile.
    /// A running diagnostics keeps the profile it started with, since its stages read ActiveConfig.
    /// </summary>
    internal async Task RefreshActiveConfigAsync()
    {
        if (IsRunning)
            return;

        var name = ResolveSelectedProfileName();
        if (name != SelectedProfileName)
        {
            // The shown results belong to another profile: back to a fresh page, so Export cannot
            // head them with this one.
            BuildTests();
            Recommendations = new ObservableCollection<string>();
            OverallVerdict = DiagnosticTestStatus.Pending;
            CompletedCount = 0;
            _diagnosticContext = null;
            ExportReportCommand.NotifyCanExecuteChanged();
        }

        // Set before the config loads, so HasSelectedProfile can already be true from the name
        // alone.
        SelectedProfileName = name;
        try
        {
            // ConfigureAwait(true) so ActiveConfig is set on the UI context.
            ActiveConfig = await LoadActiveConfigAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh active config for diagnostics");
        }
    }

    /// <summary>
    /// Null when no profile is selected, the file is missing or it fails to load. The config stage
    /// tells those cases apart by SelectedProfileName.
    /// </summary>
    private async Task<VpnConfig?> LoadActiveConfigAsync(CancellationToken ct)
    {
        var name = ResolveSelectedProfileName();
        if (name is null)
            return null;

        try
        {
            if (_settingsService.Current.ActiveProtocol == VpnProtocol.AmneziaWG)
            {
                var awgRepository = _serviceProvider.GetRequiredService<IAmneziaWgConfigRepository>();
                var awgConfig = await awgRepository.LoadAsync(name, ct).ConfigureAwait(false);
                if (awgConfig is null)
                    return null;

                // The same shell config the Dashboard hands to the AmneziaWG service: name,
                // endpoint and protocol only.
                return new VpnConfig
                {
                    Name = awgConfig.Name,
                    Endpoint = awgConfig.Endpoint,
                    Protocol = VpnProtocol.AmneziaWG
                };
            }

            return await _configRepository.LoadAsync(name, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load active config {Name} for diagnostics", name);
            return null;
        }
    }

    private async Task RunSingleAsync(
        DiagnosticTestItem item,
        Func<CancellationToken, Task<TestOutcome>> runner,
        CancellationToken ct)
    {
        item.Reset();
        item.Status = DiagnosticTestStatus.Running;
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // ConfigureAwait(true): the item's observable properties are set right after.
            var outcome = await runner(ct).ConfigureAwait(true);
            item.Status = outcome.Status;
            item.RawOutput = outcome.RawOutput;
            item.Recommendation = outcome.Recommendation;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The stage does not stay Running after a cancel; the exception still ends the run.
            item.Status = DiagnosticTestStatus.Skipped;
            item.RawOutput = "Этап прерван: диагностика отменена.";
            throw;
        }
        catch (Exception ex)
        {
            // A timeout surfacing as OperationCanceledException without a user cancel lands here
            // too and counts as a failed stage.
            _logger.LogWarning(ex, "Diagnostic stage {Stage} failed", item.NameKey);
            item.Status = DiagnosticTestStatus.Failure;
            item.RawOutput = $"Этап завершился с ошибкой: {ex.Message}";
        }
        finally
        {
            item.Duration = stopwatch.Elapsed;
        }
    }

    /// <summary>
    /// Failure outranks Warning, which outranks Success. Pending, Running and Skipped stages do not
    /// count; with none left the verdict is Pending.
    /// </summary>
    internal void RecalculateVerdict()
    {
        var statuses = Tests
            .Select(t => t.Status)
            .Where(s => s is DiagnosticTestStatus.Success or DiagnosticTestStatus.Warning or DiagnosticTestStatus.Failure)
            .ToList();

        // A new collection rather than Clear/Add: HasRecommendations is only re-notified when the
        // property itself changes.
        Recommendations = new ObservableCollection<string>(Tests
            .Select(t => t.Recommendation)
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => r!.Trim())
            .Distinct(StringComparer.Ordinal));

        OverallVerdict = statuses.Contains(DiagnosticTestStatus.Failure) ? DiagnosticTestStatus.Failure
            : statuses.Contains(DiagnosticTestStatus.Warning) ? DiagnosticTestStatus.Warning
            : statuses.Count > 0 ? DiagnosticTestStatus.Success
            : DiagnosticTestStatus.Pending;
    }

    private IVpnProtocolService GetActiveProtocolService() =>
        _settingsService.Current.ActiveProtocol == VpnProtocol.AmneziaWG
            ? _serviceProvider.GetRequiredService<IAmneziaWgService>()
            : _vpnService;

    private void StartDiagnosticLogCapture(DiagnosticRunContext context)
    {
        StopDiagnosticLogCapture();
        var service = GetActiveProtocolService();

        // The callbacks run on the service's thread. A failed log write is swallowed there so it
        // cannot break the service's stream.
        _diagnosticLogSubscription = service.LogStream.Subscribe(entry =>
        {
            try { context.AppendTrustTunnelLine(entry.Message); }
            catch { /* ignore */ }
        });
        _diagnosticStateSubscription = service.StateStream.Subscribe(state =>
        {
            var error = string.IsNullOrWhiteSpace(state.ErrorMessage) ? "" : $": {state.ErrorMessage}";
            try { context.AppendTrustTunnelLine($"[STATE] {state.Status}{error}"); }
            catch { /* ignore */ }
        });
    }

    private void StopDiagnosticLogCapture()
    {
        _diagnosticLogSubscription?.Dispose();
        _diagnosticLogSubscription = null;
        _diagnosticStateSubscription?.Dispose();
        _diagnosticStateSubscription = null;
    }

    /// <summary>
    /// Only a connection the probe stage started is torn down; a session the user had before the
    /// run is left alone. Never throws, since it runs in the run's finally block.
    /// </summary>
    private async Task CleanupDiagnosticConnectionAsync()
    {
        var context = _diagnosticContext;
        if (context is null || !context.ConnectionOwnedByDiagnostics)
            return;

        try
        {
            context.AppendTrustTunnelLine("[DIAG] Отключение пробного подключения диагностики.");
            // Only the TrustTunnel path starts a probe connection, so its service is the owner.
            await _vpnService.DisconnectAsync().ConfigureAwait(true);
            context.ConnectionOwnedByDiagnostics = false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to disconnect the diagnostic TrustTunnel connection");
            try { context.AppendTrustTunnelLine($"[DIAG] Не удалось отключить пробное подключение: {ex.Message}"); }
            catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Sends the finished report to the diagnostics server. Every failure is only logged, since
    /// this runs in the run's finally block.
    /// </summary>
    private async Task SaveDiagnosticReportToServerAsync()
    {
        var context = _diagnosticContext;
        var token = ServerDiagnosticsToken.Trim();
        if (context is null || string.IsNullOrWhiteSpace(token))
            return;

        try
        {
            if (!TryBuildServerApiUri(ServerDiagnosticsApiUrl, "api/v1/diagnostics/reports", out var uri, out var uriError))
            {
                _logger.LogWarning("Diagnostic report not uploaded: {Error}", uriError);
                return;
            }

            var reportText = DiagnosticsReportBuilder.Build(ActiveConfig, SelectedProfileName, OverallVerdict, VerdictText, Tests, Recommendations, context);
            var serverReportJson = File.Exists(context.ServerDiagnosticsPath)
                ? await File.ReadAllTextAsync(context.ServerDiagnosticsPath).ConfigureAwait(true)
                : "";

            var request = new SaveDiagnosticReportRequest(
                DateTime.UtcNow,
                ActiveConfig?.Name ?? SelectedProfileName ?? "",
                ActiveConfig?.Endpoint ?? "",
                OverallVerdict.ToString(),
                VerdictText,
                reportText,
                serverReportJson);

            var body = JsonSerializer.SerializeToUtf8Bytes(request, ServerApiJsonOptions);
            if (body.LongLength > MaxServerReportUploadBytes)
            {
                _logger.LogWarning("Diagnostic report not uploaded: {Size} bytes exceeds {Limit}", body.LongLength, MaxServerReportUploadBytes);
                return;
            }

            using var message = new HttpRequestMessage(HttpMethod.Post, uri);
            message.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");
            message.Content = new ByteArrayContent(body);
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };

            using var response = await ServerDiagnosticsHttpClient.SendAsync(message).ConfigureAwait(true);
            var responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Diagnostic report upload failed: HTTP {Status} {Body}", (int)response.StatusCode, responseText);
                return;
            }

            var saved = JsonSerializer.Deserialize<SaveDiagnosticReportResponse>(responseText, ServerApiJsonOptions);
            context.UploadedReportId = saved.Id;
            context.UploadedReportAt = ToUtc(saved.CreatedAt).ToLocalTime();
            _logger.LogInformation("Diagnostic report uploaded as {Id}", saved.Id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to upload diagnostic report to the server");
        }
    }

    /// <summary>The same save picker as the Logs screen.</summary>
    private static Task<string?> PickSaveFileAsync(string suggestedName, string ext)
        => Logs.LogsViewModel.PickSaveFileAsync(suggestedName, ext);

    /// <summary>
    /// The routing and address tables as the OS tools print them. Null on platforms without a known
    /// tool set. Each command is capped at 5 s; a failure becomes a text line, not an exception.
    /// </summary>
    private static async Task<string?> CaptureSystemNetworkSnapshotAsync(CancellationToken ct)
    {
        (string FileName, string[] Arguments)[] commands;
        if (OperatingSystem.IsLinux())
            commands = [("ip", ["addr"]), ("ip", ["route"]), ("ip", ["rule"]), ("ip", ["-6", "route"])];
        else if (OperatingSystem.IsWindows())
            commands = [("ipconfig", ["/all"]), ("route", ["print"])];
        else if (OperatingSystem.IsMacOS())
            commands = [("ifconfig", []), ("netstat", ["-rn"])];
        else
            return null;

        var timeout = TimeSpan.FromSeconds(5);
        var parts = new List<string>();
        foreach (var (fileName, arguments) in commands)
            parts.Add(await DiagnosticProcessRunner.CaptureAsync(fileName, arguments, timeout, ct).ConfigureAwait(false));

        if (OperatingSystem.IsLinux())
        {
            const string resolvConfPath = "/etc/resolv.conf";
            try
            {
                var text = await File.ReadAllTextAsync(resolvConfPath, ct).ConfigureAwait(false);
                parts.Add($"$ cat {resolvConfPath}{Environment.NewLine}{text.TrimEnd()}");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                parts.Add($"{resolvConfPath}: {ex.Message}");
            }
        }

        return string.Join(Environment.NewLine + Environment.NewLine, parts);
    }

    private static string FormatList(IEnumerable<string> values)
    {
        var items = values.ToList();
        return items.Count == 0 ? "—" : string.Join(", ", items);
    }

    private static bool HasDefaultGateway(NetworkInterface networkInterface) =>
        OutboundNetworkInterfaceSelector.HasDefaultGateway(networkInterface);

    /// <summary>
    /// Blank parts are dropped; null when nothing is left.
    /// </summary>
    private static string? JoinRecommendations(params string?[] parts)
    {
        var present = parts.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        return present.Count == 0 ? null : string.Join("\n", present);
    }

    private Task<TestOutcome> TestDiagnosticTrustTunnelConnectionAsync(CancellationToken ct) =>
        TestProbeConnectionAsync(ct);

    private async Task<TestOutcome> TestTunnelInternetAsync(CancellationToken ct)
    {
        var context = _diagnosticContext;
        var state = GetActiveProtocolService().CurrentState;
        if (state.Status != VpnStatus.Connected)
        {
            return new TestOutcome(DiagnosticTestStatus.Skipped,
                $"VPN не подключён (состояние: {state.Status}) — проверка интернета через туннель пропущена.");
        }

        // A fresh client: pooled connections of the shared one were opened before the tunnel came
        // up and could keep going the direct way.
        using var tunnelClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        var sb = new StringBuilder();
        var http = await ProbeHttpAsync(tunnelClient, ct).ConfigureAwait(false);
        sb.AppendLine(http.RawOutput);

        var publicIp = await QueryPublicIpAsync(tunnelClient, ct).ConfigureAwait(false);
        sb.AppendLine();
        sb.Append(publicIp.RawOutput);
        if (publicIp.Success && context is not null)
        {
            context.TunnelPublicIp = publicIp.Ip;
        }

        if (http.Success && publicIp.Success)
            return new TestOutcome(DiagnosticTestStatus.Success, sb.ToString().TrimEnd());

        if (http.Success || publicIp.Success)
        {
            return new TestOutcome(DiagnosticTestStatus.Warning,
                sb.ToString().TrimEnd(),
                "Интернет через туннель работает частично: одна из проверок не ответила. Повторите диагностику; если повторяется — проверьте DNS и фильтрацию на стороне Egress.");
        }

        return new TestOutcome(DiagnosticTestStatus.Failure,
            sb.ToString().TrimEnd(),
            "VPN подключён, но интернет через туннель недоступен. Проверьте маршруты/DNS туннеля и серверные логи Egress за время теста.");
    }

    private Task<TestOutcome> TestIpComparisonAsync(CancellationToken ct)
    {
        var context = _diagnosticContext;
        var directIp = context?.DirectPublicIp;
        var tunnelIp = context?.TunnelPublicIp;
        var raw = $"Внешний IP без VPN: {directIp ?? "—"}\nВнешний IP через VPN: {tunnelIp ?? "—"}";

        if (string.IsNullOrWhiteSpace(directIp) || string.IsNullOrWhiteSpace(tunnelIp))
        {
            return Task.FromResult(new TestOutcome(DiagnosticTestStatus.Skipped,
                raw + "\nСравнение пропущено: один из адресов не определён."));
        }

        // Parsed comparison so differently written forms of one IPv6 address still match.
        var same = IPAddress.TryParse(directIp, out var direct) && IPAddress.TryParse(tunnelIp, out var tunnel)
            ? direct.Equals(tunnel)
            : string.Equals(directIp.Trim(), tunnelIp.Trim(), StringComparison.OrdinalIgnoreCase);

        if (!same)
        {
            return Task.FromResult(new TestOutcome(DiagnosticTestStatus.Success,
                raw + "\nАдреса различаются: трафик выходит в интернет через VPN-сервер."));
        }

        return Task.FromResult(new TestOutcome(DiagnosticTestStatus.Warning,
            raw + "\nАдреса совпадают.",
            context?.DirectChecksMayUseExistingTunnel == true
                ? "VPN был активен до старта диагностики, поэтому «прямой» IP тоже получен через туннель. Для чистого сравнения запустите диагностику при отключённом VPN."
                : "Внешний IP через VPN совпадает с прямым: трафик идёт мимо туннеля. Проверьте режим TUN, маршруты и исключения профиля."));
    }

    private async Task<TestOutcome> TestMtuAsync(CancellationToken ct)
    {
        if (!TryParseEndpoint(ActiveConfig?.Endpoint, out var host, out _))
        {
            return new TestOutcome(DiagnosticTestStatus.Skipped,
                "Эндпоинт не указан — тест MTU пропущен.");
        }

        var sb = new StringBuilder();
        sb.AppendLine($"Хост: {host}, ICMP с запретом фрагментации (DF)");
        int? largestPayload = null;
        var headerBytes = 28;

        using var ping = new Ping();
        // Sizes go from the largest down, so the first one that passes is the answer and the
        // smaller ones are not sent.
        foreach (var size in MtuPayloadSizes)
        {
            try
            {
                var reply = await ping
                    .SendPingAsync(host, TimeSpan.FromSeconds(2), new byte[size], new PingOptions { DontFragment = true }, ct)
                    .ConfigureAwait(false);
                if (reply.Status == IPStatus.Success)
                {
                    sb.AppendLine($"  payload {size} байт: Success, RTT {reply.RoundtripTime} мс");
                    largestPayload = size;
                    // IPv6 header plus ICMPv6 header is 48 bytes instead of 28.
                    if (reply.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        headerBytes = 48;
                    break;
                }

                sb.AppendLine($"  payload {size} байт: {reply.Status}");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                sb.AppendLine($"  payload {size} байт: ошибка — {ex.GetBaseException().Message}");
            }
        }

        if (largestPayload is not { } payload)
        {
            sb.Append("Ни один пакет с DF не прошёл.");
            return new TestOutcome(DiagnosticTestStatus.Warning,
                sb.ToString(),
                $"MTU пути определить не удалось: ICMP фильтруется на маршруте либо MTU меньше {MtuPayloadSizes[^1] + headerBytes} байт. Если тест стабильности тоже не получил ответов, скорее всего, заблокирован ICMP.");
        }

        var pathMtu = payload + headerBytes;
        sb.Append($"Наибольший прошедший payload: {payload} байт, MTU пути не меньше {pathMtu} байт.");
        if (payload == MtuPayloadSizes[0])
            return new TestOutcome(DiagnosticTestStatus.Success, sb.ToString());

        return new TestOutcome(DiagnosticTestStatus.Warning,
            sb.ToString(),
            $"Путь до endpoint не пропускает полноразмерные пакеты (MTU около {pathMtu}). При обрывах на больших загрузках уменьшите MTU туннеля (для AmneziaWG — параметр MTU профиля).");
    }

    /// <summary>
    /// Informative only: without IPv6 the stage is a Warning without advice.
    /// </summary>
    private Task<TestOutcome> TestIpv6Async(CancellationToken ct)
    {
        try
        {
            var sb = new StringBuilder();
            var routed = 0;
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == OperationalStatus.Up
                    && i.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                var properties = networkInterface.GetIPProperties();
                var globalAddresses = properties.UnicastAddresses
                    .Select(a => a.Address)
                    .Where(IsGlobalIpv6)
                    .ToList();
                if (globalAddresses.Count == 0)
                    continue;

                var ipv6Gateways = properties.GatewayAddresses
                    .Select(g => g.Address)
                    .Where(a => a.AddressFamily == AddressFamily.InterNetworkV6 && !a.Equals(IPAddress.IPv6Any))
                    .ToList();
                if (ipv6Gateways.Count > 0)
                    routed++;

                sb.AppendLine($"{networkInterface.Name}: {FormatList(globalAddresses.Select(a => a.ToString()))}");
                sb.AppendLine($"  IPv6 gateway: {FormatList(ipv6Gateways.Select(a => a.ToString()))}");
            }

            if (routed > 0)
            {
                sb.Append("Есть глобальный IPv6-адрес и маршрут по умолчанию.");
                return Task.FromResult(new TestOutcome(DiagnosticTestStatus.Success, sb.ToString()));
            }

            sb.Append("Глобальный IPv6-адрес с маршрутом по умолчанию не найден. Тест информационный: без IPv6 сайты доступны по IPv4.");
            return Task.FromResult(new TestOutcome(DiagnosticTestStatus.Warning, sb.ToString()));
        }
        catch (Exception ex)
        {
            return Task.FromResult(new TestOutcome(DiagnosticTestStatus.Warning,
                $"Не удалось прочитать IPv6-конфигурацию: {ex.Message}"));
        }
    }

    private static bool IsGlobalIpv6(IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetworkV6
        && !IPAddress.IsLoopback(address)
        && !address.IsIPv6LinkLocal
        && !address.IsIPv6SiteLocal
        && !address.IsIPv6UniqueLocal
        && !address.IsIPv6Multicast
        && !address.IsIPv4MappedToIPv6;

    /// <summary>
    /// Checks the API address and token. The context, when a full run has one, records the result
    /// so the report stage can skip on a known-bad token, and the server clock offset.
    /// </summary>
    private async Task<TestOutcome> TestServerApiValidationAsync(CancellationToken ct)
    {
        var context = _diagnosticContext;
        var token = ServerDiagnosticsToken.Trim();
        if (string.IsNullOrWhiteSpace(token))
        {
            MarkServerApiValidation(context, false);
            return new TestOutcome(
                DiagnosticTestStatus.Warning,
                "Токен серверной диагностики не указан.",
                "Создайте токен в панели управления Core и вставьте его перед запуском серверной диагностики.");
        }

        if (!TryBuildServerApiUri(ServerDiagnosticsApiUrl, "api/v1/diagnostics/validate", out var uri, out var uriError))
        {
            MarkServerApiValidation(context, false);
            return new TestOutcome(
                DiagnosticTestStatus.Warning,
                uriError ?? "API URL серверной диагностики некорректен.",
                "Укажите адрес API, например http://vpn-core.example:8080.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");

        try
        {
            using var response = await HttpClient.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                MarkServerApiValidation(context, false);
                return new TestOutcome(
                    DiagnosticTestStatus.Failure,
                    $"API: {uri}\nHTTP {(int)response.StatusCode} {response.ReasonPhrase}\n{body}".TrimEnd(),
                    "Сервер отклонил токен. Проверьте токен и срок его действия в панели управления Core.");
            }

            if (!response.IsSuccessStatusCode)
            {
                MarkServerApiValidation(context, false);
                return new TestOutcome(
                    DiagnosticTestStatus.Warning,
                    $"API: {uri}\nHTTP {(int)response.StatusCode} {response.ReasonPhrase}\n{body}".TrimEnd(),
                    "Проверьте API URL и доступность Core backend.");
            }

            DiagnosticApiValidationResponse validation;
            try
            {
                validation = JsonSerializer.Deserialize<DiagnosticApiValidationResponse>(body, ServerApiJsonOptions);
            }
            catch (JsonException ex)
            {
                MarkServerApiValidation(context, false);
                return new TestOutcome(
                    DiagnosticTestStatus.Warning,
                    $"API: {uri}\nОтвет не разобран как JSON: {ex.Message}\n{body}".TrimEnd(),
                    "По этому адресу отвечает не API серверной диагностики. Проверьте API URL.");
            }

            var offset = ToUtc(validation.CheckedAt) - DateTime.UtcNow;
            MarkServerApiValidation(context, true);
            if (context is not null)
                context.ServerDiagnosticsClockOffset = offset;

            return new TestOutcome(
                DiagnosticTestStatus.Success,
                $"API: {uri}\nПродукт: {validation.Product ?? "—"}\nВерсия API: {validation.Api ?? "—"}\nВремя сервера (UTC): {ToUtc(validation.CheckedAt):yyyy-MM-dd HH:mm:ss}\nРасхождение часов сервер − клиент: {offset.TotalSeconds.ToString("F1", CultureInfo.InvariantCulture)} с");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            MarkServerApiValidation(context, false);
            return new TestOutcome(
                DiagnosticTestStatus.Warning,
                $"API: {uri}\nНе удалось обратиться к API серверной диагностики: {ex.Message}",
                "Проверьте сетевой доступ к Core API и корректность API URL.");
        }
    }

    private static void MarkServerApiValidation(DiagnosticRunContext? context, bool succeeded)
    {
        if (context is null)
            return;
        context.ServerApiValidated = true;
        context.ServerApiValidationSucceeded = succeeded;
    }

    /// <summary>
    /// The diagnostics never bring an AmneziaWG tunnel up themselves; they only check that a
    /// connected session has its interface in the system.
    /// </summary>
    private Task<TestOutcome> TestAmneziaWgInterfaceAsync(CancellationToken ct)
    {
        var context = _diagnosticContext;
        var awgService = _serviceProvider.GetRequiredService<IAmneziaWgService>();
        var state = awgService.CurrentState;
        if (state.Status != VpnStatus.Connected)
        {
            return Task.FromResult(new TestOutcome(
                DiagnosticTestStatus.Skipped,
                $"AmneziaWG не подключён (состояние: {state.Status}) — проверка интерфейса пропущена. Диагностика не поднимает AmneziaWG-туннель сама.",
                "Подключите профиль на вкладке «Панель» и запустите диагностику повторно."));
        }

        if (context is not null)
        {
            context.UsedExistingConnection = true;
            context.AppendTrustTunnelLine("[DIAG] AmneziaWG уже подключён, диагностика проверяет текущую сессию.");
        }

        var interfaceName = awgService.InterfaceName;
        if (string.IsNullOrWhiteSpace(interfaceName))
        {
            return Task.FromResult(new TestOutcome(
                DiagnosticTestStatus.Warning,
                $"AmneziaWG подключён (профиль {state.ActiveConfigName ?? "—"}), но имя интерфейса неизвестно.",
                "Переподключите профиль AmneziaWG и проверьте вывод awg-quick в логах."));
        }

        try
        {
            var networkInterface = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(i => string.Equals(i.Name, interfaceName, StringComparison.OrdinalIgnoreCase));
            if (networkInterface is null)
            {
                return Task.FromResult(new TestOutcome(
                    DiagnosticTestStatus.Warning,
                    $"AmneziaWG подключён, но интерфейс {interfaceName} не найден среди сетевых интерфейсов системы.",
                    "Переподключите профиль AmneziaWG и проверьте вывод awg-quick в логах."));
            }

            var addresses = networkInterface.GetIPProperties().UnicastAddresses
                .Select(a => a.Address.ToString());
            return Task.FromResult(new TestOutcome(
                DiagnosticTestStatus.Success,
                $"AmneziaWG подключён: профиль {state.ActiveConfigName ?? "—"}.\nИнтерфейс {networkInterface.Name}: {networkInterface.OperationalStatus}, адреса: {FormatList(addresses)}"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(new TestOutcome(
                DiagnosticTestStatus.Warning,
                $"Не удалось проверить интерфейс {interfaceName}: {ex.Message}"));
        }
    }

    /// <summary>
    /// Any HTTP status counts as reachable: only a transport failure or a timeout fails the probe.
    /// </summary>
    private async Task<(bool Success, string RawOutput)> ProbeHttpAsync(HttpClient client, CancellationToken ct)
    {
        var url = _connectivityOptions.HttpProbeUrl;
        if (string.IsNullOrWhiteSpace(url))
            return (false, "HTTP-проверка: адрес не задан (Connectivity:HttpProbeUrl).");

        var stopwatch = Stopwatch.StartNew();
        try
        {
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            return (true, $"HTTP GET {url}: {(int)response.StatusCode} {response.ReasonPhrase} за {stopwatch.ElapsedMilliseconds} мс");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            return (false, $"HTTP GET {url}: таймаут {client.Timeout.TotalSeconds:F0} с");
        }
        catch (Exception ex)
        {
            return (false, $"HTTP GET {url}: ошибка — {ex.GetBaseException().Message}");
        }
    }

    private async Task<(bool Success, string RawOutput, string? Ip)> QueryPublicIpAsync(HttpClient client, CancellationToken ct)
    {
        var url = _connectivityOptions.PublicIpUrl;
        if (string.IsNullOrWhiteSpace(url))
            return (false, "Внешний IP: адрес сервиса не задан (Connectivity:PublicIpUrl).", null);

        try
        {
            using var response = await client.GetAsync(url, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (false, $"Внешний IP ({url}): HTTP {(int)response.StatusCode} {response.ReasonPhrase}", null);

            var ip = ParsePublicIp(body);
            return ip is null
                ? (false, $"Внешний IP ({url}): адрес в ответе не найден.", null)
                : (true, $"Внешний IP: {ip} (источник: {url})", ip);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            return (false, $"Внешний IP ({url}): таймаут {client.Timeout.TotalSeconds:F0} с", null);
        }
        catch (Exception ex)
        {
            return (false, $"Внешний IP ({url}): ошибка — {ex.GetBaseException().Message}", null);
        }
    }

    /// <summary>
    /// The body is either a bare address or key=value lines with an <c>ip=</c> line.
    /// </summary>
    private static string? ParsePublicIp(string body)
    {
        var trimmed = body.Trim();
        if (IsIpLiteral(trimmed))
            return trimmed;

        foreach (var line in trimmed.Split('\n'))
        {
            var candidate = line.Trim();
            if (!candidate.StartsWith("ip=", StringComparison.OrdinalIgnoreCase))
                continue;
            var value = candidate["ip=".Length..].Trim();
            if (IsIpLiteral(value))
                return value;
        }

        return null;
    }

    /// <summary>
    /// IPAddress.TryParse alone also accepts bare numbers such as "1", so a dot or colon is
    /// required as well.
    /// </summary>
    private static bool IsIpLiteral(string value) =>
        (value.Contains('.') || value.Contains(':')) && IPAddress.TryParse(value, out _);

    private static async Task<(bool Success, string RawOutput)> ProbeTcpAsync(
        string host,
        int port,
        TimeSpan timeout,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(host))
            return (false, "TCP: адрес не задан.");

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        var stopwatch = Stopwatch.StartNew();
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, timeoutCts.Token).ConfigureAwait(false);
            return (true, $"TCP {host}:{port}: соединение установлено за {stopwatch.ElapsedMilliseconds} мс");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            return (false, $"TCP {host}:{port}: таймаут {timeout.TotalSeconds:F0} с");
        }
        catch (SocketException ex)
        {
            return (false, $"TCP {host}:{port}: {ex.SocketErrorCode} — {ex.Message}");
        }
        catch (Exception ex)
        {
            return (false, $"TCP {host}:{port}: ошибка — {ex.GetBaseException().Message}");
        }
    }

    /// <summary>The Dashboard's rule: split at the last colon, default port 443.</summary>
    private static bool TryParseEndpoint(string? endpoint, out string host, out int port)
        => Dashboard.DashboardViewModel.TryParseEndpoint(endpoint, out host, out port);

    /// <summary>
    /// Ten minutes before the run started, so server lines logged just before the client's first
    /// attempt are included.
    /// </summary>
    private static DateTime GetServerDiagnosticsWindowFromUtc(DiagnosticRunContext context) =>
        context.StartedAt.ToUniversalTime() - TimeSpan.FromMinutes(10);

    private static bool TryBuildServerDiagnosticsUri(
        string apiUrl,
        DateTime fromUtc,
        [NotNullWhen(true)] out Uri? uri,
        out string? error)
    {
        var from = fromUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        return TryBuildServerApiUri(apiUrl, $"api/v1/diagnostics/report?fromUtc={Uri.EscapeDataString(from)}", out uri, out error);
    }

    /// <summary>
    /// Appends the path to the typed API address, keeping any base path the address already has.
    /// Only absolute http and https addresses are accepted.
    /// </summary>
    private static bool TryBuildServerApiUri(
        string apiUrl,
        string relativePath,
        [NotNullWhen(true)] out Uri? uri,
        out string? error)
    {
        uri = null;
        var trimmed = apiUrl?.Trim().TrimEnd('/') ?? "";
        if (trimmed.Length == 0)
        {
            error = "API URL серверной диагностики не указан.";
            return false;
        }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
        {
            error = $"API URL серверной диагностики должен быть абсолютным http(s)-адресом: {trimmed}";
            return false;
        }

        if (!Uri.TryCreate($"{trimmed}/{relativePath}", UriKind.Absolute, out uri))
        {
            error = $"Не удалось составить адрес запроса из {trimmed}.";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// A server time without an offset is taken as UTC.
    /// </summary>
    private static DateTime ToUtc(DateTime value) =>
        value.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
            : value.ToUniversalTime();

    /// <summary>
    /// Reads the camelCase fields of the server report; a missing or mistyped field gives 0 or "".
    /// Malformed JSON throws, and the server stage reports that as a Warning.
    /// </summary>
    private static ServerDiagnosticsSummary SummarizeServerDiagnostics(string json)
    {
        var root = JsonNode.Parse(json) as JsonObject;
        var prelude = root?["gatewayPrelude"] as JsonObject;
        var signals = root?["containerSignals"] as JsonObject;

        var errorLines = root?["diagnosticErrorLines"] is JsonArray lines
            ? lines.Select(ReadText).Where(l => l.Length > 0).ToArray()
            : [];

        return new ServerDiagnosticsSummary(
            ReadString(root, "generatedAt"),
            ReadString(root, "windowFromUtc"),
            ReadString(root, "windowToUtc"),
            ReadInt(root, "auditLogCount"),
            ReadInt(root, "requestLogCount"),
            ReadInt(root, "connectionLogCount"),
            ReadInt(root, "serverMetricCount"),
            ReadInt(root, "containerLogCount"),
            ReadInt(root, "successfulContainerLogCount"),
            ReadInt(root, "diagnosticErrorCount"),
            errorLines,
            new GatewayPreludeSummary(
                ReadInt(prelude, "readTimeoutCount"),
                ReadInt(prelude, "zeroPreludeCount"),
                ReadInt(prelude, "partialPreludeCount"),
                ReadInt(prelude, "randomSeenCount"),
                ReadString(prelude, "lastConnectionLine")),
            new ContainerRuntimeSignalSummary(
                ReadInt(signals, "gatewayUpstreamConnectedCount"),
                ReadInt(signals, "gatewaySpliceFinishedCount"),
                ReadInt(signals, "egressAuthFailureCount"),
                ReadString(signals, "lastEgressAuthFailureLine"),
                ReadInt(signals, "egressIpv6NetworkUnreachableCount"),
                ReadString(signals, "lastEgressIpv6NetworkUnreachableLine")));
    }

    private static int ReadInt(JsonObject? node, string name)
    {
        if (node?[name] is not JsonValue value)
            return 0;
        if (value.TryGetValue<int>(out var number))
            return number;
        if (value.TryGetValue<long>(out var longNumber))
            return (int)Math.Clamp(longNumber, int.MinValue, int.MaxValue);
        return value.TryGetValue<string>(out var text)
            && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : 0;
    }

    private static string ReadString(JsonObject? node, string name) => ReadText(node?[name]);

    private static string ReadText(JsonNode? node)
    {
        if (node is null)
            return "";
        if (node is JsonValue value && value.TryGetValue<string>(out var text))
            return text;
        // Numbers, dates written as numbers and the like are kept in their JSON form.
        return node.ToJsonString();
    }

    /// <summary>
    /// Counts the client-side handshake hints in this run's VPN log, with the same substrings as
    /// the failure analysis of the probe stage. A missing or unreadable log gives zeros.
    /// </summary>
    private static ClientTrustTunnelHandshakeSummary SummarizeClientTrustTunnelHandshake(DiagnosticRunContext context)
    {
        if (!File.Exists(context.TrustTunnelLogPath))
            return new ClientTrustTunnelHandshakeSummary(0, 0, 0);

        try
        {
            int tlsStarts = 0, timeouts = 0, unexpectedProtocol = 0;
            // The log is still being appended to; ReadWrite sharing lets it be read meanwhile.
            using var stream = new FileStream(context.TrustTunnelLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            while (reader.ReadLine() is { } line)
            {
                if (line.Contains("Starting TLS handshake", StringComparison.OrdinalIgnoreCase))
                    tlsStarts++;
                if (line.Contains("PING on_timer", StringComparison.OrdinalIgnoreCase)
                    && line.Contains("Timed out", StringComparison.OrdinalIgnoreCase))
                    timeouts++;
                if (line.Contains("Unexpected protocol", StringComparison.OrdinalIgnoreCase))
                    unexpectedProtocol++;
            }

            return new ClientTrustTunnelHandshakeSummary(tlsStarts, timeouts, unexpectedProtocol);
        }
        catch
        {
            return new ClientTrustTunnelHandshakeSummary(0, 0, 0);
        }
    }

    /// <summary>
    /// Null when neither side shows a handshake problem. Called only when the container logs show
    /// no server path for the session.
    /// </summary>
    private static string? BuildGatewayPreludeRecommendation(
        GatewayPreludeSummary prelude,
        ClientTrustTunnelHandshakeSummary client)
    {
        var brokenPreludes = prelude.ZeroPreludeCount + prelude.PartialPreludeCount + prelude.ReadTimeoutCount;
        if (brokenPreludes > 0)
        {
            return $"Gateway получал соединения без полного ClientHello (zero={prelude.ZeroPreludeCount}, partialBeforeRandom={prelude.PartialPreludeCount}, readTimeout={prelude.ReadTimeoutCount}; клиент начинал TLS {client.TlsHandshakeCount} раз): начало TLS режется или задерживается между клиентом и Gateway — проверьте DPI/anti-DPI, прокси и фильтрацию провайдера.";
        }

        if (prelude.RandomSeenCount > 0 && client.UnexpectedProtocolCount > 0)
        {
            return $"Gateway видел ClientHello ({prelude.RandomSeenCount} раз), а клиент получил `Unexpected protocol` ({client.UnexpectedProtocolCount} раз): соединение ушло в cover-ветку — сверьте TLS Prefix профиля с настройками Gateway.";
        }

        if (prelude.RandomSeenCount == 0 && client.TlsHandshakeCount > 0)
        {
            return $"Клиент начинал TLS handshake ({client.TlsHandshakeCount} раз), но Gateway не зафиксировал ни одного ClientHello за окно диагностики: проверьте, что endpoint профиля указывает на этот Gateway, и доступность его порта.";
        }

        if (client.PingTimeoutCount > 0)
        {
            return $"TrustTunnel pinger получил timeout {client.PingTimeoutCount} раз, а Gateway проблем с ClientHello не видел: проверьте серверные логи TT endpoint за время теста.";
        }

        return null;
    }

    /// <summary>
    /// Only the Egress failure counters produce advice; the Gateway counters are the healthy path.
    /// </summary>
    private static string? BuildServerRuntimeSignalsRecommendation(ContainerRuntimeSignalSummary signals)
    {
        var parts = new List<string>();
        if (signals.EgressAuthFailureCount > 0)
        {
            parts.Add($"Egress отклонил авторизацию {signals.EgressAuthFailureCount} раз: проверьте credentials профиля, срок подписки и лимиты в `talletia-core-egress`.");
        }

        if (signals.EgressIpv6NetworkUnreachableCount > 0)
        {
            parts.Add($"Egress не смог выйти по IPv6 ({signals.EgressIpv6NetworkUnreachableCount} раз, network unreachable): настройте IPv6-маршрут на сервере или отключите IPv6 на выходе Egress.");
        }

        return parts.Count == 0 ? null : string.Join(" ", parts);
    }

    private static string? BuildServerDiagnosticErrorsRecommendation(ServerDiagnosticsSummary summary)
    {
        var errors = Math.Max(summary.DiagnosticErrorCount, summary.DiagnosticErrorLines.Length);
        if (errors == 0)
            return null;

        return $"Серверный отчёт собран не полностью: {errors} разделов завершились ошибкой (см. «Diagnostic section errors»). Проверьте доступ Core backend к логам, метрикам и контейнерам.";
    }
}
