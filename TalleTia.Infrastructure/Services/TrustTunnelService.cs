/*
 * Runs the trusttunnel_client VPN binary and turns its log output into published state, stored
 * sessions, stored log entries and connection activity records. ConnectAsync stages a runtime
 * TOML, inserts a session, publishes Connecting and starts the client in one of four ways: through
 * a Linux/macOS privileged helper, through a Windows service, by relaunching this app elevated, or
 * as a local child process that may be wrapped in pkexec. Output from every route reaches
 * HandleVpnLogLine, which feeds the streams, the batch queues, connection diagnostics and
 * UpdateStateFromLog. Lifecycle calls serialize on one semaphore, while exit handlers and the
 * keep-alive reconnect task run outside it and coordinate through two flags.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Common;
using TalleTia.Infrastructure.Platform;
using TalleTia.Infrastructure.Repositories;
using Microsoft.Extensions.Logging;
using Tomlyn;
using Tomlyn.Model;
using LogLevel = TalleTia.Core.Enums.LogLevel;

namespace TalleTia.Infrastructure.Services;

public sealed partial class TrustTunnelService : ITrustTunnelService
{
    /// <summary>
    /// Source tag on every parsed LogEntry, and the DisplayName of the service.
    /// </summary>
    private const string TrustTunnelLogSource = "TrustTunnel";
    /// <summary>
    /// Wait between an unexpected drop or error and each keep-alive reconnect attempt, including
    /// retries after a failed attempt.
    /// </summary>
    private static readonly TimeSpan KeepAliveReconnectDelay = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Cap on the recent diagnostic payloads kept for error messages; when a ninth one arrives the
    /// oldest is dropped.
    /// </summary>
    private const int MaxConnectionDiagnostics = 8;
    /// <summary>
    /// Shared cap for the finished-activity queue and for each of the two pending-activity stores;
    /// each store handles overflow in its own way (see TryCaptureDestroyedConnection and
    /// TrimPendingConnectionActivities).
    /// </summary>
    private const int MaxPendingConnectionActivities = 4096;
    private readonly ILogger<TrustTunnelService> _logger;
    private readonly ILogRepository _logRepository;
    private readonly IEventRepository _eventRepository;
    private readonly ISessionRepository _sessionRepository;
    private readonly IConfigRepository _configRepository;
    private readonly IConnectionActivityRepository _activityRepository;
    private readonly IGeoDataRepository _geoDataRepository;
    private readonly IGeoDataMerger _geoDataMerger;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Null unless a helper is injected. UseHelperForVpn needs it, so without one a non-root Linux
    /// run starts a local process through pkexec instead.
    /// </summary>
    private readonly LinuxPrivilegedHelper? _helper;
    /// <summary>
    /// Created in the constructor only on Windows and null elsewhere.
    /// </summary>
    private readonly WindowsVpnServiceClient? _windowsServiceClient;
    private readonly SimpleSubject<VpnState> _stateSubject = new();
    private readonly SimpleSubject<LogEntry> _logSubject = new();
    private readonly SimpleSubject<IReadOnlyList<ConnectionActivity>> _activitySubject = new();
    /// <summary>
    /// Non-reentrant lock for ConnectAsync, DisconnectAsync, ForceStopAsync and the first half of
    /// ReconnectKeepAliveAsync; methods whose names end in Locked expect the caller to hold it.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleLock = new(1, 1);
    /// <summary>
    /// FIFO of recent diagnostic payloads, guarded by _connectionDiagnosticsLock together with
    /// _bestConnectionError.
    /// </summary>
    private readonly Queue<string> _connectionDiagnostics = new();
    private readonly object _connectionDiagnosticsLock = new();
    /// <summary>
    /// Finished connection records waiting for FlushActivityBatch; only
    /// TryCaptureDestroyedConnection adds to it.
    /// </summary>
    private readonly ConcurrentQueue<ConnectionActivity> _activityQueue = new();
    private readonly object _pendingActivityLock = new();
    /// <summary>
    /// Connections seen in "New client connection request" lines, keyed by the L: number, waiting
    /// for their Destroyed line; guarded by _pendingActivityLock together with the unkeyed queue.
    /// </summary>
    private readonly Dictionary<long, PendingConnectionActivity> _pendingActivityByClientId = new();
    /// <summary>
    /// Connection-info records that found no keyed entry; later matched by domain, in arrival
    /// order.
    /// </summary>
    private readonly Queue<PendingConnectionActivity> _pendingUnkeyedActivities = new();
    /// <summary>
    /// Best error candidate since the last ClearConnectionDiagnostics; a new error replaces it only
    /// when its priority is equal or higher.
    /// </summary>
    private TrustTunnelErrorCandidate? _bestConnectionError;
    private readonly Timer _activityFlushTimer;
    /// <summary>
    /// 1 while an activity batch is being taken or inserted, 0 otherwise; changed only with
    /// Interlocked.
    /// </summary>
    private int _activityFlushInFlight;
    /// <summary>
    /// Once this many log entries are waiting to be flushed, new ones are dropped on arrival.
    /// </summary>
    private const int MaxPendingLogEntries = 8192;
    private readonly Timer _logFlushTimer;
    private readonly ConcurrentQueue<LogEntry> _logQueue = new();
    private int _logFlushInFlight;
    /// <summary>
    /// Holds the local trusttunnel_client or the elevated Windows helper. It stays null on the
    /// privileged-helper and Windows-service routes, which track their session through the handler
    /// fields instead.
    /// </summary>
    private Process? _process;
    private CancellationTokenSource? _processCts;
    private CancellationTokenSource? _keepAliveReconnectCts;
    private VpnConfig? _activeConfig;
    private VpnState _currentState = VpnState.Disconnected;
    private string? _binaryPath;
    private ConnectionSession? _currentSession;
    /// <summary>
    /// Byte counters for the current session. Log parsing only raises them, the interface poll
    /// overwrites them, and FinalizeCurrentSession stores them and then sets them to zero.
    /// </summary>
    private long _sessionBytesUploaded;
    private long _sessionBytesDownloaded;
    /// <summary>
    /// Set by BuildStartInfo when the client was wrapped in pkexec; TerminateProcessAsync then
    /// signals through pkexec instead of calling Process.Kill.
    /// </summary>
    private bool _processNeedsPkexecKill;
    /// <summary>
    /// Set only while the elevated Windows helper route is active; a non-null stop-file path
    /// selects the stop-file branch of TerminateProcessAsync.
    /// </summary>
    private string? _windowsHelperStopFile;
    private string? _windowsHelperRuntimeDir;
    private Task? _windowsHelperLogTask;
    /// <summary>
    /// Level of the last line on each stream, passed to ParseLogLine for lines in no known format;
    /// reset to Info on each connect.
    /// </summary>
    private LogLevel _lastStdoutLevel = LogLevel.Info;
    private LogLevel _lastStderrLevel = LogLevel.Info;
    private Timer? _trafficTimer;
    /// <summary>
    /// Name of the tunnel interface found by the first successful poll; cleared each time polling
    /// starts again.
    /// </summary>
    private string? _trafficInterface;
    /// <summary>
    /// True after DisconnectAsync or ForceStopAsync until the next ConnectAsync. While it is set,
    /// the exit handlers stand aside and ShouldKeepConnectionAlive returns false.
    /// </summary>
    private bool _manualDisconnectRequested;
    /// <summary>
    /// True only while ReconnectKeepAliveAsync stops the old session, so the exit handlers do not
    /// treat that stop as a drop and schedule yet another reconnect.
    /// </summary>
    private bool _keepAliveRestartRequested;
    /// <summary>
    /// 1 while a keep-alive reconnect is scheduled or running; set by compare-and-swap in
    /// ScheduleKeepAliveReconnect.
    /// </summary>
    private int _keepAliveReconnectInFlight;
    /// <summary>
    /// Handlers attached for the privileged-helper and Windows-service routes. A non-null value
    /// also tells HasRunningVpnSession, the stop logic and Dispose that a remote session is
    /// running, so every detach must set them back to null.
    /// </summary>
    private Action<string, string>? _helperLogHandler;
    private Action<int>? _helperExitedHandler;
    private Action<string, string>? _windowsServiceLogHandler;
    private Action<int>? _windowsServiceExitedHandler;

    public TrustTunnelService(
        ILogger<TrustTunnelService> logger,
        ILogRepository logRepository,
        IEventRepository eventRepository,
        ISessionRepository sessionRepository,
        IConfigRepository configRepository,
        IConnectionActivityRepository activityRepository,
        IGeoDataRepository geoDataRepository,
        IGeoDataMerger geoDataMerger,
        ISettingsService settingsService,
        LinuxPrivilegedHelper? helper = null)
    {
        _logger = logger;
        _logRepository = logRepository;
        _eventRepository = eventRepository;
        _sessionRepository = sessionRepository;
        _configRepository = configRepository;
        _activityRepository = activityRepository;
        _geoDataRepository = geoDataRepository;
        _geoDataMerger = geoDataMerger;
        _settingsService = settingsService;
        _helper = helper;
        // The starting binary path is read from settings once. Later changes go through the
        // BinaryPath property, and ResolveBinaryPath falls back to other locations when the file
        // is missing.
        _binaryPath = settingsService.Current.BinaryPath;
        // Only Windows gets a service client; the other platforms use _helper or a local process.
        _windowsServiceClient = OperatingSystem.IsWindows() ? new WindowsVpnServiceClient(logger) : null;
        // Both flush timers start with the service and fire every 500 ms until Dispose, whether or
        // not a VPN is running; when the queue is empty a tick returns at once.
        _activityFlushTimer = new Timer(_ => FlushActivityBatch(), null,
            TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(500));
        _logFlushTimer = new Timer(_ => FlushLogBatch(), null,
            TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(500));
    }

    /// <summary>
    /// Connection details gathered from request, final-action and connection-info lines, held until
    /// a Destroyed line turns them into a ConnectionActivity with byte counts. Records are replaced
    /// with "with" copies and never changed in place.
    /// </summary>
    private sealed record PendingConnectionActivity
    {
        public DateTime Timestamp { get; init; } = DateTime.UtcNow;
        public string Protocol { get; init; } = "";
        public string Source { get; init; } = "";
        public string Destination { get; init; } = "";
        public string? Domain { get; init; }
        public string Action { get; init; } = "";
    }

    /// <summary>
    /// A user-facing error message with the rank ClassifyTrustTunnelError gave it;
    /// TryCreateUserFacingError prefers higher numbers.
    /// </summary>
    private sealed record TrustTunnelErrorCandidate(
        int Priority,
        string Message);

    public IObservable<VpnState> StateStream => _stateSubject;
    public IObservable<LogEntry> LogStream => _logSubject;
    public IObservable<IReadOnlyList<ConnectionActivity>> ConnectionActivityStream => _activitySubject;
    public VpnState CurrentState => _currentState;
    public TalleTia.Core.Enums.VpnProtocol Protocol => TalleTia.Core.Enums.VpnProtocol.TrustTunnel;
    public string DisplayName => TrustTunnelLogSource;

    /// <summary>
    /// Can be set at any time but only takes effect at the next ResolveBinaryPath call, which
    /// ignores a value whose file does not exist.
    /// </summary>
    public string? BinaryPath
    {
        get => _binaryPath;
        set => _binaryPath = value;
    }

    /// <summary>
    /// Connects one profile. Under the lifecycle lock it drops what is left of the last run,
    /// resolves the binary and the runtime config, resets per-session state, records a session,
    /// publishes Connecting and starts the client. It returns once the start request has gone out;
    /// UpdateStateFromLog publishes Connected later, when the log shows a connected marker. A
    /// failed start publishes Error, finalizes the session as Error and rethrows.
    /// </summary>
    public async Task ConnectAsync(VpnConfig config, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(config);

        await _lifecycleLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Clearing the flag turns exit handling and keep-alive back on for the session about
            // to start.
            _manualDisconnectRequested = false;
            // Cancels any scheduled keep-alive reconnect and resets its in-flight flag. When the
            // reconnect task itself calls ConnectAsync it passes CancellationToken.None, so
            // cancelling its own source does not abort this call.
            CancelKeepAliveReconnect();

            // Disposes an exited process object from the previous run, along with its token source
            // and any helper runtime directory.
            CleanupExitedProcess();

            if (HasRunningVpnSession())
            {
                // A second connect during an active or pending session returns quietly and keeps
                // the current profile, even if config names a different one.
                if (_currentState.Status is VpnStatus.Connected or VpnStatus.Connecting)
                {
                    _logger.LogInformation("Connect ignored: VPN session is already {Status}", _currentState.Status);
                    return;
                }

                _logger.LogWarning("Stopping stale VPN session before reconnect. Current state: {Status}", _currentState.Status);
                // A leftover session in Error state is recorded as Error; any other non-active
                // leftover is recorded as Interrupted.
                await StopCurrentSessionLockedAsync(
                    _currentState.Status == VpnStatus.Error ? SessionStatus.Error : SessionStatus.Interrupted,
                    _currentState.ErrorMessage).ConfigureAwait(false);
            }

            // This throws after any stale session was stopped but before a new session row or the
            // Connecting state exists.
            var binary = ResolveBinaryPath();
            if (binary is null)
                throw new FileNotFoundException("Не удалось найти бинарник trusttunnel_client. Укажите BinaryPath или установите клиент.");

            // Returns a staged, generated or original TOML path. For TUN profiles this step also
            // resolves endpoint host names, so it can take a while.
            var configPath = await ResolveConfigPathAsync(config, ct).ConfigureAwait(false);

            // Per-session state is reset only once the config is ready, so a failure above leaves
            // the previous profile and counters in place.
            _activeConfig = config;
            _sessionBytesUploaded = 0;
            _sessionBytesDownloaded = 0;
            _lastStdoutLevel = LogLevel.Info;
            _lastStderrLevel = LogLevel.Info;
            ClearPendingConnectionActivities();
            ClearConnectionDiagnostics();

            // The session is inserted as Interrupted and only rewritten by FinalizeCurrentSession. If
            // the app dies mid-session, the stored row stays Interrupted.
            _currentSession = new ConnectionSession
            {
                ConfigName = config.Name,
                StartedAt = DateTime.UtcNow,
                Status = SessionStatus.Interrupted,
            };
            // The insert runs on the thread pool and a failure is only logged; connecting goes on
            // either way.
            PersistSessionInsertFireAndForget(_currentSession);

            PublishState(new VpnState(VpnStatus.Connecting, config.Name));

            // Route order: a non-root Linux/macOS run that has a helper uses the helper, and a
            // non-elevated Windows run uses the service or the elevated relaunch. Everything else
            // starts a local process: root, elevated Windows, and Linux without a helper.
            if (UseHelperForVpn)
            {
                await StartViaHelperAsync(binary, configPath, ct).ConfigureAwait(false);
            }
            else if (UseWindowsHelperForVpn)
            {
                await StartViaWindowsServiceOrHelperAsync(binary, configPath, ct).ConfigureAwait(false);
            }
            else
            {
                StartViaLocalProcess(binary, configPath, ct);
            }
        }
        finally
        {
            // Released in finally so that a start route that throws does not leave the lock held.
            _lifecycleLock.Release();
        }
    }

    /// <summary>
    /// На Linux/macOS с приложением не от root — запускаем через привилегированный хелпер.
    /// От root — спавним напрямую.
    /// </summary>
    private bool UseHelperForVpn =>
        (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
        && !LinuxSignaling.IsRoot()
        && _helper is not null;

    /// <summary>
    /// Elevation is checked on every access, so an elevated app always takes the local-process
    /// route.
    /// </summary>
    private static bool UseWindowsHelperForVpn =>
        OperatingSystem.IsWindows()
        && !WindowsElevation.IsCurrentProcessElevated();

    /// <summary>
    /// Uses the Windows service when a service client exists and the binary passes
    /// IsSupportedTrustTunnelBinary; otherwise it relaunches this app elevated. A failure on the
    /// service route does not fall back to the elevated relaunch: it publishes Error and rethrows.
    /// </summary>
    private async Task StartViaWindowsServiceOrHelperAsync(string binary, string configPath, CancellationToken ct)
    {
        if (OperatingSystem.IsWindows()
            && _windowsServiceClient is not null
            && WindowsVpnServiceInstaller.IsSupportedTrustTunnelBinary(binary))
        {
            try
            {
                await WindowsVpnServiceInstaller.EnsureInstalledAndRunningAsync(ct).ConfigureAwait(false);
                await StartViaWindowsServiceAsync(binary, configPath, ct).ConfigureAwait(false);
                return;
            }
            catch (Exception ex)
            {
                // Detaching again does no harm because each handler is checked for null, and it
                // covers a failure in either call above.
                DetachWindowsServiceHandlers();
                FinalizeCurrentSession(SessionStatus.Error, "Failed to start trusttunnel_client via Windows service");
                PublishState(new VpnState(
                    VpnStatus.Error,
                    _activeConfig?.Name,
                    "Не удалось запустить VPN через системный helper Windows."));
                _logger.LogWarning(ex, "Windows VPN helper service start failed");
                throw;
            }
        }

        StartViaWindowsHelper(binary, configPath, ct);
    }

    /// <summary>
    /// Attaches log and exit handlers to the service client and sends vpn-start with the config
    /// text. Log lines arrive with a stream name, and only the exact name "stderr" is treated as
    /// error output.
    /// </summary>
    private async Task StartViaWindowsServiceAsync(string binary, string configPath, CancellationToken ct)
    {
        var client = _windowsServiceClient ?? throw new InvalidOperationException("Windows VPN helper service client is unavailable.");
        _windowsServiceLogHandler = (stream, line) =>
        {
            var isErr = string.Equals(stream, "stderr", StringComparison.Ordinal);
            HandleVpnLogLine(line, isErr);
        };
        _windowsServiceExitedHandler = exitCode =>
        {
            _logger.LogInformation("VPN process (Windows service) exited, code={Code}", exitCode);
            HandleWindowsServiceVpnExited();
        };
        // The handlers are attached before vpn-start is sent, so events raised in response reach
        // them; from this point HasRunningVpnSession reports a session.
        client.VpnLogReceived += _windowsServiceLogHandler;
        client.VpnExited += _windowsServiceExitedHandler;

        _logger.LogInformation(
            "Starting trusttunnel_client (via Windows service): {Binary} --config <staged>", binary);
        try
        {
            // The service is sent the staged TOML's contents rather than its path.
            var configContent = await File.ReadAllTextAsync(configPath, Encoding.UTF8, ct).ConfigureAwait(false);
            await client.SendAsync("vpn-start", new { binary, configContent, logLevel = "debug" }, ct).ConfigureAwait(false);
        }
        catch
        {
            // Only the handlers are removed here; the caller deals with state and session for this
            // failure.
            DetachWindowsServiceHandlers();
            throw;
        }
    }

    /// <summary>
    /// Relaunches this executable elevated with the "runas" verb. It passes the helper argument,
    /// the binary, the config, a log file, a stop file, this process id and the log level. Output
    /// comes back through the log file, which TailWindowsHelperLogAsync tails, and a stop is
    /// requested by writing the stop file (see TerminateProcessAsync).
    /// </summary>
    private void StartViaWindowsHelper(string binary, string configPath, CancellationToken ct)
    {
        var selfExe = Environment.ProcessPath
            ?? throw new InvalidOperationException("Не удалось определить путь к TalleTia.App.exe.");

        // A new GUID directory for each start keeps the log and stop files of different runs
        // apart; CleanupProcessInternal deletes it.
        var runtimeDir = Path.Combine(
            Path.GetTempPath(),
            "TalleTia",
            "windows-helper",
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(runtimeDir);

        var logPath = Path.Combine(runtimeDir, "vpn.log");
        var stopPath = Path.Combine(runtimeDir, "stop");
        // The log file is created empty before launch so the tail loop has a file to open from its
        // first pass.
        File.WriteAllText(logPath, string.Empty, Encoding.UTF8);

        _processCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _windowsHelperRuntimeDir = runtimeDir;
        _windowsHelperStopFile = stopPath;

        // Shell execution is what allows the "runas" verb, and it rules out redirected output,
        // which is why the helper writes to a file instead.
        var psi = new ProcessStartInfo
        {
            FileName = selfExe,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Minimized,
        };
        psi.ArgumentList.Add(WindowsVpnHelper.Argument);
        psi.ArgumentList.Add("--binary");
        psi.ArgumentList.Add(binary);
        psi.ArgumentList.Add("--config");
        psi.ArgumentList.Add(configPath);
        psi.ArgumentList.Add("--log");
        psi.ArgumentList.Add(logPath);
        psi.ArgumentList.Add("--stop");
        psi.ArgumentList.Add(stopPath);
        psi.ArgumentList.Add("--owner-pid");
        // Invariant culture keeps the process id free of culture-specific number formatting.
        psi.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        psi.ArgumentList.Add("--log-level");
        psi.ArgumentList.Add("debug");

        _logger.LogInformation(
            "Starting Windows elevated helper: {Self} {Binary} --config {Config}",
            selfExe,
            binary,
            configPath);
        try
        {
            // With shell execution, Process.Start may return null; that counts as a failed start.
            var proc = Process.Start(psi)
                       ?? throw new InvalidOperationException("Не удалось запустить Windows elevated helper.");
            proc.EnableRaisingEvents = true;
            proc.Exited += OnProcessExited;
            _process = proc;
            // This route stops through the stop-file branch of TerminateProcessAsync, so the
            // pkexec flag must stay off.
            _processNeedsPkexecKill = false;

            var token = _processCts.Token;
            // The tail task uses the linked token, so it stops when CleanupProcessInternal cancels
            // _processCts or when the connect token is cancelled.
            _windowsHelperLogTask = Task.Run(() => TailWindowsHelperLogAsync(logPath, token), token);
        }
        catch (Exception ex)
        {
            // Here cleanup runs before FinalizeCurrentSession, unlike on the local route. The
            // session still records Error, because only a Success status is rewritten.
            CleanupProcessInternal();
            FinalizeCurrentSession(SessionStatus.Error, "Failed to start Windows elevated helper");
            PublishState(new VpnState(VpnStatus.Error, _activeConfig?.Name, "Не удалось получить права администратора для запуска VPN."));
            _logger.LogWarning(ex, "Windows elevated helper start failed");
            throw;
        }
    }

    /// <summary>
    /// Starts the client as a child process with redirected output, through pkexec on non-root
    /// Linux, and reads stdout and stderr on two background tasks.
    /// </summary>
    private void StartViaLocalProcess(string binary, string configPath, CancellationToken ct)
    {
        _processCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // BuildStartInfo throws when root is needed and pkexec is missing; that failure ends
            // the attempt the same way as a failed start.
            var psi = BuildStartInfo(binary, configPath);

            _process = new Process
            {
                StartInfo = psi,
                EnableRaisingEvents = true,
            };
            _process.Exited += OnProcessExited;

            _logger.LogInformation("Starting trusttunnel_client (local): {Binary} --config {Config}", binary, configPath);
            if (!_process.Start())
                throw new InvalidOperationException("Не удалось запустить trusttunnel_client.");
        }
        catch (Exception ex)
        {
            // Finalize runs before cleanup and while the state is still Connecting, so the session
            // is recorded as Error with its message. Then Error is published, as on the helper paths.
            FinalizeCurrentSession(SessionStatus.Error, "Failed to start trusttunnel_client");
            CleanupProcessInternal();
            PublishState(new VpnState(VpnStatus.Error, _activeConfig?.Name, ex.Message));
            throw;
        }

        // Both readers share one token, so cancelling _processCts stops them together, and each
        // also ends on its own at end of file. The two tasks run at the same time, so
        // HandleVpnLogLine can be entered from both.
        var token = _processCts.Token;

        _ = Task.Run(() => ReadStreamAsync(_process!.StandardOutput, stderr: false, token), token);
        _ = Task.Run(() => ReadStreamAsync(_process!.StandardError, stderr: true, token), token);
    }

    /// <summary>
    /// Sends vpn-start with the config path to the privileged helper and listens for its log and
    /// exit events. If the send fails, the handlers are detached, the session is finalized as
    /// Error, Error is published and the exception is rethrown.
    /// </summary>
    private async Task StartViaHelperAsync(string binary, string configPath, CancellationToken ct)
    {
        // Linux helper: запускает процесс от root, фоном читает stdout/stderr и шлёт в IPC.
        var helper = _helper!;

        _helperLogHandler = (stream, line) =>
        {
            var isErr = string.Equals(stream, "stderr", StringComparison.Ordinal);
            HandleVpnLogLine(line, isErr);
        };
        _helperExitedHandler = exitCode =>
        {
            _logger.LogInformation("VPN process (helper) exited, code={Code}", exitCode);
            HandleHelperVpnExited();
        };
        // With the handlers attached before vpn-start, HasRunningVpnSession reports a session as
        // soon as the request goes out.
        helper.VpnLogReceived += _helperLogHandler;
        helper.VpnExited += _helperExitedHandler;

        _logger.LogInformation(
            "Starting trusttunnel_client (via helper): {Binary} --config {Config}", binary, configPath);
        try
        {
            // The helper is sent the staged file's path rather than its contents.
            await helper.SendAsync("vpn-start", new { binary, configPath, logLevel = "debug" }, ct).ConfigureAwait(false);
        }
        catch
        {
            DetachHelperHandlers();
            FinalizeCurrentSession(SessionStatus.Error, "Failed to start trusttunnel_client via helper");
            PublishState(new VpnState(VpnStatus.Error, _activeConfig?.Name, "Не удалось запустить VPN через привилегированный хелпер."));
            throw;
        }
    }

    /// <summary>
    /// Unsubscribes each helper handler and sets it to null. The null is what tells
    /// HasRunningVpnSession, StopCurrentSessionLockedAsync and Dispose that no helper session
    /// remains. Calling it twice does no harm.
    /// </summary>
    private void DetachHelperHandlers()
    {
        if (_helper is null)
            return;
        if (_helperLogHandler is not null)
        {
            _helper.VpnLogReceived -= _helperLogHandler;
            _helperLogHandler = null;
        }
        if (_helperExitedHandler is not null)
        {
            _helper.VpnExited -= _helperExitedHandler;
            _helperExitedHandler = null;
        }
    }

    private void DetachWindowsServiceHandlers()
    {
        if (_windowsServiceClient is null)
            return;
        if (_windowsServiceLogHandler is not null)
        {
            _windowsServiceClient.VpnLogReceived -= _windowsServiceLogHandler;
            _windowsServiceLogHandler = null;
        }
        if (_windowsServiceExitedHandler is not null)
        {
            _windowsServiceClient.VpnExited -= _windowsServiceExitedHandler;
            _windowsServiceExitedHandler = null;
        }
    }

    /// <summary>
    /// Stop requested by the user. The flag is set first so the exit handlers ignore the exit this
    /// stop causes and keep-alive stays off. The session is stored as Success only if the state was
    /// Connected; FinalizeCurrentSession turns an earlier stop into Interrupted.
    /// </summary>
    public async Task DisconnectAsync()
    {
        await _lifecycleLock.WaitAsync().ConfigureAwait(false);
        try
        {
            _manualDisconnectRequested = true;
            CancelKeepAliveReconnect();
            await StopCurrentSessionLockedAsync(SessionStatus.Success, null).ConfigureAwait(false);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <summary>
    /// Stops the session as Interrupted, then kills every trusttunnel_client process found by name,
    /// including ones this instance did not start.
    /// </summary>
    public async Task ForceStopAsync()
    {
        await _lifecycleLock.WaitAsync().ConfigureAwait(false);
        try
        {
            _manualDisconnectRequested = true;
            CancelKeepAliveReconnect();

            await StopCurrentSessionLockedAsync(SessionStatus.Interrupted, null).ConfigureAwait(false);
            // An exception from the kill step reaches the caller. The lock is still released, but
            // the Disconnected publish below is skipped.
            await KillLingeringTrustTunnelProcessesAsync().ConfigureAwait(false);

            // StopCurrentSessionLockedAsync has already published Disconnected. Publishing it
            // again notifies subscribers once more, and PersistStateTransitionFireAndForget skips
            // it because the status did not change.
            PublishState(new VpnState(VpnStatus.Disconnected, _activeConfig?.Name));
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <summary>
    /// Runs the binary with --version and returns the first version-like token from stdout, or from
    /// stderr when stdout is blank. Returns null when no binary is found or the run throws.
    /// </summary>
    public async Task<string?> GetBinaryVersionAsync()
    {
        var binary = ResolveBinaryPath();
        if (binary is null)
            return null;

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = binary,
                Arguments = "--version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using var proc = Process.Start(psi);
            if (proc is null)
                return null;

            var stdout = await proc.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            var stderr = await proc.StandardError.ReadToEndAsync().ConfigureAwait(false);
            await proc.WaitForExitAsync().ConfigureAwait(false);

            // Example: the output "trusttunnel_client 1.4.2-rc1" yields "1.4.2-rc1". Output with
            // no digits-dot-digits run is returned trimmed, as it stands.
            var combined = string.IsNullOrWhiteSpace(stdout) ? stderr : stdout;
            var match = VersionRegex().Match(combined);
            return match.Success ? match.Value : combined.Trim();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось получить версию trusttunnel_client");
            return null;
        }
    }

    /// <summary>
    /// Runs on the thread pool because ResolveBinaryPath checks files and walks PATH.
    /// </summary>
    public Task<bool> IsBinaryInstalledAsync() => Task.Run(() =>
    {
        var path = ResolveBinaryPath();
        return path is not null && File.Exists(path);
    });

    /// <summary>
    /// Checks a profile file without running the client. It checks TOML syntax, an [endpoint] table
    /// with non-blank hostname, username and password and a non-empty addresses array, and a
    /// [listener] table with tun or socks. Only a blank path throws; a missing file, syntax errors
    /// and parse exceptions all become failed results. Every structural error is collected, not
    /// just the first.
    /// </summary>
    public async Task<ValidationResult> ValidateConfigAsync(string configPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(configPath);

        if (!File.Exists(configPath))
            return ValidationResult.Fail($"Файл конфигурации не найден: {configPath}");

        try
        {
            var text = await File.ReadAllTextAsync(configPath, ct).ConfigureAwait(false);
            var doc = Toml.Parse(text);
            if (doc.HasErrors)
                return ValidationResult.Fail(doc.Diagnostics.Select(d => d.Message).ToArray());

            var model = Toml.ToModel(doc);
            var errors = new List<string>();

            if (model.TryGetValue("endpoint", out var epObj) && epObj is TomlTable ep)
            {
                if (string.IsNullOrWhiteSpace(GetTomlString(ep, "hostname")))
                    errors.Add("endpoint.hostname обязательно и не может быть пустым");
                // addresses must be a TOML array; a single string and an empty array both fail.
                if (!ep.TryGetValue("addresses", out var addrObj) || addrObj is not TomlArray addr || addr.Count == 0)
                    errors.Add("endpoint.addresses должен содержать хотя бы один адрес");
                if (string.IsNullOrWhiteSpace(GetTomlString(ep, "username")))
                    errors.Add("endpoint.username обязателен");
                if (string.IsNullOrWhiteSpace(GetTomlString(ep, "password")))
                    errors.Add("endpoint.password обязателен");
            }
            else
            {
                errors.Add("Отсутствует секция [endpoint]");
            }

            if (model.TryGetValue("listener", out var liObj) && liObj is TomlTable li)
            {
                // Only the presence of the key is checked; what it contains is not.
                if (!li.ContainsKey("tun") && !li.ContainsKey("socks"))
                    errors.Add("Секция [listener] должна содержать подраздел tun или socks");
            }
            else
            {
                errors.Add("Отсутствует секция [listener]");
            }

            return errors.Count == 0
                ? ValidationResult.Ok
                : ValidationResult.Fail(errors.ToArray());
        }
        catch (Exception ex)
        {
            // Exceptions from reading the file or building the model become a single failure
            // message.
            return ValidationResult.Fail($"Ошибка при разборе TOML: {ex.Message}");
        }
    }

    /// <summary>
    /// A value that is not a string gives null, so callers treat a field of the wrong type the same
    /// as a missing one.
    /// </summary>
    private static string? GetTomlString(TomlTable table, string key) =>
        table.TryGetValue(key, out var v) && v is string s ? s : null;

    /// <summary>
    /// Tears down without taking the lifecycle lock, blocking on async calls. The order is: cancel
    /// keep-alive, cancel the readers, stop a local or elevated-helper process, and ask the helper
    /// and the service to stop before detaching their handlers. Then it clears process state,
    /// disposes the service client, stops each flush timer and runs one last flush. Calls that
    /// reach processes, the helper or the service have empty catches, so one failure does not skip
    /// the steps after it.
    /// </summary>
    public void Dispose()
    {
        try { _keepAliveReconnectCts?.Cancel(); } catch { }

        try { _processCts?.Cancel(); } catch { }
        if (_process is { HasExited: false } p)
        {
            try { TerminateProcessAsync(p).GetAwaiter().GetResult(); } catch { }
        }
        if (_helperLogHandler is not null || _helperExitedHandler is not null)
        {
            // Best-effort: просим хелпер остановить наш процесс до отцепки обработчиков.
            try { _helper?.SendAsync("vpn-stop").GetAwaiter().GetResult(); } catch { }
            DetachHelperHandlers();
        }
        if (_windowsServiceLogHandler is not null || _windowsServiceExitedHandler is not null)
        {
            try { _windowsServiceClient?.SendAsync("vpn-stop").GetAwaiter().GetResult(); } catch { }
            DetachWindowsServiceHandlers();
        }
        CleanupProcessInternal();
        try { _windowsServiceClient?.DisposeAsync().AsTask().GetAwaiter().GetResult(); } catch { }
        // Each final flush moves at most 1000 queued items and starts their insert on a background
        // task. If a timer tick is still flushing, the in-flight flag makes this call return
        // without doing anything.
        _activityFlushTimer.Dispose();
        FlushActivityBatch();
        _logFlushTimer.Dispose();
        FlushLogBatch();
        _stateSubject.Dispose();
        _logSubject.Dispose();
        _activitySubject.Dispose();
        _lifecycleLock.Dispose();
    }

    /// <summary>
    /// Exit event of the local process or the elevated helper. A stop started by the user or by the
    /// keep-alive restart owns the session, so in that case the handler does nothing. Otherwise, an
    /// exit while Connected or Connecting finalizes the session as Interrupted, then either
    /// schedules a reconnect and shows Connecting or shows Disconnected. The process object is left
    /// for CleanupExitedProcess on the next connect or reconnect.
    /// </summary>
    private void OnProcessExited(object? sender, EventArgs e)
    {
        if (_manualDisconnectRequested || _keepAliveRestartRequested)
            return;

        if (_currentState.Status is VpnStatus.Connected or VpnStatus.Connecting)
        {
            // Read before PublishState replaces the state, so the error text of the drop carries
            // over into the session and the Connecting state.
            var activeConfigName = _activeConfig?.Name;
            var errorMessage = _currentState.ErrorMessage;

            // Polling stops before the session is finalized, so the counters cannot change while
            // it is written.
            StopTrafficPolling();
            FinalizeCurrentSession(SessionStatus.Interrupted, errorMessage);
            if (ScheduleKeepAliveReconnect(errorMessage))
            {
                PublishState(new VpnState(VpnStatus.Connecting, activeConfigName, errorMessage));
                return;
            }

            PublishState(new VpnState(VpnStatus.Disconnected, activeConfigName));
        }
    }

    /// <summary>
    /// A session counts as running if the local or elevated-helper process is alive, or if any
    /// helper or service handler is still attached. The remote routes have no Process object here,
    /// so their handlers stand in for them.
    /// </summary>
    private bool HasRunningVpnSession() =>
        _process is { HasExited: false }
        || _helperLogHandler is not null
        || _helperExitedHandler is not null
        || _windowsServiceLogHandler is not null
        || _windowsServiceExitedHandler is not null;

    /// <summary>
    /// An exited process is disposed so it is not treated as the current one again.
    /// </summary>
    private void CleanupExitedProcess()
    {
        if (_process is { HasExited: true })
            CleanupProcessInternal();
    }

    /// <summary>
    /// Evaluated on every call, so turning the setting off or disconnecting manually stops a
    /// pending reconnect at its next check.
    /// </summary>
    private bool ShouldKeepConnectionAlive() =>
        _settingsService.Current.KeepConnectionAlive
        && !_manualDisconnectRequested
        && _activeConfig is not null;

    /// <summary>
    /// Returns true when a reconnect is now scheduled or already was, and false when keep-alive
    /// does not apply; callers publish Connecting on true. The task waits KeepAliveReconnectDelay,
    /// checks again and calls ReconnectKeepAliveAsync. After a failure it publishes Error and
    /// schedules itself again, so it retries every three seconds while keep-alive applies.
    /// </summary>
    private bool ScheduleKeepAliveReconnect(string? errorMessage)
    {
        if (!ShouldKeepConnectionAlive())
            return false;

        var config = _activeConfig;
        if (config is null)
            return false;

        // Compare-and-swap lets only one caller start the task; later callers see 1 and report a
        // reconnect as pending.
        if (Interlocked.CompareExchange(ref _keepAliveReconnectInFlight, 1, 0) != 0)
            return true;

        var cts = new CancellationTokenSource();
        _keepAliveReconnectCts = cts;
        _logger.LogInformation("Keep-alive reconnect scheduled for VPN profile {Name}", config.Name);

        _ = Task.Run(async () =>
        {
            var retryAfterFailure = false;
            string? retryError = null;
            try
            {
                // Cancellation from CancelKeepAliveReconnect lands in the empty
                // OperationCanceledException catch, so no retry follows it.
                await Task.Delay(KeepAliveReconnectDelay, cts.Token).ConfigureAwait(false);
                if (!ShouldKeepConnectionAlive())
                    return;

                await ReconnectKeepAliveAsync(config, errorMessage, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                retryAfterFailure = true;
                retryError = ex.Message;
                _logger.LogWarning(ex, "Keep-alive reconnect failed for VPN profile {Name}", config.Name);
                PublishState(new VpnState(VpnStatus.Error, config.Name, ex.Message));
            }
            finally
            {
                // The field is cleared only if it still holds this task's source;
                // CancelKeepAliveReconnect may already have swapped it out.
                if (ReferenceEquals(_keepAliveReconnectCts, cts))
                    _keepAliveReconnectCts = null;
                cts.Dispose();
                // The flag must be back at 0 before the retry below, or the retry's
                // compare-and-swap would see 1 and schedule nothing.
                Interlocked.Exchange(ref _keepAliveReconnectInFlight, 0);

                if (retryAfterFailure && ShouldKeepConnectionAlive())
                    ScheduleKeepAliveReconnect(retryError);
            }
        });

        return true;
    }

    /// <summary>
    /// Swaps the source out atomically so only one caller cancels it. Cancel on a source the task
    /// has already disposed throws, hence the empty catch.
    /// </summary>
    private void CancelKeepAliveReconnect()
    {
        var cts = Interlocked.Exchange(ref _keepAliveReconnectCts, null);
        try
        {
            cts?.Cancel();
        }
        catch
        {
        }
        // Resetting the flag lets a new reconnect be scheduled right away, even if the old task
        // has not reached its finally block yet.
        Interlocked.Exchange(ref _keepAliveReconnectInFlight, 0);
    }

    /// <summary>
    /// Under the lock, it stops what is left of the old session and records it as Error.
    /// _keepAliveRestartRequested is set during that stop so the exit handlers ignore it. With no
    /// running session, it only disposes an exited process. The lock is released before
    /// ConnectAsync, which takes the same non-reentrant semaphore. Keep-alive is checked again
    /// under the lock and once more after it, since a user call can run in between.
    /// </summary>
    private async Task ReconnectKeepAliveAsync(VpnConfig config, string? errorMessage, CancellationToken ct)
    {
        await _lifecycleLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!ShouldKeepConnectionAlive())
                return;

            if (HasRunningVpnSession())
            {
                _keepAliveRestartRequested = true;
                try
                {
                    await StopCurrentSessionLockedAsync(SessionStatus.Error, errorMessage).ConfigureAwait(false);
                }
                finally
                {
                    _keepAliveRestartRequested = false;
                }
            }
            else
            {
                CleanupExitedProcess();
            }
        }
        finally
        {
            _lifecycleLock.Release();
        }

        if (!ShouldKeepConnectionAlive())
            return;

        // CancellationToken.None is passed so the CancelKeepAliveReconnect at the start of
        // ConnectAsync cannot cancel this connect.
        await ConnectAsync(config, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Stops whichever route is active and leaves the state Disconnected; the caller holds the
    /// lifecycle lock. Routes are checked in this order: Windows service handlers, helper handlers,
    /// no process at all, then a local or elevated-helper process. Every branch stops traffic
    /// polling and finalizes the session with the given status before it publishes Disconnected.
    /// </summary>
    private async Task StopCurrentSessionLockedAsync(SessionStatus status, string? errorMessage)
    {
        // A failed vpn-stop is only logged. The handlers are detached anyway, so local state is
        // reset whatever the remote side answered.
        if (_windowsServiceLogHandler is not null || _windowsServiceExitedHandler is not null)
        {
            try
            {
                if (_windowsServiceClient is not null)
                    await _windowsServiceClient.SendAsync("vpn-stop").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ошибка при остановке VPN через Windows service");
            }

            DetachWindowsServiceHandlers();
            StopTrafficPolling();
            FinalizeCurrentSession(status, errorMessage);
            PublishState(new VpnState(VpnStatus.Disconnected, _activeConfig?.Name));
            return;
        }

        if (_helperLogHandler is not null || _helperExitedHandler is not null)
        {
            try
            {
                if (_helper is not null)
                    await _helper.SendAsync("vpn-stop").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ошибка при остановке VPN через helper");
            }

            DetachHelperHandlers();
            StopTrafficPolling();
            FinalizeCurrentSession(status, errorMessage);
            PublishState(new VpnState(VpnStatus.Disconnected, _activeConfig?.Name));
            return;
        }

        // With no process and no handlers there is nothing to stop, but the session is still
        // finalized and Disconnected published, so a start that failed before any process existed
        // is also closed out.
        var proc = _process;
        if (proc is null)
        {
            StopTrafficPolling();
            FinalizeCurrentSession(status, errorMessage);
            PublishState(new VpnState(VpnStatus.Disconnected, _activeConfig?.Name));
            return;
        }

        try
        {
            // Cancelling first stops the readers and the helper log tail, so lines written while
            // the process shuts down are not processed.
            _processCts?.Cancel();

            if (!proc.HasExited)
                await TerminateProcessAsync(proc).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка при завершении процесса trusttunnel_client");
        }

        CleanupProcessInternal();
        FinalizeCurrentSession(status, errorMessage);
        PublishState(new VpnState(VpnStatus.Disconnected, _activeConfig?.Name));
    }

    /// <summary>
    /// Reads one redirected stream line by line until end of file or cancellation; any other read
    /// error is logged and ends the loop.
    /// </summary>
    private async Task ReadStreamAsync(StreamReader reader, bool stderr, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (line is null)
                    break;

                HandleVpnLogLine(line, stderr);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка чтения {Stream} trusttunnel_client", stderr ? "stderr" : "stdout");
        }
    }

    /// <summary>
    /// Tails the elevated helper's log file by polling every 150 ms. Each pass reopens the file
    /// with read, write and delete sharing, reads from the last position to the end and passes
    /// complete lines on. The loop ends when the helper has exited and a pass found no new data;
    /// any unterminated last line is then flushed.
    /// </summary>
    private async Task TailWindowsHelperLogAsync(string logPath, CancellationToken ct)
    {
        long position = 0;
        var pending = new StringBuilder();

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var hadData = false;
                if (File.Exists(logPath))
                {
                    await using var stream = new FileStream(
                        logPath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);

                    // A file shorter than the saved position was recreated or truncated, so
                    // reading starts again at the beginning.
                    if (stream.Length < position)
                        position = 0;

                    if (stream.Length > position)
                    {
                        stream.Position = position;
                        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 4096, leaveOpen: true);
                        var chunk = await reader.ReadToEndAsync(ct).ConfigureAwait(false);
                        position = stream.Position;

                        if (chunk.Length > 0)
                        {
                            pending.Append(chunk);
                            DrainWindowsHelperLogBuffer(pending);
                            hadData = true;
                        }
                    }
                }

                // Requiring a pass without data after the exit lets output written just before the
                // exit still be read.
                if (_process is { HasExited: true } && !hadData)
                    break;

                await Task.Delay(150, ct).ConfigureAwait(false);
            }

            // Reached only when the loop ends normally; after cancellation the partial line is
            // dropped.
            DrainWindowsHelperLogBuffer(pending, flushTail: true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка чтения лога Windows elevated helper");
        }
    }

    /// <summary>
    /// Splits complete lines off the front of the buffer. Example: the buffer "O\tup\r\nE\tpa"
    /// emits "O\tup" and keeps "E\tpa"; with flushTail the leftover "E\tpa" is emitted as a line of
    /// its own.
    /// </summary>
    private void DrainWindowsHelperLogBuffer(StringBuilder buffer, bool flushTail = false)
    {
        while (true)
        {
            var text = buffer.ToString();
            var newlineIndex = text.IndexOf('\n');
            if (newlineIndex < 0)
            {
                if (flushTail && text.Length > 0)
                {
                    buffer.Clear();
                    HandleWindowsHelperLogLine(text);
                }

                return;
            }

            // Only a trailing carriage return is removed, so CRLF and LF files produce the same
            // lines.
            var line = text[..newlineIndex].TrimEnd('\r');
            buffer.Remove(0, newlineIndex + 1);
            HandleWindowsHelperLogLine(line);
        }
    }

    /// <summary>
    /// A line made of one letter, a tab and a payload is split: 'E' marks stderr and any other
    /// letter stdout, so "E\tfailed" gives the payload "failed" on stderr. Lines without that
    /// prefix are treated as stderr.
    /// </summary>
    private void HandleWindowsHelperLogLine(string line)
    {
        if (line.Length >= 2 && line[1] == '\t')
        {
            var isErr = line[0] == 'E';
            var payload = line[2..];
            HandleVpnLogLine(payload, isErr);
            return;
        }

        HandleVpnLogLine(line, stderr: true);
    }

    /// <summary>
    /// Single entry point for log lines from all four routes. It parses the line, stamps the
    /// session id, captures diagnostics, decides whether the entry is shown and stored, and always
    /// runs UpdateStateFromLog. Connection-activity lines, and debug lines while debug logs are
    /// off, reach only the activity and state logic.
    /// </summary>
    private void HandleVpnLogLine(string line, bool stderr)
    {
        // A line in neither known format inherits the last level of the same stream, so each
        // continuation line of a multi-line error keeps the Error level and can reach the error
        // branch of UpdateStateFromLog.
        var continuationLevel = stderr ? _lastStderrLevel : _lastStdoutLevel;
        var entry = ParseLogLine(line, stderr, continuationLevel);

        if (stderr)
            _lastStderrLevel = entry.Level;
        else
            _lastStdoutLevel = entry.Level;

        // Tag the entry with the current session id so the stamp lands on
        // both LogStream and the persisted row.
        var sessionId = _currentSession?.Id;
        if (sessionId is not null)
            entry = entry with { SessionId = sessionId };

        // Diagnostics are captured before any filtering, so hidden debug lines still feed the
        // error summary.
        var isConnectionDiagnosticLine = IsConnectionDiagnosticLine(line);
        CaptureConnectionDiagnostic(line);

        // Connection activity lines go to the dedicated activity parser only.
        var isActivityLine = IsConnectionActivityLine(line);

        // Debug lines are hidden unless the setting is on; connection diagnostic lines stay
        // visible at any level.
        var isDebugNoise = !_settingsService.Current.ShowTrustTunnelDebugLogs
                           && entry.Level == LogLevel.Debug
                           && !isConnectionDiagnosticLine;

        // Publishing and storing follow one rule: a line is either both streamed and queued, or
        // neither.
        var shouldPersist = !isActivityLine && !isDebugNoise;

        if (!isActivityLine && !isDebugNoise)
            _logSubject.OnNext(entry);

        if (shouldPersist)
            PersistLogEntryFireAndForget(entry, CancellationToken.None);

        // Runs for every line, filtered or not, so traffic, activity and connection markers are
        // read from all of them.
        UpdateStateFromLog(entry, line);
    }

    /// <summary>
    /// Exit event from the privileged helper. It follows OnProcessExited but also detaches the
    /// helper handlers in every branch, which ends the session as far as HasRunningVpnSession is
    /// concerned.
    /// </summary>
    private void HandleHelperVpnExited()
    {
        if (_manualDisconnectRequested || _keepAliveRestartRequested)
        {
            DetachHelperHandlers();
            StopTrafficPolling();
            return;
        }

        // The session is finalized before detaching and publishing, so it is written while the
        // counters and error text are still in place.
        if (_currentState.Status is VpnStatus.Connected or VpnStatus.Connecting)
        {
            var activeConfigName = _activeConfig?.Name;
            var errorMessage = _currentState.ErrorMessage;

            FinalizeCurrentSession(SessionStatus.Interrupted, errorMessage);
            DetachHelperHandlers();
            StopTrafficPolling();
            if (ScheduleKeepAliveReconnect(errorMessage))
            {
                PublishState(new VpnState(VpnStatus.Connecting, activeConfigName, errorMessage));
                return;
            }

            PublishState(new VpnState(VpnStatus.Disconnected, activeConfigName));
        }
        else
        {
            DetachHelperHandlers();
            StopTrafficPolling();
        }
    }

    /// <summary>
    /// Same decisions as HandleHelperVpnExited, applied to the Windows service handlers.
    /// </summary>
    private void HandleWindowsServiceVpnExited()
    {
        if (_manualDisconnectRequested || _keepAliveRestartRequested)
        {
            DetachWindowsServiceHandlers();
            StopTrafficPolling();
            return;
        }

        if (_currentState.Status is VpnStatus.Connected or VpnStatus.Connecting)
        {
            var activeConfigName = _activeConfig?.Name;
            var errorMessage = _currentState.ErrorMessage;

            FinalizeCurrentSession(SessionStatus.Interrupted, errorMessage);
            DetachWindowsServiceHandlers();
            StopTrafficPolling();
            if (ScheduleKeepAliveReconnect(errorMessage))
            {
                PublishState(new VpnState(VpnStatus.Connecting, activeConfigName, errorMessage));
                return;
            }

            PublishState(new VpnState(VpnStatus.Disconnected, activeConfigName));
        }
        else
        {
            DetachWindowsServiceHandlers();
            StopTrafficPolling();
        }
    }

    /// <summary>
    /// Called for every log line. The five capture calls always run first. Then at most one state
    /// change is made, chosen in this order: a connected marker, a reconnect marker while
    /// Connected, a user-facing error on an Error-level line, or new byte counts while Connected.
    /// </summary>
    private void UpdateStateFromLog(LogEntry entry, string rawLine)
    {
        var hadTrafficUpdate = TryUpdateTrafficCounters(rawLine);
        TryCaptureClientConnectionRequest(rawLine);
        TryCaptureFinalConnectionAction(rawLine);
        TryCaptureConnectionActivity(rawLine);
        TryCaptureDestroyedConnection(rawLine);

        if (IsConnectedMarker(rawLine))
        {
            // Clearing also resets the best error, so errors from a later connection attempt are
            // ranked afresh.
            ClearConnectionDiagnostics();
            var connected = _currentState with
            {
                Status = VpnStatus.Connected,
                ConnectedAt = _currentState.ConnectedAt ?? DateTime.UtcNow,
                ErrorMessage = null,
                BytesUploaded = _sessionBytesUploaded,
                BytesDownloaded = _sessionBytesDownloaded,
            };
            PublishState(connected);
            // Does nothing if polling is already running.
            StartTrafficPolling();
        }
        else if (_currentState.Status == VpnStatus.Connected && IsReconnectingMarker(rawLine))
        {
            // Reached for a reconnect marker while Connected. The state drops back to Connecting
            // without ending the session, and the next connected marker restores Connected.
            PublishState(_currentState with
            {
                Status = VpnStatus.Connecting,
                ErrorMessage = null,
            });
        }
        else if (entry.Level == LogLevel.Error
                 && TryCreateUserFacingError(rawLine, entry.Message, out var friendlyError))
        {
            // Reached only when TryCreateUserFacingError accepted the line; it refuses benign
            // adapter lookups, retry or reconnect lines, and errors ranked below the best one so
            // far.
            PublishState(_currentState with
            {
                Status = VpnStatus.Error,
                ErrorMessage = friendlyError,
            });
            // When keep-alive applies, Connecting is published right after Error and keeps the
            // error message; the reconnect task then stops this client and starts a new one. The
            // Error publish is still stored as a VpnError event first.
            if (ScheduleKeepAliveReconnect(friendlyError))
                PublishState(_currentState with { Status = VpnStatus.Connecting });
        }
        else if (hadTrafficUpdate && _currentState.Status == VpnStatus.Connected)
        {
            // The counters were already raised by TryUpdateTrafficCounters at the top of this
            // method.
            PublishState(_currentState with
            {
                BytesUploaded = _sessionBytesUploaded,
                BytesDownloaded = _sessionBytesDownloaded,
            });
        }
    }

    /// <summary>
    /// Tries every upload and download keyword match on the line, and a counter only moves up.
    /// Example: with counters at 1000 and 5000, "tx_bytes=2048 rx_bytes=4096" raises upload to
    /// 2048, leaves download at 5000 and returns true.
    /// </summary>
    private bool TryUpdateTrafficCounters(string rawLine)
    {
        var updated = false;

        foreach (Match m in UploadedBytesRegex().Matches(rawLine))
        {
            if (long.TryParse(m.Groups["n"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var val)
                && val > _sessionBytesUploaded)
            {
                _sessionBytesUploaded = val;
                updated = true;
            }
        }

        foreach (Match m in DownloadedBytesRegex().Matches(rawLine))
        {
            if (long.TryParse(m.Groups["n"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var val)
                && val > _sessionBytesDownloaded)
            {
                _sessionBytesDownloaded = val;
                updated = true;
            }
        }

        return updated;
    }

    /// <summary>
    /// The first poll comes after one second and then one each second; the cached interface name is
    /// cleared so the search starts over.
    /// </summary>
    private void StartTrafficPolling()
    {
        if (_trafficTimer is not null)
            return;

        _trafficInterface = null;
        _trafficTimer = new Timer(_ => PollTrafficStats(), null,
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Clears the field first, then disposes the timer; with no timer it does nothing.
    /// </summary>
    private void StopTrafficPolling()
    {
        var t = _trafficTimer;
        _trafficTimer = null;
        t?.Dispose();
    }

    /// <summary>
    /// Timer callback. While Connected, it reads the IPv4 byte counts of the tunnel interface and,
    /// when either differs, overwrites the session counters and publishes them. Unlike log parsing,
    /// this can lower a counter, because the values are assigned rather than compared. Errors are
    /// logged at trace level and the next tick tries again.
    /// </summary>
    private void PollTrafficStats()
    {
        try
        {
            if (_currentState.Status != VpnStatus.Connected)
                return;

            var iface = FindTunNetworkInterface(_trafficInterface);
            if (iface is null)
                return;

            // The first interface found is remembered, so later polls stay on it while it is up.
            if (_trafficInterface is null)
                _trafficInterface = iface.Name;

            var stats = iface.GetIPv4Statistics();
            var rx = stats.BytesReceived;
            var tx = stats.BytesSent;

            if (rx == _sessionBytesDownloaded && tx == _sessionBytesUploaded)
                return;

            _sessionBytesDownloaded = rx;
            _sessionBytesUploaded = tx;

            PublishState(_currentState with
            {
                BytesUploaded = tx,
                BytesDownloaded = rx,
            });
        }
        catch (Exception ex)
        {
            _logger.LogTrace(ex, "Traffic poll failed");
        }
    }

    /// <summary>
    /// Finds an interface that is up and looks like the tunnel. A cached name is reused while that
    /// interface is up. On Windows, only a description containing "wintun" or "trusttunnel" counts.
    /// Elsewhere a name starting with "tun", the Tunnel interface type or the same descriptions
    /// count. The first match in system order wins, and any exception gives null.
    /// </summary>
    private static NetworkInterface? FindTunNetworkInterface(string? cachedName)
    {
        try
        {
            var all = NetworkInterface.GetAllNetworkInterfaces();

            if (!string.IsNullOrEmpty(cachedName))
            {
                var cached = all.FirstOrDefault(n =>
                    string.Equals(n.Name, cachedName, StringComparison.Ordinal));
                if (cached is not null && cached.OperationalStatus == OperationalStatus.Up)
                    return cached;
            }

            foreach (var n in all)
            {
                if (n.OperationalStatus != OperationalStatus.Up)
                    continue;
                var desc = n.Description ?? "";
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    if (desc.Contains("wintun", StringComparison.OrdinalIgnoreCase)
                        || desc.Contains("trusttunnel", StringComparison.OrdinalIgnoreCase))
                        return n;
                    continue;
                }

                if (n.Name.StartsWith("tun", StringComparison.OrdinalIgnoreCase))
                    return n;
                if (n.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    return n;
                if (desc.Contains("wintun", StringComparison.OrdinalIgnoreCase)
                    || desc.Contains("trusttunnel", StringComparison.OrdinalIgnoreCase))
                    return n;
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// True for lines in any of the four connection formats; HandleVpnLogLine keeps these out of
    /// the log views and storage.
    /// </summary>
    private static bool IsConnectionActivityLine(string rawLine) =>
        ConnectionInfoRegex().IsMatch(rawLine)
        || ClientConnectionRequestRegex().IsMatch(rawLine)
        || FinalConnectionActionRegex().IsMatch(rawLine)
        || DestroyedConnectionRegex().IsMatch(rawLine);

    /// <summary>
    /// Starts a pending record from a request line. Example: "[L:12-R:7] New client connection
    /// request: A:51000 -&gt; B:443 (proto: 6)" is stored under key 12 with protocol "TCP", source
    /// "A:51000", destination "B:443" and action "Default". A later request with the same key
    /// replaces the record.
    /// </summary>
    private void TryCaptureClientConnectionRequest(string rawLine)
    {
        if (_currentSession is null)
            return;

        var m = ClientConnectionRequestRegex().Match(rawLine);
        if (!m.Success || !TryParseLongGroup(m, "client", out var clientId) || clientId < 0)
            return;

        var pending = new PendingConnectionActivity
        {
            Timestamp = DateTime.UtcNow,
            Protocol = NormalizeProtocol(m.Groups["proto"].Value),
            Source = m.Groups["src"].Value.Trim(),
            Destination = m.Groups["dst"].Value.Trim(),
            Action = "Default",
        };

        lock (_pendingActivityLock)
        {
            _pendingActivityByClientId[clientId] = pending;
            TrimPendingConnectionActivities();
        }
    }

    /// <summary>
    /// Updates the action of an existing keyed record. Example: "[L:12-R:7] Final action:
    /// VPN_SOME_BYPASS" sets record 12's action to "Bypass". A line with no matching record is
    /// ignored.
    /// </summary>
    private void TryCaptureFinalConnectionAction(string rawLine)
    {
        if (_currentSession is null)
            return;

        var m = FinalConnectionActionRegex().Match(rawLine);
        if (!m.Success || !TryParseLongGroup(m, "client", out var clientId) || clientId < 0)
            return;

        var action = NormalizeAction(m.Groups["action"].Value);
        if (string.IsNullOrWhiteSpace(action) || action == "<none>")
            return;

        lock (_pendingActivityLock)
        {
            if (_pendingActivityByClientId.TryGetValue(clientId, out var pending))
                _pendingActivityByClientId[clientId] = pending with { Action = action };
        }
    }

    /// <summary>
    /// Handles lines of the form "PROTO, src -&gt; dst. Action: X". Example: "TCP, A:51000 -&gt;
    /// name (B). Action: bypass" gives domain "name", destination "B" and action "Bypass". The
    /// record is merged into a keyed record whose source and destination are compatible if one
    /// exists, and is otherwise queued as unkeyed.
    /// </summary>
    private void TryCaptureConnectionActivity(string rawLine)
    {
        if (_currentSession is null)
            return;

        var m = ConnectionInfoRegex().Match(rawLine);
        if (!m.Success)
            return;

        var proto = m.Groups["proto"].Value;
        var source = m.Groups["src"].Value.Trim();
        var destination = m.Groups["dst"].Value.Trim();
        var action = NormalizeAction(m.Groups["action"].Value);

        string? domain = null;
        var destinationIp = destination;

        // A destination is split only when there is text before its last '('; "(B)" alone, or a
        // destination without parentheses, stays whole and leaves the domain null.
        var parenIdx = destination.LastIndexOf('(');
        var closeParenIdx = destination.LastIndexOf(')');
        if (parenIdx > 0 && closeParenIdx > parenIdx)
        {
            domain = destination[..parenIdx].Trim();
            destinationIp = destination.Substring(parenIdx + 1, closeParenIdx - parenIdx - 1);
            if (string.IsNullOrEmpty(domain))
                domain = null;
        }

        var pending = new PendingConnectionActivity
        {
            Timestamp = DateTime.UtcNow,
            Protocol = proto.ToUpperInvariant(),
            Source = source,
            Destination = destinationIp,
            Domain = domain,
            Action = action,
        };

        lock (_pendingActivityLock)
        {
            // The first keyed record that matches wins; when several match, the dictionary's
            // enumeration order decides.
            var id = FindPendingConnectionId(pending);
            if (id is long clientId
                && _pendingActivityByClientId.TryGetValue(clientId, out var existing))
            {
                _pendingActivityByClientId[clientId] = MergePendingConnectionActivity(existing, pending);
                return;
            }

            // Trimming after the enqueue keeps the unkeyed queue at the cap by dropping its oldest
            // entries.
            _pendingUnkeyedActivities.Enqueue(pending);
            TrimPendingConnectionActivities();
        }
    }

    /// <summary>
    /// Turns a Destroyed line into a finished ConnectionActivity for the current session. Example:
    /// "[L:12-R:7] name -&gt; Destroyed (download=100, upload=20)" takes keyed record 12, or
    /// failing that an unkeyed record matching "name", and adds 100 bytes down and 20 up. Missing
    /// fields fall back to the domain, the L/R ids and the action "Destroyed".
    /// </summary>
    private void TryCaptureDestroyedConnection(string rawLine)
    {
        var sessionId = _currentSession?.Id;
        if (sessionId is null)
            return;

        var m = DestroyedConnectionRegex().Match(rawLine);
        if (!m.Success)
            return;

        var domain = GetOptionalGroupValue(m, "domain");
        // A count that does not parse, such as one too large for a long, is stored as 0.
        if (!long.TryParse(m.Groups["dl"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var dl))
            dl = 0;
        if (!long.TryParse(m.Groups["ul"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ul))
            ul = 0;
        // The return values are ignored. A missing R part leaves -1, which
        // ResolveDestroyedDestination and TakePendingConnectionActivity treat as absent; a group
        // that is present but does not parse leaves 0 instead (see TryParseLongGroup).
        TryParseLongGroup(m, "client", out var clientId);
        TryParseLongGroup(m, "server", out var serverId);

        // The pending record is removed before the overflow check, so on overflow it is lost along
        // with the new entry.
        var pending = TakePendingConnectionActivity(clientId, domain);

        // Bound buffered activity; if overflowing, drop the new entry.
        if (_activityQueue.Count >= MaxPendingConnectionActivities)
        {
            _logger.LogDebug("Activity queue overflow ({Count}), dropping entry", _activityQueue.Count);
            return;
        }

        // Protocol and source stay empty when no pending record was found; destination and domain
        // fall back to values from the Destroyed line.
        var activity = new ConnectionActivity
        {
            SessionId = sessionId,
            Timestamp = pending?.Timestamp ?? DateTime.UtcNow,
            Protocol = pending?.Protocol ?? "",
            Source = pending?.Source ?? "",
            Destination = ResolveDestroyedDestination(pending, domain, clientId, serverId),
            Domain = pending?.Domain ?? domain,
            Action = string.IsNullOrWhiteSpace(pending?.Action) ? "Destroyed" : pending!.Action,
            BytesDownloaded = dl,
            BytesUploaded = ul,
        };

        _activityQueue.Enqueue(activity);
    }

    /// <summary>
    /// Takes _pendingActivityLock itself. A non-negative client id is looked up first, and the
    /// unkeyed queue is searched by domain only when that lookup finds nothing.
    /// </summary>
    private PendingConnectionActivity? TakePendingConnectionActivity(long clientId, string? domain)
    {
        lock (_pendingActivityLock)
        {
            if (clientId >= 0 && _pendingActivityByClientId.Remove(clientId, out var pending))
                return pending;

            if (!string.IsNullOrWhiteSpace(domain))
            {
                var unkeyed = TakePendingUnkeyedActivity(domain);
                if (unkeyed is not null)
                    return unkeyed;
            }

            return null;
        }
    }

    /// <summary>
    /// Called under _pendingActivityLock. Dequeues every item once, keeps the first match and
    /// enqueues the rest again, so the others keep their order.
    /// </summary>
    private PendingConnectionActivity? TakePendingUnkeyedActivity(string domain)
    {
        var count = _pendingUnkeyedActivities.Count;
        PendingConnectionActivity? match = null;
        for (var i = 0; i < count; i++)
        {
            var candidate = _pendingUnkeyedActivities.Dequeue();
            if (match is null && PendingMatchesDomain(candidate, domain))
                match = candidate;
            else
                _pendingUnkeyedActivities.Enqueue(candidate);
        }
        return match;
    }

    /// <summary>
    /// Called under _pendingActivityLock.
    /// </summary>
    private long? FindPendingConnectionId(PendingConnectionActivity activity)
    {
        foreach (var pair in _pendingActivityByClientId)
        {
            if (PendingMatchesConnectionInfo(pair.Value, activity))
                return pair.Key;
        }
        return null;
    }

    /// <summary>
    /// The update wins for protocol, source, domain and action when its value is not blank; for
    /// destination the existing value wins. Example: a request record with destination "B:443"
    /// merged with an info destination "B" keeps "B:443" and takes the info line's action in place
    /// of "Default".
    /// </summary>
    private static PendingConnectionActivity MergePendingConnectionActivity(
        PendingConnectionActivity existing,
        PendingConnectionActivity update)
    {
        return existing with
        {
            Protocol = string.IsNullOrWhiteSpace(update.Protocol) ? existing.Protocol : update.Protocol,
            Source = string.IsNullOrWhiteSpace(update.Source) ? existing.Source : update.Source,
            Destination = string.IsNullOrWhiteSpace(existing.Destination) ? update.Destination : existing.Destination,
            Domain = string.IsNullOrWhiteSpace(update.Domain) ? existing.Domain : update.Domain,
            Action = string.IsNullOrWhiteSpace(update.Action) ? existing.Action : update.Action,
        };
    }

    /// <summary>
    /// Sources must be exactly equal. A blank destination on either side matches anything;
    /// otherwise the destinations match when they are equal or one contains the other, ignoring
    /// case, as "B:443" and "B" do.
    /// </summary>
    private static bool PendingMatchesConnectionInfo(PendingConnectionActivity pending, PendingConnectionActivity activity)
    {
        if (!string.Equals(pending.Source, activity.Source, StringComparison.Ordinal))
            return false;

        if (string.IsNullOrWhiteSpace(activity.Destination) || string.IsNullOrWhiteSpace(pending.Destination))
            return true;

        return string.Equals(pending.Destination, activity.Destination, StringComparison.OrdinalIgnoreCase)
               || activity.Destination.Contains(pending.Destination, StringComparison.OrdinalIgnoreCase)
               || pending.Destination.Contains(activity.Destination, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank domain never matches. Otherwise the record's domain must equal it, or the record's
    /// destination must equal it, contain it or be contained in it, ignoring case.
    /// </summary>
    private static bool PendingMatchesDomain(PendingConnectionActivity pending, string domain)
    {
        if (string.IsNullOrWhiteSpace(domain))
            return false;

        if (string.Equals(pending.Domain, domain, StringComparison.OrdinalIgnoreCase))
            return true;

        return !string.IsNullOrWhiteSpace(pending.Destination)
               && (string.Equals(pending.Destination, domain, StringComparison.OrdinalIgnoreCase)
                   || pending.Destination.Contains(domain, StringComparison.OrdinalIgnoreCase)
                   || domain.Contains(pending.Destination, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Fallback order: the pending destination, the domain from the line, the connection ids, then
    /// the literal "connection". Example: no pending record, no domain and ids 12 and -1 give
    /// "L:12-R:-1".
    /// </summary>
    private static string ResolveDestroyedDestination(PendingConnectionActivity? pending, string? domain, long clientId, long serverId)
    {
        if (!string.IsNullOrWhiteSpace(pending?.Destination))
            return pending.Destination;

        if (!string.IsNullOrWhiteSpace(domain))
            return domain!;

        if (clientId >= 0 || serverId >= 0)
            return $"L:{clientId}-R:{serverId}";

        return "connection";
    }

    /// <summary>
    /// Called under _pendingActivityLock. The unkeyed queue drops its oldest entries in queue
    /// order; the keyed store sorts by timestamp and removes the surplus. Example: with 4098 keyed
    /// records, the two with the earliest timestamps are removed.
    /// </summary>
    private void TrimPendingConnectionActivities()
    {
        while (_pendingUnkeyedActivities.Count > MaxPendingConnectionActivities)
            _pendingUnkeyedActivities.Dequeue();

        if (_pendingActivityByClientId.Count <= MaxPendingConnectionActivities)
            return;

        foreach (var oldest in _pendingActivityByClientId
                     .OrderBy(pair => pair.Value.Timestamp)
                     .Take(_pendingActivityByClientId.Count - MaxPendingConnectionActivities)
                     .Select(pair => pair.Key)
                     .ToArray())
        {
            _pendingActivityByClientId.Remove(oldest);
        }
    }

    /// <summary>
    /// Called on connect and when a session is finalized, so records from one session are not
    /// matched in the next.
    /// </summary>
    private void ClearPendingConnectionActivities()
    {
        lock (_pendingActivityLock)
        {
            _pendingActivityByClientId.Clear();
            _pendingUnkeyedActivities.Clear();
        }
    }

    /// <summary>
    /// Called by the timer and by Dispose. It takes up to 1000 finished records, inserts them on a
    /// background task and then publishes the same batch on ConnectionActivityStream. Only one
    /// flush runs at a time. A failed insert is logged at debug level, and that batch is neither
    /// retried nor published.
    /// </summary>
    private void FlushActivityBatch()
    {
        if (Interlocked.CompareExchange(ref _activityFlushInFlight, 1, 0) != 0)
            return;

        if (_activityQueue.IsEmpty)
        {
            Interlocked.Exchange(ref _activityFlushInFlight, 0);
            return;
        }

        var batch = new List<ConnectionActivity>(Math.Min(_activityQueue.Count, 1000));
        // Anything beyond 1000 waits for the next tick, so at most 2000 records a second leave the
        // queue.
        while (batch.Count < 1000 && _activityQueue.TryDequeue(out var entry))
            batch.Add(entry);

        if (batch.Count == 0)
        {
            Interlocked.Exchange(ref _activityFlushInFlight, 0);
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await _activityRepository.InsertBatchAsync(batch, CancellationToken.None).ConfigureAwait(false);
                // Subscribers get a batch only after it has been stored.
                _activitySubject.OnNext(batch);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to flush connection activity batch ({Count} items)", batch.Count);
            }
            finally
            {
                Interlocked.Exchange(ref _activityFlushInFlight, 0);
            }
        });
    }

    /// <summary>
    /// Capitalizes an action token. Example: "VPN_SOME_BYPASS" gives "Bypass" and "tunnel" gives
    /// "Tunnel". A "VPN_" token whose only underscore is the one in the prefix stays whole, so
    /// "VPN_X" gives "Vpn_x"; an empty token stays empty.
    /// </summary>
    private static string NormalizeAction(string raw)
    {
        var action = raw;
        if (raw.StartsWith("VPN_", StringComparison.OrdinalIgnoreCase))
        {
            var lastUnderscore = raw.LastIndexOf('_');
            if (lastUnderscore > 3)
                action = raw[(lastUnderscore + 1)..];
        }

        return action.Length == 0
            ? raw
            : char.ToUpperInvariant(action[0]) + action[1..].ToLowerInvariant();
    }

    /// <summary>
    /// Maps the names and the numbers 6 and 17 to "TCP" and "UDP"; anything else is trimmed and
    /// upper-cased.
    /// </summary>
    private static string NormalizeProtocol(string raw)
    {
        var text = raw.Trim();
        if (text.Equals("TCP", StringComparison.OrdinalIgnoreCase)
            || text.Equals("IPPROTO_TCP", StringComparison.OrdinalIgnoreCase)
            || text == "6")
            return "TCP";

        if (text.Equals("UDP", StringComparison.OrdinalIgnoreCase)
            || text.Equals("IPPROTO_UDP", StringComparison.OrdinalIgnoreCase)
            || text == "17")
            return "UDP";

        return text.ToUpperInvariant();
    }

    /// <summary>
    /// A missing group leaves -1. A group that is present but fails to parse leaves 0, because
    /// long.TryParse writes 0 when it fails.
    /// </summary>
    private static bool TryParseLongGroup(Match match, string groupName, out long value)
    {
        value = -1;
        var group = match.Groups[groupName];
        return group.Success && long.TryParse(group.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Returns null for a missing, empty or blank group, and the trimmed value otherwise.
    /// </summary>
    private static string? GetOptionalGroupValue(Match match, string groupName)
    {
        var group = match.Groups[groupName];
        if (!group.Success)
            return null;

        var value = group.Value.Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Any one of these substrings marks the line as connected; only the first is matched
    /// case-sensitively.
    /// </summary>
    private static bool IsConnectedMarker(string line) =>
        line.Contains("VPN_SS_CONNECTED", StringComparison.Ordinal)
        || line.Contains("Successfully connected to endpoint", StringComparison.OrdinalIgnoreCase)
        || line.Contains("tunnel established", StringComparison.OrdinalIgnoreCase)
        || line.Contains("vpn connected", StringComparison.OrdinalIgnoreCase)
        || line.Contains("connection established", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches the explicit reconnecting token, UPSTREAM_MUX lines about reconnects, disconnects,
    /// lost connections or failures, and upstream lines that mention a lost connection.
    /// </summary>
    private static bool IsReconnectingMarker(string line) =>
        line.Contains("VPN_SS_RECONNECTING", StringComparison.Ordinal)
        || (line.Contains("UPSTREAM_MUX", StringComparison.OrdinalIgnoreCase)
            && (line.Contains("reconnect", StringComparison.OrdinalIgnoreCase)
                || line.Contains("disconnect", StringComparison.OrdinalIgnoreCase)
                || line.Contains("connection lost", StringComparison.OrdinalIgnoreCase)
                || line.Contains("failed", StringComparison.OrdinalIgnoreCase)))
        || (line.Contains("upstream", StringComparison.OrdinalIgnoreCase)
            && line.Contains("connection lost", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Lines that mention retry or reconnect are never turned into a user-facing error.
    /// </summary>
    private static bool IsMeaningfulError(string line) =>
        !line.Contains("retry", StringComparison.OrdinalIgnoreCase)
        && !line.Contains("reconnect", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Filters and ranks an Error-level line. Benign adapter lookups and retry or reconnect lines
    /// are refused. Any other line is classified, and its candidate replaces the best one so far
    /// unless that one ranks strictly higher. Example: a certificate failure at 100 followed by a
    /// timeout at 64 keeps the certificate message; for the timeout this returns false and no state
    /// changes.
    /// </summary>
    private bool TryCreateUserFacingError(string line, string fallback, out string message)
    {
        message = "";

        if (IsBenignWintunAdapterLookup(line))
            return false;

        if (!IsMeaningfulError(line))
            return false;

        var candidate = ClassifyTrustTunnelError(line, fallback, GetConnectionDiagnosticsSummary());
        lock (_connectionDiagnosticsLock)
        {
            // Equal priority replaces, so when two errors of the same class arrive, the later one
            // is shown.
            if (_bestConnectionError is not null && _bestConnectionError.Priority > candidate.Priority)
                return false;

            _bestConnectionError = candidate;
        }

        message = candidate.Message;
        return true;
    }

    /// <summary>
    /// All three conditions must hold: a WINTUN tag, an adapter lookup message, and a not-found
    /// result in English, in Russian or as the listed code.
    /// </summary>
    private static bool IsBenignWintunAdapterLookup(string line) =>
        line.Contains("WINTUN", StringComparison.OrdinalIgnoreCase)
        && (line.Contains("Failed to find matching adapter name", StringComparison.OrdinalIgnoreCase)
            || line.Contains("WintunOpenAdapter", StringComparison.OrdinalIgnoreCase))
        && (line.Contains("Element not found", StringComparison.OrdinalIgnoreCase)
            || line.Contains("Элемент не найден", StringComparison.OrdinalIgnoreCase)
            || line.Contains("0x00000490", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Checks the line against groups of markers from priority 100 down to 60. The first group that
    /// matches decides, so a line with both a certificate marker and a timeout marker gets the
    /// certificate message. No group checks the platform. If no group matches, the text after the
    /// last "Error:" is used at priority 20, or else the caller's fallback at 10. Every message
    /// gets the line's payload and the diagnostics summary appended.
    /// </summary>
    private static TrustTunnelErrorCandidate ClassifyTrustTunnelError(string line, string fallback, string? diagnostics)
    {
        var detail = ExtractTrustTunnelLogPayload(line);

        if (ContainsAny(line,
                "Failed to verify certificate",
                "certificate verification failed",
                "VPN_EC_CERTIFICATE_VERIFICATION_FAILED",
                "WCRYPT_E_TRUST_STATUS",
                "WCRYPT_E_POLICY_STATUS",
                "CERT_TRUST_IS_NOT_TIME_VALID",
                "CERT_TRUST_IS_UNTRUSTED_ROOT",
                "CERT_TRUST_IS_PARTIAL_CHAIN",
                "CERT_TRUST_IS_NOT_VALID_FOR_USAGE",
                "CERT_TRUST_IS_NOT_SIGNATURE_VALID",
                "CERT_TRUST_REVOCATION_STATUS_UNKNOWN",
                "certificate has expired",
                "certificate is not yet valid",
                "unable to get local issuer certificate",
                "self signed certificate"))
        {
            return CreateErrorCandidate(
                100,
                GetCertificateErrorMessage(line),
                detail,
                diagnostics);
        }

        if (ContainsAny(line,
                "VPN_EC_AUTH_REQUIRED",
                "Authorization Required",
                "HTTP/2 407",
                "status 407",
                "InvalidPassword",
                "invalid password",
                "authentication failed",
                "Unauthorized"))
        {
            return CreateErrorCandidate(
                95,
                "Сервер отклонил авторизацию VPN-профиля. Обновите профиль из Core и проверьте, что подписка активна, пароль не ротирован и лимиты не исчерпаны.",
                detail,
                diagnostics);
        }

        if (ContainsAny(line,
                "Failed parsing configuration",
                "Failed to parse config",
                "Failed to parse endpoint part",
                "Failed to parse listener part",
                "VPN_EC_INVALID_SETTINGS",
                "invalid settings",
                "TOML"))
        {
            return CreateErrorCandidate(
                92,
                "Профиль TrustTunnel некорректен. Пересоздайте профиль в Core или проверьте TOML: endpoint, listener, маршруты, DNS и TLS Prefix.",
                detail,
                diagnostics);
        }

        if (ContainsAny(line, "Unable to init wintun library", "Failed to load wintun"))
        {
            return CreateErrorCandidate(
                88,
                "Не удалось загрузить WinTun. Переустановите TrustTunnelClient или проверьте, что wintun.dll лежит рядом с trusttunnel_client.exe.",
                detail,
                diagnostics);
        }

        if (ContainsAny(line, "Unable to create wintun adapter", "WintunCreateAdapter", "Unable to create wintun quit event"))
        {
            return CreateErrorCandidate(
                87,
                "Не удалось создать WinTun-адаптер. Запустите подключение с правами администратора или переустановите TrustTunnelClient.",
                detail,
                diagnostics);
        }

        if (ContainsAny(line,
                "Unable to create wintun session",
                "Unable to set mtu for wintun session",
                "Unable to setup routes for wintun session",
                "Failed to initialize tunnel",
                "Failed to start listening",
                "Failed to create listener",
                "Tunnel create error",
                "Failed to block IPv6",
                "Failed to block incoming",
                "Access is denied",
                "Отказано в доступе",
                "ERROR_ACCESS_DENIED",
                "0x00000005",
                "Set ipv4:",
                "Set ipv6:"))
        {
            return CreateErrorCandidate(
                86,
                "Windows не смог настроить WinTun-сессию, адреса или маршруты. Проверьте запуск от администратора, зависшие VPN-клиенты и сетевые политики Windows.",
                detail,
                diagnostics);
        }

        if (ContainsAny(line,
                "Failed to open /dev/net/tun",
                "ioctl TUNSETIFF failed",
                "Failed to init tunnel",
                "linuxtun",
                "Unable to setup routes for linuxtun session",
                "ip ro add",
                "ip rule add",
                "RTNETLINK answers",
                "Operation not permitted",
                "Permission denied",
                "SO_BINDTODEVICE"))
        {
            return CreateErrorCandidate(
                85,
                "Linux не смог поднять TUN-интерфейс или маршруты. Запустите клиент через привилегированный helper/root, проверьте /dev/net/tun, iproute2 и права CAP_NET_ADMIN/CAP_NET_RAW.",
                detail,
                diagnostics);
        }

        if (ContainsAny(line, "Unable to set dns", "Failed to collect DNS servers", "Failed to update DNS servers", "Couldn't detect active network interface"))
        {
            return CreateErrorCandidate(
                82,
                "Не удалось применить DNS-настройки VPN. Проверьте права процесса, активный сетевой интерфейс и политики DNS в системе.",
                detail,
                diagnostics);
        }

        if (ContainsAny(line,
                "Failed to resolve any endpoint",
                "Failed to resolve endpoint address",
                "Failed to resolve relay address",
                "Name or service not known",
                "No such host",
                "nodename nor servname",
                "WSAHOST_NOT_FOUND",
                "Host not found"))
        {
            return CreateErrorCandidate(
                78,
                "Не удалось разрешить DNS-имя VPN endpoint. Проверьте домен в профиле, системный DNS и доступность резолвера до запуска туннеля.",
                detail,
                diagnostics);
        }

        if (ContainsAny(line,
                "Unexpected protocol",
                "Bad response status",
                "Bad response",
                "no_marker_match",
                "marker mismatch",
                "ALPN",
                "HTTP/2",
                "Failed to start connection",
                "Unexpected EOF"))
        {
            return CreateErrorCandidate(
                74,
                "Endpoint отвечает не как ожидаемый TrustTunnel-сервер. Проверьте порт, SNI, TLS Prefix/client_random, Gateway marker path и что запрос попадает в tt-shared, а не в cover-сервис.",
                detail,
                diagnostics);
        }

        if (ContainsAny(line, "Connection refused", "ECONNREFUSED", "WSAECONNREFUSED", "10061"))
        {
            return CreateErrorCandidate(
                70,
                "VPN endpoint активно отказал в TCP-подключении. Проверьте, что сервис слушает нужный порт, firewall/NAT пробрасывают его наружу и Gateway запущен.",
                detail,
                diagnostics);
        }

        if (ContainsAny(line, "Network is unreachable", "No route to host", "ENETUNREACH", "EHOSTUNREACH", "WSAENETUNREACH", "WSAEHOSTUNREACH", "10051", "10065"))
        {
            return CreateErrorCandidate(
                69,
                "ОС не нашла маршрут до VPN endpoint. Проверьте интернет, выбранный исходящий интерфейс, локальные маршруты, IPv4/IPv6 и firewall.",
                detail,
                diagnostics);
        }

        if (ContainsAny(line, "Cannot assign requested address", "WSAEADDRNOTAVAIL", "10049"))
        {
            return CreateErrorCandidate(
                68,
                "Исходящий адрес или интерфейс из профиля недоступен на этой машине. Сбросьте bound_if на «Авто» или выберите активный сетевой интерфейс.",
                detail,
                diagnostics);
        }

        if (ContainsAny(line, "Timed out", "time out", "ETIMEDOUT", "WSAETIMEDOUT", "PING_TIMEDOUT", "10060"))
        {
            return CreateErrorCandidate(
                64,
                "TrustTunnel не дождался ответа от endpoint. Это может быть блокировка сети, неверный порт/SNI/TLS Prefix или вторичная ошибка после отказа TLS-сертификата.",
                detail,
                diagnostics);
        }

        if (ContainsAny(line, "Number of connection attempts exceeded", "None of the endpoints were pinged successfully",
                "Failed to ping location", "VPN_EC_LOCATION_UNAVAILABLE", "VPN_EC_INITIAL_CONNECT_FAILED", "VPN_EC_FATAL_CONNECTIVITY_ERROR"))
        {
            return CreateErrorCandidate(
                60,
                "TrustTunnel не смог выбрать рабочий endpoint после проверок доступности. Проверьте сервер, порт, TLS/SNI, TLS Prefix и сетевые ограничения.",
                detail,
                diagnostics);
        }

        // Example: "... Error: 42 connection reset" gives "connection reset" at priority 20.
        var extracted = ExtractAfter(line, "Error:");
        if (!string.IsNullOrWhiteSpace(extracted))
            return CreateErrorCandidate(20, extracted, detail, diagnostics);

        // The caller passes the entry's whole message as fallback, so the raw log line becomes the
        // message.
        return CreateErrorCandidate(10, fallback, detail, diagnostics);
    }

    /// <summary>
    /// Keeps the payloads of diagnostic lines, minus low-value progress lines, in a ring of eight.
    /// A payload equal to the newest one is skipped, so a repeated line counts once.
    /// </summary>
    private void CaptureConnectionDiagnostic(string line)
    {
        if (!IsConnectionDiagnosticLine(line) || IsLowValueConnectionDiagnosticLine(line))
            return;

        var payload = ExtractTrustTunnelLogPayload(line);
        if (string.IsNullOrWhiteSpace(payload))
            return;

        lock (_connectionDiagnosticsLock)
        {
            // Only the newest entry is compared; a payload seen earlier in the ring can be added
            // again.
            if (_connectionDiagnostics.Count > 0
                && string.Equals(_connectionDiagnostics.Last(), payload, StringComparison.Ordinal))
            {
                return;
            }

            _connectionDiagnostics.Enqueue(payload);
            while (_connectionDiagnostics.Count > MaxConnectionDiagnostics)
                _connectionDiagnostics.Dequeue();
        }
    }

    /// <summary>
    /// Also resets the best error; called on connect and when a connected marker appears.
    /// </summary>
    private void ClearConnectionDiagnostics()
    {
        lock (_connectionDiagnosticsLock)
        {
            _connectionDiagnostics.Clear();
            _bestConnectionError = null;
        }
    }

    /// <summary>
    /// Joins the last four payloads with "; ". A summary longer than 480 characters is cut to 477
    /// and given "...", so it is never longer than 480.
    /// </summary>
    private string? GetConnectionDiagnosticsSummary()
    {
        string[] snapshot;
        lock (_connectionDiagnosticsLock)
            snapshot = _connectionDiagnostics.ToArray();

        if (snapshot.Length == 0)
            return null;

        var summary = string.Join("; ", snapshot.TakeLast(4));
        return summary.Length <= 480 ? summary : summary[..477] + "...";
    }

    /// <summary>
    /// Builds the candidate with the diagnostics already appended to its message.
    /// </summary>
    private static TrustTunnelErrorCandidate CreateErrorCandidate(
        int priority,
        string message,
        string? detail,
        string? diagnostics) =>
        new(priority, AppendConnectionDiagnostics(message, detail, diagnostics));

    /// <summary>
    /// Appends a technical note after a blank line. The payload is added only if the message does
    /// not already contain it, and the diagnostics only if they differ from the payload; one
    /// trailing period is removed from each. Example: message M, payload "timed out." and
    /// diagnostics "x; y" give M, a blank line and "Техническая деталь: timed out; последние
    /// строки: x; y.".
    /// </summary>
    private static string AppendConnectionDiagnostics(string message, string? detail, string? diagnostics)
    {
        var parts = new List<string>();
        var normalizedDetail = NormalizeDiagnosticDetail(detail);
        if (!string.IsNullOrWhiteSpace(normalizedDetail) &&
            !message.Contains(normalizedDetail, StringComparison.OrdinalIgnoreCase))
        {
            parts.Add(normalizedDetail);
        }

        var normalizedDiagnostics = NormalizeDiagnosticDetail(diagnostics);
        if (!string.IsNullOrWhiteSpace(normalizedDiagnostics) &&
            !parts.Contains(normalizedDiagnostics, StringComparer.OrdinalIgnoreCase))
        {
            parts.Add("последние строки: " + normalizedDiagnostics);
        }

        return parts.Count == 0
            ? message
            : $"{message}{Environment.NewLine}{Environment.NewLine}Техническая деталь: {string.Join("; ", parts)}.";
    }

    /// <summary>
    /// Picks the first explanation that matches, in this order: Windows policy, validity period,
    /// chain trust, then a general TLS message.
    /// </summary>
    private static string GetCertificateErrorMessage(string line)
    {
        if (line.Contains("WCRYPT_E_POLICY_STATUS", StringComparison.OrdinalIgnoreCase)
            || line.Contains("CERT_TRUST_IS_NOT_VALID_FOR_USAGE", StringComparison.OrdinalIgnoreCase))
        {
            return "Сертификат VPN-сервера не прошёл проверку политики Windows. Проверьте, что сертификат выпущен для домена endpoint, подходит для TLS server authentication и цепочка доверена.";
        }

        if (line.Contains("CERT_TRUST_IS_NOT_TIME_VALID", StringComparison.OrdinalIgnoreCase)
            || line.Contains("expired", StringComparison.OrdinalIgnoreCase)
            || line.Contains("not yet valid", StringComparison.OrdinalIgnoreCase))
        {
            return "Сертификат VPN-сервера не прошёл проверку срока действия. Проверьте production-сертификат endpoint и системные дату/время.";
        }

        if (line.Contains("WCRYPT_E_TRUST_STATUS", StringComparison.OrdinalIgnoreCase)
            || line.Contains("CERT_TRUST_IS_UNTRUSTED_ROOT", StringComparison.OrdinalIgnoreCase)
            || line.Contains("CERT_TRUST_IS_PARTIAL_CHAIN", StringComparison.OrdinalIgnoreCase)
            || line.Contains("self signed", StringComparison.OrdinalIgnoreCase)
            || line.Contains("unable to get local issuer certificate", StringComparison.OrdinalIgnoreCase))
        {
            return "Сертификат VPN-сервера не прошёл проверку доверия. Проверьте, что endpoint отдаёт production TLS-сертификат для указанного домена, а не staging/self-signed сертификат, и что цепочка доверена ОС.";
        }

        return "Сертификат VPN-сервера не прошёл TLS-проверку. Проверьте домен endpoint, production-сертификат, цепочку доверия, срок действия и системные дату/время.";
    }

    /// <summary>
    /// Trims and removes one trailing period; blank input gives null.
    /// </summary>
    private static string? NormalizeDiagnosticDetail(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        value = value.Trim();
        return value.EndsWith(".", StringComparison.Ordinal) ? value[..^1] : value;
    }

    /// <summary>
    /// Case-insensitive substring test that returns true on the first hit.
    /// </summary>
    private static bool ContainsAny(string line, params string[] markers)
    {
        foreach (var marker in markers)
        {
            if (line.Contains(marker, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Lines about pinging, tunnel setup, sockets, routes, QUIC, TLS, handshakes, timeouts and
    /// early EOF. They feed the diagnostics ring and stay visible even at debug level. Broad
    /// markers such as "TLS" and "QUIC" match anywhere in the line.
    /// </summary>
    private static bool IsConnectionDiagnosticLine(string line) =>
        line.Contains("LOCATIONS_PINGER", StringComparison.OrdinalIgnoreCase)
        || line.Contains("pinger_handler", StringComparison.OrdinalIgnoreCase)
        || line.Contains("Failed to ping endpoint", StringComparison.OrdinalIgnoreCase)
        || line.Contains("None of the endpoints", StringComparison.OrdinalIgnoreCase)
        || line.Contains("OS_TUNNEL", StringComparison.OrdinalIgnoreCase)
        || line.Contains("SO_BINDTODEVICE", StringComparison.OrdinalIgnoreCase)
        || line.Contains("bind socket", StringComparison.OrdinalIgnoreCase)
        || line.Contains("ip ro add", StringComparison.OrdinalIgnoreCase)
        || line.Contains("ip rule add", StringComparison.OrdinalIgnoreCase)
        || line.Contains("lookup 880", StringComparison.OrdinalIgnoreCase)
        || line.Contains("TCP_SOCKET", StringComparison.OrdinalIgnoreCase)
        || line.Contains("QUIC", StringComparison.OrdinalIgnoreCase)
        || line.Contains("TLS", StringComparison.OrdinalIgnoreCase)
        || line.Contains("handshake", StringComparison.OrdinalIgnoreCase)
        || line.Contains("Timed out", StringComparison.OrdinalIgnoreCase)
        || line.Contains("Unexpected EOF", StringComparison.OrdinalIgnoreCase)
        || line.Contains("Failed to start connection", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Progress lines that name no cause and would push useful payloads out of the eight-entry
    /// ring.
    /// </summary>
    private static bool IsLowValueConnectionDiagnosticLine(string line) =>
        line.Contains("Starting location ping", StringComparison.OrdinalIgnoreCase)
        || line.Contains("Pinging is done, reporting results", StringComparison.OrdinalIgnoreCase)
        || line.Contains("Round 1: complete", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Strips the timestamp, level and optional tag. It tries the dd.MM.yyyy format first, then the
    /// bracketed one, and returns the trimmed line when neither matches. Example: "[ts] [info] [1]
    /// hello" gives "hello".
    /// </summary>
    private static string ExtractTrustTunnelLogPayload(string line)
    {
        var match = TrustTunnelLogLineRegex().Match(line);
        if (match.Success)
            return match.Groups["msg"].Value.Trim();

        match = LogLineRegex().Match(line);
        return match.Success ? match.Groups["msg"].Value.Trim() : line.Trim();
    }

    /// <summary>
    /// Takes the text after the last occurrence of the marker, ignoring case, and drops one leading
    /// integer token. Returns null when the marker is missing or nothing follows it.
    /// </summary>
    private static string? ExtractAfter(string line, string marker)
    {
        var idx = line.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
            return null;

        var tail = line[(idx + marker.Length)..].Trim();
        var nextSpace = tail.IndexOf(' ');
        // An integer is dropped only when a space follows it; "42:" or a lone "42" stays.
        if (nextSpace > 0 && int.TryParse(tail[..nextSpace], out _))
            tail = tail[(nextSpace + 1)..].Trim();

        return string.IsNullOrWhiteSpace(tail) ? null : tail;
    }

    /// <summary>
    /// Builds a LogEntry from a raw line, trying the bracketed format first and then the dd.MM.yyyy
    /// format. When either matches, its timestamp is used if it parses, and its level is parsed
    /// with Info as fallback. When neither matches, the level is the continuation level or Info.
    /// The timestamp is the current UTC time unless one was parsed. The message is the whole line
    /// minus trailing CR and LF, not just the payload.
    /// </summary>
    internal static LogEntry ParseLogLine(string line, bool stderr, LogLevel? continuationLevel = null)
    {
        var ts = DateTime.UtcNow;
        var level = continuationLevel ?? LogLevel.Info;

        var match = LogLineRegex().Match(line);
        if (!match.Success)
            match = TrustTunnelLogLineRegex().Match(line);

        if (match.Success)
        {
            if (TryParseTimestamp(match.Groups["ts"].Value, out var parsed))
                ts = parsed;

            level = ParseLevel(match.Groups["lvl"].Value, LogLevel.Info);
        }

        return new LogEntry
        {
            Timestamp = ts,
            Level = level,
            Message = line.TrimEnd('\r', '\n'),
            Source = TrustTunnelLogSource,
        };
    }

    /// <summary>
    /// Exact formats with six, five, four, three or no fractional digits. Other shapes, such as
    /// one-digit days or two fractional digits, fall through to the general parser.
    /// </summary>
    private static readonly string[] TrustTunnelTimestampFormats =
    {
        "dd.MM.yyyy HH:mm:ss.ffffff",
        "dd.MM.yyyy HH:mm:ss.fffff",
        "dd.MM.yyyy HH:mm:ss.ffff",
        "dd.MM.yyyy HH:mm:ss.fff",
        "dd.MM.yyyy HH:mm:ss",
    };

    /// <summary>
    /// A time with no zone is taken as local time and converted to UTC.
    /// </summary>
    private static bool TryParseTimestamp(string raw, out DateTime result)
    {
        if (DateTime.TryParseExact(raw, TrustTunnelTimestampFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal, out result))
        {
            return true;
        }

        return DateTime.TryParse(raw, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal, out result);
    }

    /// <summary>
    /// Trace folds into Debug, and unknown words give the fallback; letter case does not matter.
    /// </summary>
    private static LogLevel ParseLevel(string raw, LogLevel fallback)
        => raw.ToUpperInvariant() switch
        {
            "TRACE" or "DEBUG" => LogLevel.Debug,
            "INFO" or "INFORMATION" => LogLevel.Info,
            "WARN" or "WARNING" => LogLevel.Warning,
            "ERROR" or "FATAL" or "CRIT" or "ERR" or "CRITICAL" => LogLevel.Error,
            _ => fallback,
        };

    /// <summary>
    /// Stops the client in one of three ways. With a stop file on Windows, it writes "stop" and
    /// waits up to 20 seconds. With pkexec on Linux, it sends TERM through pkexec, sends KILL if
    /// that fails, and waits up to 15 seconds. Otherwise it kills the whole process tree and waits
    /// with no limit. The first two return after their timeout without any further kill.
    /// </summary>
    private async Task TerminateProcessAsync(Process proc)
    {
        // This branch is taken whenever a stop file is set, which happens only on the
        // elevated-helper route.
        if (_windowsHelperStopFile is not null && OperatingSystem.IsWindows())
        {
            _logger.LogInformation("Disconnect via Windows elevated helper stop file: {Path}", _windowsHelperStopFile);
            try
            {
                File.WriteAllText(_windowsHelperStopFile, "stop", Encoding.UTF8);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось записать stop-файл Windows helper");
            }

            // After 20 seconds a warning is logged and the method returns without killing the
            // helper.
            using var waitCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            try
            {
                await proc.WaitForExitAsync(waitCts.Token).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Windows elevated helper did not exit within 20s");
                return;
            }
        }

        if (_processNeedsPkexecKill && OperatingSystem.IsLinux())
        {
            // Процесс запущен через pkexec — напрямую kill() вернёт EPERM, потому что
            // у нас нет прав разослать сигнал root-процессу. Шлём TERM через pkexec.
            _logger.LogInformation("Disconnect via pkexec kill -TERM {Pid}", proc.Id);
            if (!LinuxSignaling.KillViaPkexec(proc.Id, "TERM", 10000))
            {
                _logger.LogWarning("pkexec kill -TERM failed, falling back to SIGKILL");
                LinuxSignaling.KillViaPkexec(proc.Id, "KILL", 5000);
            }

            using var waitCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            try
            {
                await proc.WaitForExitAsync(waitCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Process {Pid} did not exit within 15s after pkexec kill", proc.Id);
            }
            return;
        }

        // Штатный путь: запуск без pkexec или Windows.
        proc.Kill(true);
        await proc.WaitForExitAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Kills client processes found by name, whoever started them. On non-elevated Windows the
    /// found processes are only counted and released. If there were any, an installed service is
    /// sent "kill-vpn"; otherwise this app is relaunched elevated with the kill argument. On other
    /// platforms, and on elevated Windows, each process is killed directly, with a pkexec fallback
    /// on Linux.
    /// </summary>
    private async Task KillLingeringTrustTunnelProcessesAsync()
    {
        if (OperatingSystem.IsWindows() && !WindowsElevation.IsCurrentProcessElevated())
        {
            var found = FindTrustTunnelProcesses();
            var hadAnyWithoutAdmin = found.Count > 0;
            foreach (var p in found)
                p.Dispose();
            if (!hadAnyWithoutAdmin)
                return;

            // Only an already installed service is used, and it goes through
            // EnsureInstalledAndRunningAsync before "kill-vpn" is sent.
            if (_windowsServiceClient is not null
                && WindowsVpnServiceInstaller.IsServiceInstalled())
            {
                await WindowsVpnServiceInstaller.EnsureInstalledAndRunningAsync().ConfigureAwait(false);
                await _windowsServiceClient.SendAsync("kill-vpn").ConfigureAwait(false);
            }
            else
            {
                await RunWindowsProcessKillerAsync().ConfigureAwait(false);
            }
            return;
        }

        var processes = FindTrustTunnelProcesses();
        foreach (var proc in processes)
        {
            try
            {
                await KillProcessBestEffortAsync(proc).ConfigureAwait(false);
            }
            finally
            {
                proc.Dispose();
            }
        }
    }

    /// <summary>
    /// Relaunches this app elevated with the kill argument and waits up to 30 seconds. A timeout or
    /// a non-zero exit code throws, and the exception reaches the caller of ForceStopAsync.
    /// </summary>
    private async Task RunWindowsProcessKillerAsync()
    {
        var selfExe = Environment.ProcessPath
            ?? throw new InvalidOperationException("Не удалось определить путь к TalleTia.App.exe.");

        var psi = new ProcessStartInfo
        {
            FileName = selfExe,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Minimized,
        };
        psi.ArgumentList.Add(WindowsVpnHelper.KillArgument);

        using var proc = Process.Start(psi)
            ?? throw new InvalidOperationException("Не удалось запустить аварийную остановку TrustTunnel.");

        using var waitCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            await proc.WaitForExitAsync(waitCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw new InvalidOperationException("Аварийная остановка TrustTunnel не завершилась за 30 секунд.");
        }

        if (proc.ExitCode != 0)
            throw new InvalidOperationException($"Аварийная остановка TrustTunnel завершилась с кодом {proc.ExitCode}.");
    }

    /// <summary>
    /// Kills a process tree directly and waits for it. If that throws on Linux, it falls back to
    /// pkexec TERM and then KILL for the same pid; on other platforms the failure is only logged.
    /// </summary>
    private async Task KillProcessBestEffortAsync(Process proc)
    {
        try
        {
            if (proc.HasExited)
                return;

            _logger.LogInformation("Force stopping lingering trusttunnel_client process {Pid}", proc.Id);
            proc.Kill(true);
            await proc.WaitForExitAsync().ConfigureAwait(false);
            return;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Direct force stop failed for trusttunnel_client pid={Pid}", SafeProcessId(proc));
        }

        // For the fallback the pid is read again through SafeProcessId, and a pid that cannot be
        // read ends the attempt.
        if (!OperatingSystem.IsLinux())
            return;

        var pid = SafeProcessId(proc);
        if (pid <= 0)
            return;

        if (!LinuxSignaling.KillViaPkexec(pid, "TERM", 10000))
            LinuxSignaling.KillViaPkexec(pid, "KILL", 5000);
    }

    /// <summary>
    /// Collects processes under both names and removes duplicates by pid. The caller owns the
    /// returned objects and must dispose them; duplicates and processes with unreadable ids are
    /// disposed here.
    /// </summary>
    private static IReadOnlyList<Process> FindTrustTunnelProcesses()
    {
        var names = new[]
        {
            "trusttunnel_client",
            "TrustTunnelClient",
        };

        var seen = new HashSet<int>();
        var processes = new List<Process>();
        foreach (var name in names)
        {
            Process[] matches = [];
            try
            {
                matches = Process.GetProcessesByName(name);
            }
            catch
            {
                continue;
            }

            foreach (var process in matches)
            {
                var pid = SafeProcessId(process);
                if (pid <= 0 || !seen.Add(pid))
                {
                    process.Dispose();
                    continue;
                }

                processes.Add(process);
            }
        }

        return processes;
    }

    /// <summary>
    /// Returns -1 when reading Id throws.
    /// </summary>
    private static int SafeProcessId(Process process)
    {
        try
        {
            return process.Id;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Builds the start info for the local route and, as a side effect, sets
    /// _processNeedsPkexecKill. Output is redirected as UTF-8, and the working directory is the
    /// binary's folder. Only non-root Linux is wrapped in pkexec, with the binary as pkexec's first
    /// argument; other platforms and root run the binary directly. If pkexec is needed but cannot
    /// be found, it throws.
    /// </summary>
    private ProcessStartInfo BuildStartInfo(string binary, string configPath)
    {
        var psi = new ProcessStartInfo
        {
            FileName = binary,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(binary) ?? Environment.CurrentDirectory,
            ArgumentList = { "--config", configPath, "-l", "debug" },
        };

        if (!OperatingSystem.IsLinux())
        {
            _processNeedsPkexecKill = false;
            return psi;
        }

        // На Linux trusttunnel_client создаёт TUN и меняет маршруты — нужен root.
        // Если уже работаем от root — запускаем напрямую, иначе — через pkexec.
        if (LinuxSignaling.IsRoot())
        {
            _processNeedsPkexecKill = false;
            return psi;
        }

        var pkexec = LinuxSignaling.FindPkexec();
        if (pkexec is null)
        {
            throw new InvalidOperationException(
                "Для запуска VPN нужны права root. Установите polkit (pkexec) или выдайте бинарнику capability: sudo setcap cap_net_admin,cap_net_raw=eip "
                + binary);
        }

        // Marks this run for termination through pkexec; the two direct branches above clear the
        // same flag.
        _processNeedsPkexecKill = true;
        return new ProcessStartInfo
        {
            FileName = pkexec,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(binary) ?? Environment.CurrentDirectory,
            ArgumentList = { binary, "--config", configPath, "-l", "debug" },
        };
    }

    /// <summary>
    /// Search order: the configured path if its file exists, the platform's default install
    /// locations, then each PATH entry. Returns null when none of them has the binary.
    /// </summary>
    private string? ResolveBinaryPath()
    {
        if (!string.IsNullOrWhiteSpace(_binaryPath) && File.Exists(_binaryPath))
            return _binaryPath;

        foreach (var candidate in GetDefaultBinaryCandidates())
        {
            if (File.Exists(candidate))
                return candidate;
        }

        var commandName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "trusttunnel_client.exe"
            : "trusttunnel_client";

        // PATH entries that Path.Combine rejects are caught and skipped.
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path))
            return null;

        foreach (var segment in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var full = Path.Combine(segment, commandName);
                if (File.Exists(full))
                    return full;
            }
            catch
            {
                // Невалидный сегмент PATH — пропускаем.
            }
        }

        return null;
    }

    /// <summary>
    /// Fixed install locations, checked in the order listed.
    /// </summary>
    private static IEnumerable<string> GetDefaultBinaryCandidates()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            yield return @"C:\Program Files\TrustTunnel\trusttunnel_client.exe";
            yield return @"C:\Program Files (x86)\TrustTunnel\trusttunnel_client.exe";
        }
        else
        {
            yield return "/opt/trusttunnel/trusttunnel_client";
            yield return "/usr/local/bin/trusttunnel_client";
            yield return "/usr/bin/trusttunnel_client";
        }
    }

    /// <summary>
    /// Produces the TOML path handed to the client. When the profile has a file, that file is
    /// staged (see StageRuntimeConfigAsync) and, on Windows, copied to an ASCII-only path if
    /// needed. If there is no file, or if looking up the path or staging throws, a TOML built from
    /// the VpnConfig is written to the temp folder under an ASCII-only name.
    /// </summary>
    private async Task<string> ResolveConfigPathAsync(VpnConfig config, CancellationToken ct)
    {
        // Готовим runtime-копию TOML профиля (на Windows — по пути только из ASCII-символов);
        // если файла профиля нет — генерируем TOML во временный файл.
        try
        {
            var profile = _configRepository.GetConfigFilePath(config.Name);
            if (File.Exists(profile))
                return await EnsureAsciiSafePathAsync(await StageRuntimeConfigAsync(config, profile, ct).ConfigureAwait(false), ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось получить путь к файлу профиля {Name}, fallback к временному", config.Name);
        }

        // The generated file is overwritten on each connect with the same profile name.
        var tempDir = Path.Combine(Path.GetTempPath(), "TalleTia");
        Directory.CreateDirectory(tempDir);
        var tempPath = Path.Combine(tempDir, AsciiSafeFileName(config.Name) + ".toml");
        await File.WriteAllTextAsync(tempPath, BuildToml(config), Encoding.UTF8, ct).ConfigureAwait(false);
        return tempPath;
    }

    /// <summary>
    /// Builds the runtime TOML for a profile file. The raw TOML is normalized with ApplyVisualToRaw
    /// and merged with the profile's geodata sidecar if there is one. Four TUN-only steps follow in
    /// order: bound interface, IPv6 route alignment, endpoint exclusions, and the route guard last,
    /// so it sees the final route lists. The result overwrites one staged file per profile name. If
    /// normalization fails, the original path is returned and none of the later steps apply.
    /// </summary>
    private async Task<string> StageRuntimeConfigAsync(VpnConfig config, string profilePath, CancellationToken ct)
    {
        string prepared;
        try
        {
            var rawToml = await File.ReadAllTextAsync(profilePath, Encoding.UTF8, ct).ConfigureAwait(false);
            prepared = ConfigRepository.ApplyVisualToRaw(rawToml, config, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось нормализовать TOML профиля {Name}, использую исходный файл", config.Name);
            return profilePath;
        }

        GeoDataSelection? geoData;
        try
        {
            geoData = await _geoDataRepository.LoadAsync(config.Name, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось прочитать geodata-sidecar для {Name}, пропускаю merge", config.Name);
            geoData = null;
        }

        // A failure to read or merge geodata is logged, and the TOML continues without it.
        if (geoData is not null && !geoData.IsEmpty)
        {
            try
            {
                prepared = _geoDataMerger.Merge(prepared, geoData);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "GeoData merge для {Name} не удался, использую TOML без GeoData", config.Name);
            }
        }

        // Each step below parses the TOML again through ExtractExtras, so it sees what the
        // previous step wrote.
        prepared = ApplyAutomaticBoundInterface(config, prepared);
        prepared = AlignIncludedRoutesWithIpv6Flag(config, prepared);
        prepared = await AddEndpointRouteExclusionsAsync(config, prepared, ct).ConfigureAwait(false);
        prepared = GuardRuntimeTunRoutes(config, prepared);

        var stagingDir = Path.Combine(Path.GetTempPath(), "TalleTia", "staged");
        Directory.CreateDirectory(stagingDir);
        var stagedPath = Path.Combine(stagingDir, AsciiSafeFileName(config.Name) + ".toml");
        await File.WriteAllTextAsync(stagedPath, prepared, Encoding.UTF8, ct).ConfigureAwait(false);

        _logger.LogInformation("Runtime TOML подготовлен для профиля {Name}: {Path}", config.Name, stagedPath);
        return stagedPath;
    }

    /// <summary>
    /// In TUN mode only, fills in bound_if when the profile leaves it blank and the selector finds
    /// a default interface; otherwise the TOML is returned unchanged.
    /// </summary>
    private string ApplyAutomaticBoundInterface(VpnConfig config, string toml)
    {
        if (!config.TunMode || string.IsNullOrWhiteSpace(toml))
            return toml;

        var extras = ConfigRepository.ExtractExtras(toml);
        if (!string.IsNullOrWhiteSpace(extras.BoundInterface))
            return toml;

        var autoBound = OutboundNetworkInterfaceSelector.TryGetDefaultBoundInterface();
        if (string.IsNullOrWhiteSpace(autoBound))
            return toml;

        _logger.LogInformation(
            "Автоматически выбран исходящий интерфейс {BoundInterface} для профиля {Name}",
            autoBound,
            config.Name);
        return ConfigRepository.ApplyVisualToRaw(toml, config, extras with { BoundInterface = autoBound });
    }

    private string AlignIncludedRoutesWithIpv6Flag(VpnConfig config, string toml)
    {
        if (!config.TunMode || string.IsNullOrWhiteSpace(toml))
            return toml;

        var extras = ConfigRepository.ExtractExtras(toml);
        if (extras.HasIpv6 || (extras.IncludedRoutes is { } routes && !HasIpv6IncludedRoute(routes)))
            return toml;

        var ipv4OnlyRoutes = RemoveIpv6IncludedRoutes(extras.IncludedRoutes ?? ConfigRepository.DefaultIncludedRoutes);
        _logger.LogInformation(
            "Профиль {Name} имеет has_ipv6=false; runtime TOML запускается с IPv4-only included_routes",
            config.Name);
        return ConfigRepository.ApplyVisualToRaw(toml, config, extras with { HasIpv6 = false, IncludedRoutes = ipv4OnlyRoutes });
    }

    private static bool HasIpv6IncludedRoute(IReadOnlyList<string> routes)
    {
        return routes is not null && routes.Any(IsIpv6Route);
    }

    private static IReadOnlyList<string> RemoveIpv6IncludedRoutes(IReadOnlyList<string> routes)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var route in routes)
        {
            if (string.IsNullOrWhiteSpace(route) || IsIpv6Route(route))
                continue;

            var trimmed = route.Trim();
            if (seen.Add(trimmed))
                result.Add(trimmed);
        }

        if (result.Count == 0)
            result.Add("0.0.0.0/0");

        return result;
    }

    /// <summary>
    /// Any colon marks a route as IPv6.
    /// </summary>
    private static bool IsIpv6Route(string route)
    {
        return route.Contains(':', StringComparison.Ordinal);
    }

    private string GuardRuntimeTunRoutes(VpnConfig config, string toml)
    {
        if (!config.TunMode || string.IsNullOrWhiteSpace(toml))
            return toml;

        var extras = ConfigRepository.ExtractExtras(toml);
        var includedRoutes = extras.IncludedRoutes;
        var changed = false;

        var excludedRoutes = RemoveUnsafeExcludedRoutes(
            extras.ExcludedRoutes,
            out var removedRoutes);

        // TrustTunnel/general всё ещё применяет excluded_routes после split
        // half-маршрутов 128.0.0.0/1. Поэтому профиль 0/0 + 0.0.0.0/0 + 128/1
        // может сохраниться без 128/1 и снова отправить весь IPv4 мимо TUN.
        if (extras.VpnMode is null or VpnMode.General)
        {
            includedRoutes = EnsureIpv4DefaultIncludedRoute(includedRoutes);
            // The comparison goes by position, so removing a duplicate or a blank entry also
            // counts as a change.
            changed = !AreRoutesEqual(extras.IncludedRoutes, includedRoutes);
        }

        if (!changed && removedRoutes.Count == 0)
            return toml;

        if (changed)
        {
            _logger.LogWarning(
                "Профиль {Name}: runtime included_routes дополнен 0.0.0.0/0, иначе IPv4-трафик может идти мимо TUN",
                config.Name);
        }

        if (removedRoutes.Count > 0)
        {
            _logger.LogWarning(
                "Профиль {Name}: из runtime excluded_routes удалены опасные маршруты {Routes}, которые выводят весь трафик мимо TUN",
                config.Name,
                string.Join(", ", removedRoutes));
        }

        return ConfigRepository.ApplyVisualToRaw(
            toml,
            config,
            extras with
            {
                IncludedRoutes = includedRoutes,
                ExcludedRoutes = excludedRoutes,
            });
    }

    private static IReadOnlyList<string> EnsureIpv4DefaultIncludedRoute(IReadOnlyList<string>? routes)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (routes is not null)
        {
            foreach (var route in routes)
                AddUniqueRoute(route, result, seen);
        }

        if (!seen.Contains("0.0.0.0/0"))
            result.Insert(0, "0.0.0.0/0");

        return result;
    }

    private static IReadOnlyList<string>? RemoveUnsafeExcludedRoutes(
        IReadOnlyList<string>? routes,
        out IReadOnlyList<string> removedRoutes)
    {
        var removed = new List<string>();
        if (routes is null)
        {
            removedRoutes = removed;
            return null;
        }

        var removeIpv4Halves = HasRoute(routes, "0.0.0.0/1") && HasRoute(routes, "128.0.0.0/1");
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var rawRoute in routes)
        {
            if (string.IsNullOrWhiteSpace(rawRoute))
                continue;

            var route = rawRoute.Trim();
            if (IsUnsafeExcludedRoute(route, removeIpv4Halves))
            {
                removed.Add(route);
                continue;
            }

            if (seen.Add(route))
                result.Add(route);
        }

        removedRoutes = removed;
        return result;
    }

    private static bool IsUnsafeExcludedRoute(string route, bool removeIpv4Halves)
    {
        return route.Equals("0.0.0.0/0", StringComparison.OrdinalIgnoreCase)
               || route.Equals("::/0", StringComparison.OrdinalIgnoreCase)
               || route.Equals("2000::/3", StringComparison.OrdinalIgnoreCase)
               || removeIpv4Halves
                  && (route.Equals("0.0.0.0/1", StringComparison.OrdinalIgnoreCase)
                      || route.Equals("128.0.0.0/1", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Compares trimmed entries, ignoring case.
    /// </summary>
    private static bool HasRoute(IReadOnlyList<string> routes, string route)
    {
        return routes.Any(item => item.Trim().Equals(route, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Equal when both lists hold the same trimmed entries in the same order, ignoring case; a null
    /// on only one side is unequal.
    /// </summary>
    private static bool AreRoutesEqual(IReadOnlyList<string>? left, IReadOnlyList<string> right)
    {
        if (ReferenceEquals(left, right))
            return true;
        if (left is null || right is null)
            return left is null && right is null;
        if (left.Count != right.Count)
            return false;

        for (var index = 0; index < left.Count; index++)
        {
            if (!string.Equals(left[index].Trim(), right[index].Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>
    /// In TUN mode, resolves the endpoint hosts and adds each address to excluded_routes as a /32
    /// or /128, starting from the default excluded routes when the profile sets none. If no host or
    /// no address is found, the TOML is returned unchanged.
    /// </summary>
    private async Task<string> AddEndpointRouteExclusionsAsync(VpnConfig config, string toml, CancellationToken ct)
    {
        if (!config.TunMode || string.IsNullOrWhiteSpace(toml))
            return toml;

        var extras = ConfigRepository.ExtractExtras(toml);
        var hosts = CollectEndpointHosts(config, extras);
        if (hosts.Count == 0)
            return toml;

        var cidrs = await ResolveEndpointCidrsAsync(hosts, ct).ConfigureAwait(false);
        if (cidrs.Count == 0)
            return toml;

        var routes = MergeRoutes(extras.ExcludedRoutes ?? ConfigRepository.DefaultExcludedRoutes, cidrs);
        return ConfigRepository.ApplyVisualToRaw(toml, config, extras with { ExcludedRoutes = routes });
    }

    /// <summary>
    /// IP literals are added without a lookup. A failed lookup is logged and that host is skipped;
    /// cancellation is rethrown.
    /// </summary>
    private async Task<IReadOnlyList<string>> ResolveEndpointCidrsAsync(IReadOnlyList<string> hosts, CancellationToken ct)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var host in hosts)
        {
            ct.ThrowIfCancellationRequested();

            if (System.Net.IPAddress.TryParse(host, out var literal))
            {
                AddResolvedEndpointCidr(literal, result, seen);
                continue;
            }

            try
            {
                var addresses = await System.Net.Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
                foreach (var address in addresses)
                    AddResolvedEndpointCidr(address, result, seen);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось разрешить endpoint {Host} для excluded_routes", host);
            }
        }

        return result;
    }

    /// <summary>
    /// Uses the TOML's addresses list when it has entries, and the config's endpoint otherwise. If
    /// that yields no host, the TOML hostname and then the endpoint are tried. Hosts are
    /// deduplicated ignoring case.
    /// </summary>
    private static IReadOnlyList<string> CollectEndpointHosts(VpnConfig config, VpnProfileExtras extras)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (extras.Addresses is { Count: > 0 } addresses)
        {
            foreach (var address in addresses)
                AddEndpointHostFromText(address, result, seen);
        }
        else
        {
            AddEndpointHostFromText(config.Endpoint, result, seen);
        }

        if (result.Count == 0)
        {
            AddEndpointHostFromText(extras.Hostname, result, seen);
            AddEndpointHostFromText(config.Endpoint, result, seen);
        }

        return result;
    }

    /// <summary>
    /// An IPv4 address becomes a /32 and an IPv6 address a /128; other address families are
    /// skipped.
    /// </summary>
    private static void AddResolvedEndpointCidr(System.Net.IPAddress address, List<string> result, HashSet<string> seen)
    {
        var cidr = address.AddressFamily switch
        {
            System.Net.Sockets.AddressFamily.InterNetwork => $"{address}/32",
            System.Net.Sockets.AddressFamily.InterNetworkV6 => $"{address}/128",
            _ => null,
        };

        if (cidr is not null && seen.Add(cidr))
            result.Add(cidr);
    }

    private static void AddEndpointHostFromText(string? raw, List<string> result, HashSet<string> seen)
    {
        if (!TryGetEndpointHost(raw, out var host))
            return;

        if (!seen.Add(host))
            return;

        result.Add(host);
    }

    private static bool TryGetEndpointHost(string? rawAddress, out string host)
    {
        host = "";
        if (string.IsNullOrWhiteSpace(rawAddress))
            return false;

        var value = rawAddress.Trim();
        if (value.StartsWith('|'))
            value = value[1..].Trim();
        if (value.Length == 0)
            return false;

        if (System.Net.IPAddress.TryParse(value, out _))
        {
            host = value;
            return true;
        }

        if (Uri.TryCreate(value.Contains("://", StringComparison.Ordinal) ? value : "tcp://" + value,
                UriKind.Absolute, out var uri)
            && !string.IsNullOrWhiteSpace(uri.Host))
        {
            host = uri.Host;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Existing routes come first, then the additions; all are trimmed and deduplicated ignoring
    /// case.
    /// </summary>
    private static IReadOnlyList<string> MergeRoutes(IReadOnlyList<string> existingRoutes, IReadOnlyList<string> additions)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var route in existingRoutes)
            AddUniqueRoute(route, result, seen);

        foreach (var route in additions)
            AddUniqueRoute(route, result, seen);

        return result;
    }

    /// <summary>
    /// Blank routes are skipped.
    /// </summary>
    private static void AddUniqueRoute(string route, List<string> result, HashSet<string> seen)
    {
        if (string.IsNullOrWhiteSpace(route))
            return;

        var trimmed = route.Trim();
        if (seen.Add(trimmed))
            result.Add(trimmed);
    }

    /// <summary>
    /// Windows CLI–клиент теряет нон-ASCII символы в пути (кладёт '?'),
    /// поэтому копируем конфиг во временную директорию с ASCII-only именем.
    /// На Linux так не делаем — UTF-8 в путях работает нормально.
    /// </summary>
    private static async Task<string> EnsureAsciiSafePathAsync(string profilePath, CancellationToken ct)
    {
        // The whole path is checked, not just the file name. A non-ASCII path is copied into
        // TalleTia\run in the temp folder, under a name from AsciiSafeFileName, replacing any
        // earlier copy with that name.
        if (!OperatingSystem.IsWindows())
            return profilePath;

        if (IsAscii(profilePath))
            return profilePath;

        var tempDir = Path.Combine(Path.GetTempPath(), "TalleTia", "run");
        Directory.CreateDirectory(tempDir);

        var stem = AsciiSafeFileName(Path.GetFileNameWithoutExtension(profilePath)) + ".toml";
        var safePath = Path.Combine(tempDir, stem);

        await using var src = File.OpenRead(profilePath);
        await using var dst = File.Create(safePath);
        await src.CopyToAsync(dst, ct).ConfigureAwait(false);
        return safePath;
    }

    /// <summary>
    /// Any character above 127 counts as non-ASCII.
    /// </summary>
    private static bool IsAscii(string s)
    {
        foreach (var c in s)
        {
            if (c > 127)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Example: "Мой профиль (1)" gives "___1_": the Cyrillic letters are dropped, each space and
    /// parenthesis becomes '_', and the digit is kept. A name that leaves nothing, such as "Мой",
    /// becomes "profile-" plus twelve hex characters from its SHA-1 hash, always the same for the
    /// same name.
    /// </summary>
    private static string AsciiSafeFileName(string name)
    {
        // Оставляем ASCII-буквы, цифры, дефис и подчёркивание; пробел, скобки и '+' → '_', остальное отбрасываем.
        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
        {
            if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_')
                sb.Append(c);
            else if (c is ' ' or '(' or ')' or '+' or '[' or ']')
                sb.Append('_');
        }

        // Если оказалось пусто — генерим стабильное имя по хешу.
        if (sb.Length == 0)
        {
            using var sha = SHA1.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(name));
            sb.Append("profile-").Append(Convert.ToHexString(hash, 0, 6).ToLowerInvariant());
        }

        return sb.ToString();
    }

    /// <summary>
    /// Generates a minimal TOML from the VpnConfig for profiles without a file. It contains general
    /// mode, an endpoint with empty username and password, and the default DNS upstreams. It ends
    /// with a TUN listener using the default routes or a SOCKS listener on loopback.
    /// </summary>
    internal static string BuildToml(VpnConfig config)
    {
        var sb = new StringBuilder();

        sb.AppendLine("# Сгенерировано AlvaVik VPN");
        sb.AppendLine("vpn_mode = \"general\"");
        sb.AppendLine("loglevel = \"info\"");
        sb.AppendLine();

        var endpoint = config.Endpoint ?? string.Empty;
        string host, address;
        // Example: "name:8443" gives hostname "name" and address "name:8443", "name" gives address
        // "name:443", and an empty endpoint gives an empty addresses list. The split is at the
        // last colon, so only the final segment counts as the port.
        if (endpoint.Contains(':'))
        {
            var colon = endpoint.LastIndexOf(':');
            host = endpoint[..colon];
            address = endpoint;
        }
        else
        {
            host = endpoint;
            address = string.IsNullOrEmpty(endpoint) ? string.Empty : endpoint + ":443";
        }

        sb.AppendLine("[endpoint]");
        sb.AppendLine($"hostname = \"{host}\"");
        sb.Append("addresses = [");
        if (!string.IsNullOrEmpty(address))
            sb.Append('"').Append(address).Append('"');
        sb.AppendLine("]");
        sb.AppendLine("username = \"\"");
        sb.AppendLine("password = \"\"");
        sb.AppendLine($"upstream_protocol = \"{TransportToUpstream(config.Transport)}\"");
        sb.Append("dns_upstreams = [");
        for (var i = 0; i < ConfigRepository.DefaultDnsUpstreams.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append('"').Append(ConfigRepository.DefaultDnsUpstreams[i]).Append('"');
        }
        sb.AppendLine("]");
        sb.AppendLine();

        if (config.TunMode)
        {
            sb.AppendLine("[listener.tun]");
            sb.AppendLine("bound_if = \"\"");
            sb.AppendLine("adapter_name = \"\"");
            sb.Append("included_routes = [");
            for (var i = 0; i < ConfigRepository.DefaultIncludedRoutes.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append('"').Append(ConfigRepository.DefaultIncludedRoutes[i]).Append('"');
            }
            sb.AppendLine("]");
            sb.AppendLine("excluded_routes = [");
            foreach (var r in ConfigRepository.DefaultExcludedRoutes)
                sb.Append("  \"").Append(r).AppendLine("\",");
            sb.AppendLine("]");
            sb.AppendLine("mtu_size = 1280");
            sb.AppendLine("change_system_dns = true");
        }
        else
        {
            // Port 1080 is used when the config sets none.
            var port = config.Socks5Port ?? 1080;
            sb.AppendLine("[listener.socks]");
            sb.AppendLine($"address = \"127.0.0.1:{port}\"");
        }

        return sb.ToString();
    }

    /// <summary>
    /// QUIC maps to "http3"; HTTP/2 and any other value map to "http2".
    /// </summary>
    private static string TransportToUpstream(TransportProtocol transport) => transport switch
    {
        TransportProtocol.Http2 => "http2",
        TransportProtocol.Quic => "http3",
        _ => "http2",
    };

    /// <summary>
    /// Replaces each character that is invalid in file names with '_'; a blank name gives
    /// "default".
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "default";

        var invalid = Path.GetInvalidFileNameChars();
        var chars = name.Select(ch => Array.IndexOf(invalid, ch) >= 0 ? '_' : ch).ToArray();
        return new string(chars);
    }

    /// <summary>
    /// Every publish reaches subscribers, even when the status is unchanged. The field is set
    /// before OnNext, so a subscriber that reads CurrentState sees the new state, and the previous
    /// state is kept for the event log.
    /// </summary>
    private void PublishState(VpnState state)
    {
        var previous = _currentState;
        _currentState = state;
        _stateSubject.OnNext(state);
        PersistStateTransitionFireAndForget(previous, state);
    }

    /// <summary>
    /// Сохраняем только реальные переходы состояния; повторные публикации
    /// того же статуса отфильтровываются, чтобы в журнале не было спама.
    /// </summary>
    private void PersistStateTransitionFireAndForget(VpnState previous, VpnState current)
    {
        if (previous.Status == current.Status)
            return;

        // Connected from any status gives VpnConnected, Connecting or Connected to Disconnected
        // gives VpnDisconnected, and any move to Error gives VpnError. Other moves, such as Error
        // to Disconnected or Disconnected to Connecting, store no event.
        var type = previous.Status switch
        {
            _ when current.Status == VpnStatus.Connected => AppEventType.VpnConnected,
            VpnStatus.Connecting or VpnStatus.Connected when current.Status == VpnStatus.Disconnected => AppEventType.VpnDisconnected,
            _ when current.Status == VpnStatus.Error => AppEventType.VpnError,
            _ => (AppEventType?)null,
        };
        if (type is null)
            return;

        // The Disconnected summary falls back to the previous state's profile name.
        var summary = current.Status switch
        {
            VpnStatus.Connected => $"VPN подключён: {current.ActiveConfigName ?? "—"}",
            VpnStatus.Disconnected => $"VPN отключён: {current.ActiveConfigName ?? previous.ActiveConfigName ?? "—"}",
            VpnStatus.Error => $"Ошибка VPN: {current.ErrorMessage ?? "неизвестная ошибка"}",
            _ => current.Status.ToString(),
        };

        var evt = new AppEvent { Type = type.Value, Summary = summary };
        _ = Task.Run(async () =>
        {
            try
            {
                await _eventRepository.InsertAsync(evt).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to persist AppEvent {Type}", type);
            }
        });
    }

    /// <summary>
    /// The queue holds at most MaxPendingLogEntries entries; once it is full, a new entry is
    /// dropped and only a debug message is logged.
    /// </summary>
    private void PersistLogEntryFireAndForget(LogEntry entry, CancellationToken _)
    {
        if (_logQueue.Count >= MaxPendingLogEntries)
        {
            _logger.LogDebug("Log batch queue overflow ({Count}), dropping entry", _logQueue.Count);
            return;
        }

        _logQueue.Enqueue(entry);
    }

    /// <summary>
    /// Same scheme as FlushActivityBatch: one flush at a time, up to 1000 entries per tick, and the
    /// insert on a background task, with failures logged and not retried. Nothing is published
    /// here, because HandleVpnLogLine already put each entry on LogStream.
    /// </summary>
    private void FlushLogBatch()
    {
        if (Interlocked.CompareExchange(ref _logFlushInFlight, 1, 0) != 0)
            return;

        if (_logQueue.IsEmpty)
        {
            Interlocked.Exchange(ref _logFlushInFlight, 0);
            return;
        }

        var batch = new List<LogEntry>(Math.Min(_logQueue.Count, 1000));
        while (batch.Count < 1000 && _logQueue.TryDequeue(out var entry))
            batch.Add(entry);

        if (batch.Count == 0)
        {
            Interlocked.Exchange(ref _logFlushInFlight, 0);
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await _logRepository.InsertBatchAsync(batch).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to flush log batch ({Count} items)", batch.Count);
            }
            finally
            {
                Interlocked.Exchange(ref _logFlushInFlight, 0);
            }
        });
    }

    /// <summary>
    /// Resets the local and elevated-helper route. It stops polling, cancels the readers and the
    /// log tail, unhooks and disposes the process, and deletes the helper runtime directory with
    /// its log and stop files. Helper and service handlers are left alone. It can be called when
    /// none of this is set.
    /// </summary>
    private void CleanupProcessInternal()
    {
        StopTrafficPolling();

        try { _processCts?.Cancel(); } catch { }

        if (_process is not null)
        {
            // Unhooking before dispose keeps OnProcessExited from running for a process that is
            // being discarded.
            _process.Exited -= OnProcessExited;
            try { _process.Dispose(); } catch { }
            _process = null;
        }

        _processCts?.Dispose();
        _processCts = null;
        _windowsHelperLogTask = null;
        _windowsHelperStopFile = null;
        if (_windowsHelperRuntimeDir is not null)
        {
            try { Directory.Delete(_windowsHelperRuntimeDir, recursive: true); }
            catch { }
            _windowsHelperRuntimeDir = null;
        }
    }

    // Формат от trusttunnel_client: "[2026-04-29 17:29:36.223] [info] [1] сообщение".
    // Иногда только "[ts] [lvl] сообщение". Строки без распознанного формата
    // наследуют уровень предыдущей строки — см. ParseLogLine.
    [GeneratedRegex(@"^\s*\[(?<ts>[^\]]+)\]\s*\[(?<lvl>[A-Za-z]+)\]\s*(?:\[[^\]]*\]\s*)?(?<msg>.*)$",
        RegexOptions.CultureInvariant)]
    private static partial Regex LogLineRegex();

    /// <summary>
    /// Matches "D.M.YYYY h:mm:ss[.fraction] LEVEL [tag] message" with the tag optional; day, month
    /// and hour may have one or two digits.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<ts>\d{1,2}\.\d{1,2}\.\d{4}\s+\d{1,2}:\d{2}:\d{2}(?:\.\d+)?)\s+(?<lvl>[A-Za-z]+)\s+(?:\[[^\]]*\]\s*)?(?<msg>.*)$",
        RegexOptions.CultureInvariant)]
    private static partial Regex TrustTunnelLogLineRegex();

    /// <summary>
    /// Matches "TCP, src -&gt; dst. Action: X" anywhere in a line; the destination runs up to the
    /// first ". Action:".
    /// </summary>
    [GeneratedRegex(@"(?<proto>TCP|UDP),\s+(?<src>\S+)\s+->\s+(?<dst>.+?)\.\s+Action:\s+(?<action>\S+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ConnectionInfoRegex();

    /// <summary>
    /// Matches "[L:n-R:n] New client connection request: src -&gt; dst (proto: p)"; the ids may be
    /// negative.
    /// </summary>
    [GeneratedRegex(@"\[L:(?<client>-?\d+)-R:(?<server>-?\d+)\]\s+New client connection request:\s+(?<src>.+?)\s*->\s*(?<dst>.+?)\s+\(proto:\s*(?<proto>[^)]+)\)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ClientConnectionRequestRegex();

    /// <summary>
    /// Matches "[L:n-R:n] Final action: X".
    /// </summary>
    [GeneratedRegex(@"\[L:(?<client>-?\d+)-R:(?<server>-?\d+)\]\s+Final action:\s+(?<action>\S+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FinalConnectionActionRegex();

    /// <summary>
    /// The first run of digits, a dot and digits, with optional further dotted parts and an
    /// optional suffix after '-' or '+'.
    /// </summary>
    [GeneratedRegex(@"\d+\.\d+(?:\.\d+)*(?:[-+][\w.]+)?")]
    private static partial Regex VersionRegex();

    /// <summary>
    /// Matches "[L:n] Destroyed (download=d, upload=u)", with an optional "-R:n" and an optional
    /// "domain -&gt; " or "domain → " before "Destroyed".
    /// </summary>
    [GeneratedRegex(@"\[L:(?<client>-?\d+)(?:-R:(?<server>-?\d+))?\]\s+(?:(?<domain>\S+)\s+(?:→|->)\s+)?Destroyed\s*\(download=(?<dl>\d+),\s*upload=(?<ul>\d+)\)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DestroyedConnectionRegex();

    /// <summary>
    /// Upload keywords such as sent, tx, tx_bytes, upload or out, then an optional ':' or '=' and a
    /// number; matches can occur anywhere in the line.
    /// </summary>
    [GeneratedRegex(@"(?:sent|tx(?:_bytes)?|upload(?:ed)?|bytes[_\s]sent|out(?:_bytes)?)\s*[:=]?\s*(?<n>\d+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UploadedBytesRegex();

    /// <summary>
    /// Download keywords such as received, rx, rx_bytes, download or in, with the same optional
    /// separator and number.
    /// </summary>
    [GeneratedRegex(@"(?:received|rx(?:_bytes)?|download(?:ed)?|bytes[_\s]received|in(?:_bytes)?)\s*[:=]?\s*(?<n>\d+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DownloadedBytesRegex();

    /// <summary>
    /// Insert on a background task; a failure is only logged.
    /// </summary>
    private void PersistSessionInsertFireAndForget(ConnectionSession session)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await _sessionRepository.InsertAsync(session).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to insert session {Id}", session.Id);
            }
        });
    }

    /// <summary>
    /// Writes the end of the current session: end time, resolved status, byte counts and error
    /// text, falling back to the state's error message. The field is cleared at once, so a second
    /// call for the same session does nothing. Example: DisconnectAsync while still Connecting
    /// passes Success, which is stored as Interrupted.
    /// </summary>
    private void FinalizeCurrentSession(SessionStatus status, string? errorMessage)
    {
        var session = _currentSession;
        if (session is null)
            return;

        var resolvedStatus = status;
        // This reads _currentState, so callers must finalize before publishing Disconnected.
        // Otherwise every stop would look as if it happened before connecting, and a normal
        // disconnect would be recorded as Interrupted.
        if (resolvedStatus == SessionStatus.Success && _currentState.Status != VpnStatus.Connected)
        {
            // Остановка до установления соединения считается прерванной сессией.
            resolvedStatus = SessionStatus.Interrupted;
        }

        var finalized = session with
        {
            EndedAt = DateTime.UtcNow,
            Status = resolvedStatus,
            BytesUploaded = _sessionBytesUploaded,
            BytesDownloaded = _sessionBytesDownloaded,
            ErrorMessage = errorMessage ?? _currentState.ErrorMessage,
        };

        // Counters and pending activity are reset here, so the next session starts from zero even
        // if the update below fails.
        _currentSession = null;
        _sessionBytesUploaded = 0;
        _sessionBytesDownloaded = 0;
        ClearPendingConnectionActivities();

        _ = Task.Run(async () =>
        {
            try
            {
                await _sessionRepository.UpdateAsync(finalized).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to update session {Id}", finalized.Id);
            }
        });
    }
}
