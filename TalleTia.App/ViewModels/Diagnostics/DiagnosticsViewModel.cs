/*
 * Drives the diagnostics screen by building a list of test items, pairing each with a runner
 * delegate at the same index, and running them in order. Progress, verdict and recommendations are
 * published through observable properties that the view binds to. A full run loads the active
 * config and snapshots the current connection status into a run context. It captures diagnostic
 * logs while stages run. Its finally block cleans up the diagnostic connection, stops log capture
 * and, if server stages were included and the run was not cancelled, saves a report to the server.
 * One cancellation source ties the run commands to Cancel, and IsRunning decides which commands
 * may execute.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using TalleTia.App.Services;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using TalleTia.Core.Services;
using TalleTia.Infrastructure.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace TalleTia.App.ViewModels.Diagnostics;

/// <summary>
/// ViewModel for the diagnostics view.
/// Runs a multi-stage connectivity scan of the local network, the TrustTunnel
/// connection and, optionally, the server-side diagnostics endpoint, then
/// produces a verdict and a list of actionable recommendations.
/// </summary>
public sealed partial class DiagnosticsViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Upper bound in bytes for an uploaded server report: 96 × 1024 × 1024 = 100,663,296.
    /// </summary>
    private const long MaxServerReportUploadBytes = 96L * 1024 * 1024;
    private readonly ITrustTunnelService _vpnService;
    private readonly IConfigRepository _configRepository;
    private readonly ISettingsService _settingsService;
    private readonly IServiceProvider _serviceProvider;
    private readonly ConnectivityOptions _connectivityOptions;
    private readonly ILogger<DiagnosticsViewModel> _logger;

    /// <summary>
    /// Source of the run in progress. Each run sets it, and its finally block clears it only if it
    /// still points at that run's own source, so Cancel always reaches the current run.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// Context of the last full run. It is kept after the run ends so ExportReport can still
    /// include it.
    /// </summary>
    private DiagnosticRunContext? _diagnosticContext;
    private IDisposable? _diagnosticLogSubscription;
    private IDisposable? _diagnosticStateSubscription;

    public DiagnosticsViewModel(
        ITrustTunnelService vpnService,
        IConfigRepository configRepository,
        ISettingsService settingsService,
        IServiceProvider serviceProvider,
        IOptions<ConnectivityOptions> connectivityOptions,
        ILogger<DiagnosticsViewModel> logger)
    {
        _vpnService = vpnService;
        _configRepository = configRepository;
        _settingsService = settingsService;
        _serviceProvider = serviceProvider;
        // The options value is read once here and stored for the lifetime of the view model.
        _connectivityOptions = connectivityOptions.Value;
        _logger = logger;
        HeaderKey = "nav_diagnostics";

        // Fills Tests with the client stages so the list has rows before the first run.
        BuildTests();
        Loc.LanguageChanged += OnLanguageChanged;
        // Not awaited: the constructor returns before the config refresh finishes, and the discard
        // means a fault in that task is not observed here.
        _ = RefreshActiveConfigAsync();
    }

    [ObservableProperty]
    private ObservableCollection<DiagnosticTestItem> _tests = new();

    /// <summary>
    /// Every change re-queries CanExecute on all four commands, so Run and Validate turn off and
    /// Cancel turns on for the length of a run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyCanExecuteChangedFor(nameof(RunConnectionDiagnosticsCommand))]
    [NotifyCanExecuteChangedFor(nameof(ValidateServerApiCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportReportCommand))]
    private bool _isRunning;

    [ObservableProperty]
    private int _completedCount;

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VerdictText))]
    [NotifyPropertyChangedFor(nameof(HasRecommendations))]
    private DiagnosticTestStatus _overallVerdict = DiagnosticTestStatus.Pending;

    /// <summary>
    /// Each run replaces this collection instead of clearing it, because HasRecommendations is only
    /// re-raised when the property itself is set, not when items are added.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRecommendations))]
    private ObservableCollection<string> _recommendations = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedProfile))]
    [NotifyPropertyChangedFor(nameof(SelectedProfileText))]
    private VpnConfig? _activeConfig;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedProfile))]
    [NotifyPropertyChangedFor(nameof(SelectedProfileText))]
    private string? _selectedProfileName;

    [ObservableProperty]
    private string _serverDiagnosticsApiUrl = "http://diagnostics.example:8080";

    /// <summary>
    /// A non-blank token switches the run label and makes the full run append the two server
    /// stages.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasServerDiagnosticsToken))]
    [NotifyPropertyChangedFor(nameof(RunConnectionDiagnosticsLabel))]
    private string _serverDiagnosticsToken = string.Empty;

    public string RunConnectionDiagnosticsLabel => HasServerDiagnosticsToken
        ? Loc.Get("diagnostics_run_full_connection")
        : Loc.Get("diagnostics_run_client_connection");
    public string ValidateServerApiLabel => Loc.Get("diagnostics_validate_server_api");
    public string CancelLabel => Loc.Get("cancel");
    public string ExportReportLabel => Loc.Get("diagnostics_export_report");
    public string ServerDiagnosticsApiUrlLabel => Loc.Get("diagnostics_server_api_url");
    public string ServerDiagnosticsTokenLabel => Loc.Get("diagnostics_server_token");
    public string ServerDiagnosticsApiUrlHint => Loc.Get("diagnostics_server_api_url_hint");
    public string ServerDiagnosticsTokenHint => Loc.Get("diagnostics_server_token_hint");
    public string VerdictLabel => Loc.Get("diagnostics_verdict");
    public string RecommendationsLabel => Loc.Get("diagnostics_recommendations");
    public string ProgressLabel => Loc.Get("diagnostics_progress");
    public string RawOutputLabel => Loc.Get("diagnostics_raw_output");
    public string NoActiveConfigLabel => Loc.Get("diagnostics_no_active_config");
    public string DetailsLabel => Loc.Get("logs_details");

    public string VerdictText => OverallVerdict switch
    {
        DiagnosticTestStatus.Success => Loc.Get("diagnostics_verdict_success"),
        DiagnosticTestStatus.Warning => Loc.Get("diagnostics_verdict_warning"),
        DiagnosticTestStatus.Failure => Loc.Get("diagnostics_verdict_failure"),
        DiagnosticTestStatus.Running => Loc.Get("diagnostics_verdict_running"),
        _ => Loc.Get("diagnostics_verdict_pending")
    };

    public bool HasRecommendations => Recommendations.Count > 0;
    public bool IsIdle => !IsRunning;
    public bool HasServerDiagnosticsToken => !string.IsNullOrWhiteSpace(ServerDiagnosticsToken);
    /// <summary>
    /// True when either a loaded config or a profile name is present.
    /// </summary>
    public bool HasSelectedProfile => ActiveConfig is not null || !string.IsNullOrWhiteSpace(SelectedProfileName);
    public string SelectedProfileText
    {
        get
        {
            // The loaded config's name wins over the stored name. For example, if ActiveConfig is
            // null and SelectedProfileName is "home", the formatted text uses "home";
            // whitespace-only falls back to the no-config label.
            var profileName = ActiveConfig?.Name ?? SelectedProfileName;
            return string.IsNullOrWhiteSpace(profileName)
                ? NoActiveConfigLabel
                : string.Format(CultureInfo.CurrentCulture, Loc.Get("diagnostics_selected_profile"), profileName);
        }
    }

    [RelayCommand(CanExecute = nameof(CanRunAll))]
    private Task RunConnectionDiagnosticsAsync()
    {
        // The server stages are included only when the token is not blank.
        return RunDiagnosticsAsync(HasServerDiagnosticsToken);
    }

    [RelayCommand(CanExecute = nameof(CanRunAll))]
    private async Task ValidateServerApiAsync()
    {
        var cts = new CancellationTokenSource();
        _runCts = cts;

        try
        {
            IsRunning = true;
            CompletedCount = 0;
            Recommendations = new ObservableCollection<string>();
            // Replaces the whole list with a single server API row; the next full run rebuilds the
            // full list.
            Tests = new ObservableCollection<DiagnosticTestItem>
            {
                new("diagnostics_test_server_api_name", "diagnostics_test_server_api_desc")
            };
            TotalCount = Tests.Count;
            OverallVerdict = DiagnosticTestStatus.Running;

            // ConfigureAwait(true) resumes on the captured context, keeping the writes to bound
            // properties below on that context.
            await RunSingleAsync(Tests[0], TestServerApiValidationAsync, cts.Token).ConfigureAwait(true);

            // Set only after the stage returns; on cancellation the count stays at 0.
            CompletedCount = 1;
            RecalculateVerdict();
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Server diagnostics API validation cancelled by user");
            // A user cancel is shown as Warning, not Failure.
            OverallVerdict = DiagnosticTestStatus.Warning;
        }
        finally
        {
            IsRunning = false;
            // A newer run may already have replaced _runCts; the guard avoids clearing that run's
            // source.
            if (ReferenceEquals(_runCts, cts)) _runCts = null;
            cts.Dispose();
        }
    }

    /// <summary>
    /// Runs every stage in sequence. Cancellation and unexpected errors are mapped to a verdict
    /// instead of being rethrown, and cleanup always runs afterwards.
    /// </summary>
    private async Task RunDiagnosticsAsync(bool includeServerDiagnostics)
    {
        var cts = new CancellationTokenSource();
        _runCts = cts;
        var cancelled = false;

        try
        {
            IsRunning = true;
            OverallVerdict = DiagnosticTestStatus.Running;
            CompletedCount = 0;
            Recommendations = new ObservableCollection<string>();

            // Rebuilds Tests with the same flag passed to BuildRunners below, so both lists have
            // 12 entries, or 14 with server stages, in matching order.
            BuildTests(includeServerDiagnostics);
            foreach (var test in Tests) test.Reset();

            // The config is loaded before any stage so the stages and the report see the profile
            // used for this run.
            ActiveConfig = await LoadActiveConfigAsync(cts.Token).ConfigureAwait(true);
            // The status comes from the service of whichever protocol settings mark as active.
            var currentStatus = _settingsService.Current.ActiveProtocol == VpnProtocol.AmneziaWG
                ? _serviceProvider.GetRequiredService<IAmneziaWgService>().CurrentState.Status
                : _vpnService.CurrentState.Status;
            // Records the connection status as it was when the run started.
            _diagnosticContext = new DiagnosticRunContext(currentStatus);
            StartDiagnosticLogCapture(_diagnosticContext);
            // Runner i must match Tests[i]; reordering one list without the other would attach
            // results to the wrong row.
            var runners = BuildRunners(includeServerDiagnostics);
            TotalCount = runners.Count;

            for (var i = 0; i < runners.Count; i++)
            {
                // A cancel requested between stages stops the loop here without an exception; a
                // cancel during a stage surfaces through the token as OperationCanceledException
                // instead.
                if (cts.IsCancellationRequested) break;

                var stage = Tests[i];
                var runner = runners[i];

                await RunSingleAsync(stage, runner, cts.Token).ConfigureAwait(true);
                // Progress counts finished stages, for example 3 of 12 after the third stage.
                CompletedCount = i + 1;
            }

            // Also reached when the loop breaks on cancellation, so the verdict then reflects only
            // the stages that ran.
            RecalculateVerdict();
        }
        catch (OperationCanceledException)
        {
            // Remembered so the finally block skips the server upload.
            cancelled = true;
            _logger.LogInformation("Diagnostics run cancelled by user");
            OverallVerdict = DiagnosticTestStatus.Warning;
        }
        catch (Exception ex)
        {
            // Any other error ends the run with a Failure verdict.
            _logger.LogError(ex, "Diagnostics run failed");
            OverallVerdict = DiagnosticTestStatus.Failure;
        }
        finally
        {
            // Order: tear down the diagnostic connection, stop log capture, then optionally
            // upload, and only then clear IsRunning so commands stay disabled until all of this is
            // done.
            await CleanupDiagnosticConnectionAsync().ConfigureAwait(true);
            StopDiagnosticLogCapture();
            // The upload also happens after a failed run; only cancellation skips it.
            if (includeServerDiagnostics && !cancelled)
                await SaveDiagnosticReportToServerAsync().ConfigureAwait(true);
            IsRunning = false;
            if (ReferenceEquals(_runCts, cts)) _runCts = null;
            cts.Dispose();
        }
    }

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        // Exceptions are swallowed, for example ObjectDisposedException if the run's source was
        // disposed just before this call.
        try { _runCts?.Cancel(); } catch { /* ignore */ }
    }

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportReportAsync()
    {
        var path = await PickSaveFileAsync("diagnostics", "txt").ConfigureAwait(true);
        // A null path means no file was chosen, and nothing is written.
        if (path is null) return;
        try
        {
            // Built from the current on-screen state plus the last run context, which may be null
            // if no full run has happened.
            var report = DiagnosticsReportBuilder.Build(ActiveConfig, SelectedProfileName, OverallVerdict, VerdictText, Tests, Recommendations, _diagnosticContext);
            await File.WriteAllTextAsync(path, report).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Errors are only logged; no message is shown from here.
            _logger.LogError(ex, "Failed to export diagnostics report");
        }
    }

    private bool CanRunAll() => !IsRunning;
    private bool CanCancel() => IsRunning;
    /// <summary>
    /// Export becomes possible once at least one test has left Pending and no run is active.
    /// </summary>
    private bool CanExport() => !IsRunning && Tests.Any(t => t.Status != DiagnosticTestStatus.Pending);

    private void BuildTests(bool includeServerDiagnostics = false)
    {
        Tests = new ObservableCollection<DiagnosticTestItem>
        {
            new("diagnostics_test_system_network_name", "diagnostics_test_system_network_desc"),
            new("diagnostics_test_binary_name", "diagnostics_test_binary_desc"),
            new("diagnostics_test_config_name", "diagnostics_test_config_desc"),
            new("diagnostics_test_internet_direct_name", "diagnostics_test_internet_direct_desc"),
            new("diagnostics_test_dns_name", "diagnostics_test_dns_desc"),
            new("diagnostics_test_tcp_name", "diagnostics_test_tcp_desc"),
            new("diagnostics_test_stability_name", "diagnostics_test_stability_desc"),
            new("diagnostics_test_tt_connect_name", "diagnostics_test_tt_connect_desc"),
            new("diagnostics_test_tunnel_name", "diagnostics_test_tunnel_desc"),
            new("diagnostics_test_ip_compare_name", "diagnostics_test_ip_compare_desc"),
            new("diagnostics_test_mtu_name", "diagnostics_test_mtu_desc"),
            new("diagnostics_test_ipv6_name", "diagnostics_test_ipv6_desc")
        };
        // Server stages are appended after the client stages, matching the order in BuildRunners.
        if (includeServerDiagnostics)
        {
            Tests.Add(new DiagnosticTestItem("diagnostics_test_server_api_name", "diagnostics_test_server_api_desc"));
            Tests.Add(new DiagnosticTestItem("diagnostics_test_server_name", "diagnostics_test_server_desc"));
        }
        // Lets the progress total show before a run starts.
        TotalCount = Tests.Count;
    }

    private IReadOnlyList<Func<CancellationToken, Task<TestOutcome>>> BuildRunners(bool includeServerDiagnostics)
    {
        // Must list the runners in the same order as the items in BuildTests.
        var runners = new List<Func<CancellationToken, Task<TestOutcome>>>
        {
            TestSystemNetworkAsync,
            TestBinaryExistsAsync,
            TestConfigValidationAsync,
            TestInternetDirectAsync,
            TestDnsResolutionAsync,
            TestTcpConnectivityAsync,
            TestStabilityAsync,
            TestDiagnosticTrustTunnelConnectionAsync,
            TestTunnelInternetAsync,
            TestIpComparisonAsync,
            TestMtuAsync,
            TestIpv6Async
        };
        if (includeServerDiagnostics)
        {
            runners.Add(TestServerApiValidationAsync);
            runners.Add(TestServerDiagnosticsAsync);
        }

        return runners;
    }

    private async Task<TestOutcome> TestSystemNetworkAsync(CancellationToken ct)
    {
        // Only interfaces that are up. Non-loopback interfaces sort first because false orders
        // before true, then by name ignoring case.
        var interfaces = NetworkInterface.GetAllNetworkInterfaces()
            .Where(i => i.OperationalStatus == OperationalStatus.Up)
            .OrderBy(i => i.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Loopback is excluded from the checks that decide the outcome.
        var usableInterfaces = interfaces.Where(i => i.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToArray();

        var sb = new StringBuilder();
        sb.AppendLine($"ОС: {RuntimeInformation.OSDescription}");
        sb.AppendLine($"Архитектура процесса: {RuntimeInformation.ProcessArchitecture}");
        sb.AppendLine($"Активных интерфейсов: {interfaces.Length}, не loopback: {usableInterfaces.Length}");

        // At most 12 interfaces are detailed in the output.
        foreach (var networkInterface in usableInterfaces.Take(12))
        {
            var properties = networkInterface.GetIPProperties();
            var addresses = properties.UnicastAddresses
                .Select(a => a.Address.ToString())
                .Where(a => !string.IsNullOrWhiteSpace(a));
            var gateways = properties.GatewayAddresses
                .Select(g => g.Address.ToString())
                .Where(a => !string.IsNullOrWhiteSpace(a));
            var dns = properties.DnsAddresses
                .Select(a => a.ToString());
            // Speed is in bits per second, so 1,000,000,000 becomes 1000 Мбит/с; zero or negative
            // values print as unknown.
            var speed = networkInterface.Speed > 0 ? $"{networkInterface.Speed / 1_000_000} Мбит/с" : "неизвестно";

            sb.AppendLine();
            sb.AppendLine($"{networkInterface.Name} ({networkInterface.NetworkInterfaceType}, {speed})");
            sb.AppendLine($"  Описание: {networkInterface.Description}");
            sb.AppendLine($"  Адреса: {FormatList(addresses)}");
            sb.AppendLine($"  Gateway: {FormatList(gateways)}");
            sb.AppendLine($"  DNS: {FormatList(dns)}");
        }

        // Lists interfaces that the selector ignores but that still carry a default gateway.
        var ignoredInterfaceDescriptions = usableInterfaces
            .Where(OutboundNetworkInterfaceSelector.IsIgnoredNetworkInterface)
            .Where(HasDefaultGateway)
            .Select(networkInterface => string.IsNullOrWhiteSpace(networkInterface.Description)
                ? networkInterface.Name
                : $"{networkInterface.Name} ({networkInterface.Description})")
            .ToList();
        if (ignoredInterfaceDescriptions.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Виртуальные/VPN-интерфейсы с default gateway исключены из авто-выбора TrustTunnel:");
            foreach (var item in ignoredInterfaceDescriptions)
                sb.AppendLine($"  - {item}");
        }

        // Running local DPI tools turn an otherwise successful result into a Warning.
        var dpiTools = LocalDpiToolDetector.Detect();
        if (dpiTools.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Обнаружены локальные DPI/anti-DPI процессы:");
            foreach (var tool in dpiTools.Take(12))
            {
                sb.Append($"  - {tool.Label}: {tool.ProcessName} (pid {tool.ProcessId})");
                if (!string.IsNullOrWhiteSpace(tool.Path))
                    sb.Append($" — {tool.Path}");
                sb.AppendLine();
            }
        }

        // ConfigureAwait(false) is used because the rest of this method only builds text and
        // touches no bound properties.
        var systemSnapshot = await CaptureSystemNetworkSnapshotAsync(ct).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(systemSnapshot))
        {
            sb.AppendLine();
            sb.AppendLine("Снимок ОС:");
            sb.AppendLine(systemSnapshot);
        }

        // Outcome precedence: no usable interface gives Failure; then a missing default gateway
        // gives Warning, with the DPI note attached if present; then DPI tools alone give Warning;
        // otherwise Success.
        if (usableInterfaces.Length == 0)
            return new TestOutcome(DiagnosticTestStatus.Failure, sb.ToString().TrimEnd(), "Система не показывает активных сетевых интерфейсов. Проверьте сетевой адаптер и подключение.");
        if (!usableInterfaces.Any(HasDefaultGateway))
            return new TestOutcome(DiagnosticTestStatus.Warning, sb.ToString().TrimEnd(), JoinRecommendations("Не найден default gateway. Интернет может работать только через статические маршруты или VPN.", BuildLocalDpiToolsRecommendation(dpiTools)));

        var dpiRecommendation = BuildLocalDpiToolsRecommendation(dpiTools);
        if (!string.IsNullOrWhiteSpace(dpiRecommendation))
            return new TestOutcome(DiagnosticTestStatus.Warning, sb.ToString().TrimEnd(), dpiRecommendation);

        return new TestOutcome(DiagnosticTestStatus.Success, sb.ToString().TrimEnd());
    }

    /// <summary>
    /// Returns null when no tools were found, so callers can treat a blank result as no
    /// recommendation.
    /// </summary>
    private static string? BuildLocalDpiToolsRecommendation(IReadOnlyList<LocalDpiToolProcess> tools)
    {
        if (tools.Count == 0)
            return null;

        var labels = LocalDpiToolDetector.FormatLabels(tools);
        return $"В системе запущен локальный DPI/anti-DPI инструмент ({labels}). Выключите ByeDPI/Zapret/GoodbyeDPI и повторите диагностику: они могут вмешиваться в TLS/HTTP2 и маршруты TrustTunnel.";
    }
}
