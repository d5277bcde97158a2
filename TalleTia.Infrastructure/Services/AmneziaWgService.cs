/*
 * Brings AmneziaWG tunnels up and down by running awg-quick, directly when the process is root and
 * through the privileged helper otherwise. It reports results as a VpnState stream, log entries,
 * app events and a stored session. ConnectAsync, DisconnectAsync and ForceStopAsync share one
 * lock, so lifecycle changes run one at a time over _currentState, _currentSession, InterfaceName
 * and the staged config path. A connect stages a copy of the profile under a short interface name,
 * records the session as Interrupted, runs up and starts a one-second traffic timer; stopping runs
 * down, finalizes the session and publishes Disconnected. Database writes run in the background,
 * and their failures are only logged.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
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
using LogLevel = TalleTia.Core.Enums.LogLevel;

namespace TalleTia.Infrastructure.Services;

/// <summary>
/// AmneziaWG через <c>awg-quick up|down</c>: от root напрямую, иначе через привилегированный хелпер.
/// Профиль берётся из configs/&lt;Name&gt;.conf и копируется во временный &lt;интерфейс&gt;.conf:
/// awg-quick называет интерфейс по имени файла, а Linux допускает не больше 15 символов.
/// </summary>
public sealed partial class AmneziaWgService : IAmneziaWgService
{
    /// <summary>
    /// Used both as the source of log entries and as DisplayName.
    /// </summary>
    private const string LogSource = "AmneziaWG";

    private readonly ILogger<AmneziaWgService> _logger;
    private readonly ILogRepository _logRepository;
    private readonly IEventRepository _eventRepository;
    private readonly ISessionRepository _sessionRepository;
    private readonly LinuxPrivilegedHelper? _helper;
    /// <summary>
    /// Receives every state change and traffic update; _currentState holds the same latest value.
    /// </summary>
    private readonly SimpleSubject<VpnState> _stateSubject = new();
    private readonly SimpleSubject<LogEntry> _logSubject = new();
    private readonly SimpleSubject<IReadOnlyList<ConnectionActivity>> _activitySubject = new();
    /// <summary>
    /// Serializes ConnectAsync, DisconnectAsync and ForceStopAsync; PollTraffic and the property
    /// getters do not take it.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleLock = new(1, 1);
    private VpnState _currentState = VpnState.Disconnected;
    /// <summary>
    /// Set while a session is open and cleared by FinalizeSession, so each session is finalized at
    /// most once.
    /// </summary>
    private ConnectionSession? _currentSession;
    /// <summary>
    /// Created only after a successful up, and disposed in StopTunnelState.
    /// </summary>
    private Timer? _trafficTimer;

    public AmneziaWgService(
        ILogger<AmneziaWgService> logger,
        ILogRepository logRepository,
        IEventRepository eventRepository,
        ISessionRepository sessionRepository,
        ISettingsService settingsService,
        LinuxPrivilegedHelper? helper = null)
    {
        _logger = logger;
        _logRepository = logRepository;
        _eventRepository = eventRepository;
        _sessionRepository = sessionRepository;
        _helper = helper;
        // Read once here; later changes to the settings reach this service only if BinaryPath is
        // set again.
        BinaryPath = settingsService.Current.AmneziaWgBinaryPath;
    }

    public VpnProtocol Protocol => VpnProtocol.AmneziaWG;
    public string DisplayName => LogSource;
    /// <summary>Путь к awg-quick.</summary>
    public string? BinaryPath { get; set; }
    public string? ActiveInterfaceConfigPath { get; private set; }
    public string? InterfaceName { get; private set; }
    public IObservable<VpnState> StateStream => _stateSubject;
    public IObservable<LogEntry> LogStream => _logSubject;
    /// <summary>awg-quick не сообщает о соединениях: поток ничего не выдаёт.</summary>
    public IObservable<IReadOnlyList<ConnectionActivity>> ConnectionActivityStream => _activitySubject;
    public VpnState CurrentState => _currentState;

    public async Task ConnectAsync(VpnConfig config, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(config);
        await _lifecycleLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A second connect while connecting or connected returns without error and without
            // switching profiles.
            if (_currentState.Status is VpnStatus.Connected or VpnStatus.Connecting)
                return;

            var binary = ResolveBinary()
                ?? throw new FileNotFoundException("Не удалось найти awg-quick. Укажите путь или установите AmneziaWG.");
            // The profile file is located by name under the app data configs folder rather than
            // built from the VpnConfig contents.
            var source = Path.Combine(SettingsService.GetAppDataDirectory(), "configs", config.Name + ".conf");
            if (!File.Exists(source))
                throw new FileNotFoundException("Файл конфигурации не найден: " + source, source);

            var interfaceName = InterfaceNameFor(config.Name);
            // Staging happens before the session is created, so a missing file or a staging error
            // throws with state and session unchanged.
            var staged = await StageConfigAsync(source, config.Name, interfaceName, ct).ConfigureAwait(false);
            InterfaceName = interfaceName;
            ActiveInterfaceConfigPath = staged;

            // Stored as Interrupted up front, so if FinalizeSession never runs the record still
            // shows an unfinished session; UpsertSql later overwrites it.
            _currentSession = new ConnectionSession
            {
                ConfigName = config.Name,
                StartedAt = DateTime.UtcNow,
                Status = SessionStatus.Interrupted,
            };
            // Copied to a local because FinalizeSession may clear _currentSession before the
            // background insert runs.
            var inserted = _currentSession;
            _ = Task.Run(() => IgnoreErrors(() => _sessionRepository.InsertAsync(inserted), "insert session"));
            PublishState(new VpnState(VpnStatus.Connecting, config.Name));

            // Runs while holding the lock, so a DisconnectAsync waits until up has finished.
            var (ok, error) = await RunAwgQuickAsync(binary, "up", staged, ct).ConfigureAwait(false);
            if (!ok)
            {
                var message = "Не удалось поднять интерфейс AmneziaWG: " + error;
                // Finalize before publishing Error, because FinalizeSession reads _currentState,
                // which is still Connecting here; Error is kept as given, since only Success gets
                // downgraded.
                FinalizeSession(SessionStatus.Error, message);
                PublishState(new VpnState(VpnStatus.Error, config.Name, message));
                return;
            }

            PublishState(new VpnState(VpnStatus.Connected, config.Name, ConnectedAt: DateTime.UtcNow));
            // The first poll comes one second after up and then every second, on timer threads.
            _trafficTimer = new Timer(_ => PollTraffic(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    public async Task DisconnectAsync()
    {
        await _lifecycleLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var binary = ResolveBinary();
            // Without a staged config or a resolvable awg-quick there is nothing to take down, but
            // the state is still reset below.
            if (ActiveInterfaceConfigPath is { } staged && binary is not null)
            {
                var (ok, error) = await RunAwgQuickAsync(binary, "down", staged, CancellationToken.None).ConfigureAwait(false);
                // A failed down is only logged. The service still reports Disconnected, and the
                // session is stored as Success, or as Interrupted if it never reached Connected.
                if (!ok)
                    _logger.LogWarning("awg-quick down failed: {Error}", error);
            }
            StopTunnelState(SessionStatus.Success);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    public async Task ForceStopAsync()
    {
        await _lifecycleLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var binary = ResolveBinary();
            if (ActiveInterfaceConfigPath is { } staged && binary is not null)
            {
                // Unlike DisconnectAsync, any exception from down is swallowed here so the cleanup
                // below still runs.
                try { await RunAwgQuickAsync(binary, "down", staged, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception ex) { _logger.LogWarning(ex, "awg-quick down failed during force stop"); }
            }
            // If the interface still exists after down, ip link delete removes it; its exit code
            // is not checked.
            if (InterfaceName is { } name && NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == name))
                await RunProcessAsync("ip", ["link", "delete", name], CancellationToken.None).ConfigureAwait(false);
            StopTunnelState(SessionStatus.Interrupted);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    public async Task<string?> GetBinaryVersionAsync()
    {
        try
        {
            var awgQuick = ResolveBinary();
            // awg next to the resolved awg-quick is preferred; otherwise the bare name awg is
            // started and looked up on PATH.
            var beside = awgQuick is null ? null : Path.Combine(Path.GetDirectoryName(awgQuick) ?? "", "awg");
            var awg = beside is not null && File.Exists(beside) ? beside : "awg";
            var (exitCode, output, error) = await RunProcessAsync(awg, ["--version"], CancellationToken.None).ConfigureAwait(false);
            // stderr is searched only when stdout is blank. For example, output "awg 1.0.3 tools"
            // gives "1.0.3", while a non-zero exit code gives null even if a number matched.
            var match = VersionRegex().Match(string.IsNullOrWhiteSpace(output) ? error : output);
            return exitCode == 0 && match.Success ? match.Value : null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "awg --version failed");
            return null;
        }
    }

    /// <summary>
    /// Only checks that one of the candidate awg-quick files exists; it does not run it.
    /// </summary>
    public Task<bool> IsBinaryInstalledAsync() => Task.FromResult(ResolveBinary() is not null);

    public async Task<ValidationResult> ValidateConfigAsync(string configPath, CancellationToken ct = default)
    {
        if (!File.Exists(configPath))
            return ValidationResult.Fail($"Файл конфигурации не найден: {configPath}");

        var content = await File.ReadAllTextAsync(configPath, ct).ConfigureAwait(false);
        // Parsing is left to AmneziaWgConfigRepository.Parse; a null result is reported as an
        // empty file.
        var config = AmneziaWgConfigRepository.Parse(content, Path.GetFileNameWithoutExtension(configPath));
        if (config is null)
            return ValidationResult.Fail("Файл конфигурации пуст.");

        // All four checks run, so every missing field is reported at once rather than only the
        // first.
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(config.PrivateKey)) errors.Add("Не задан PrivateKey в [Interface].");
        if (string.IsNullOrWhiteSpace(config.Address)) errors.Add("Не задан Address в [Interface].");
        if (string.IsNullOrWhiteSpace(config.PeerPublicKey)) errors.Add("Не задан PublicKey в [Peer].");
        if (string.IsNullOrWhiteSpace(config.Endpoint)) errors.Add("Не задан Endpoint в [Peer].");
        return errors.Count == 0 ? ValidationResult.Ok : ValidationResult.Fail(errors.ToArray());
    }

    /// <summary>"awg" + первые 8 hex SHA-256 имени профиля: 11 символов при лимите Linux в 15.</summary>
    private static string InterfaceNameFor(string profileName)
        => "awg" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(profileName)))[..8].ToLowerInvariant();

    /// <summary>
    /// Копия профиля под именем интерфейса (0600). Старые профили называли интерфейс в
    /// PostUp/PreDown по имени профиля; в копии оно заменяется на %i.
    /// </summary>
    private static async Task<string> StageConfigAsync(string source, string profileName, string interfaceName, CancellationToken ct)
    {
        // Fixed folder under the temp path. The file name comes from the hash, so staging the same
        // profile again overwrites its previous copy.
        var dir = Path.Combine(Path.GetTempPath(), "TalleTia", "awg");
        Directory.CreateDirectory(dir);
        var staged = Path.Combine(dir, interfaceName + ".conf");
        // Lines are split on \n only, so CRLF lines keep their \r; the \r counts as whitespace for
        // the lookahead and is written back unchanged by the join.
        var lines = (await File.ReadAllTextAsync(source, ct).ConfigureAwait(false)).Split('\n');
        // Matches the profile name only as a whole token, preceded by whitespace and followed by
        // whitespace or line end. For profile home, "-i home -j" becomes "-i %i -j", while
        // "home.conf" or "=home" is left alone.
        var nameToken = new Regex(@"(?<=\s)" + Regex.Escape(profileName) + @"(?=\s|$)");
        for (var i = 0; i < lines.Length; i++)
        {
            var trimmed = lines[i].TrimStart();
            // Only PostUp and PreDown lines are rewritten; every other line is copied as it is.
            if (trimmed.StartsWith("PostUp", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("PreDown", StringComparison.OrdinalIgnoreCase))
                lines[i] = nameToken.Replace(lines[i], "%i");
        }
        await File.WriteAllTextAsync(staged, string.Join('\n', lines), ct).ConfigureAwait(false);
        FilePermissions.RestrictToOwner(staged);
        return staged;
    }

    /// <summary>
    /// Returns the first candidate that exists as a file, or null when none does.
    /// </summary>
    private string? ResolveBinary() => AwgQuickCandidates(BinaryPath).FirstOrDefault(File.Exists);

    /// <summary>Where awg-quick is looked for: the configured path, the usual folders, then PATH.</summary>
    internal static IEnumerable<string> AwgQuickCandidates(string? configuredPath)
    {
        // The sequence is lazy, so the callers' FirstOrDefault stops building candidates at the
        // first existing file.
        if (!string.IsNullOrWhiteSpace(configuredPath))
            yield return configuredPath;
        foreach (var candidate in new[] { "/opt/amneziawg/awg-quick", "/usr/local/bin/awg-quick", "/usr/bin/awg-quick" })
            yield return candidate;
        // Empty PATH entries are dropped, and a missing PATH adds no candidates.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            yield return Path.Combine(dir, "awg-quick");
    }

    /// <summary>Запуск awg-quick; каждая строка вывода уходит в LogStream и в журнал.</summary>
    private async Task<(bool Ok, string Error)> RunAwgQuickAsync(string binary, string action, string staged, CancellationToken ct)
    {
        var entries = new List<LogEntry>();
        // Can be called from the stdout and stderr pump tasks at the same time, or from the
        // helper's event, hence the lock around the list.
        void OnLine(string stream, string line)
        {
            var entry = new LogEntry
            {
                Level = stream == "stderr" ? LogLevel.Warning : LogLevel.Info,
                Message = line,
                Source = LogSource,
                SessionId = _currentSession?.Id,
                Protocol = VpnProtocol.AmneziaWG,
            };
            lock (entries) entries.Add(entry);
            _logSubject.OnNext(entry);
        }

        bool ok;
        string error;
        // The helper is used only when not running as root and a helper was supplied; otherwise
        // awg-quick is started directly.
        if (!LinuxSignaling.IsRoot() && _helper is not null)
        {
            // Subscribed only while this command runs and removed in finally, so later output is
            // not collected into this list.
            _helper.VpnLogReceived += OnLine;
            try
            {
                // A helper failure arrives as InvalidOperationException and becomes a false
                // result; other exceptions propagate to the caller.
                await _helper.SendAsync("awg-" + action, new { binary, configPath = staged }, ct).ConfigureAwait(false);
                (ok, error) = (true, "");
            }
            catch (InvalidOperationException ex)
            {
                (ok, error) = (false, ex.Message);
            }
            finally
            {
                _helper.VpnLogReceived -= OnLine;
            }
        }
        else
        {
            var (exitCode, output, stderr) = await RunProcessAsync(binary, [action, staged], ct, OnLine).ConfigureAwait(false);
            (ok, error) = (exitCode == 0, string.IsNullOrWhiteSpace(stderr) ? output.Trim() : stderr.Trim());
        }

        // Entries are stored in one batch after the command, with CancellationToken.None so they
        // are saved even if ct was cancelled; a storage failure is only logged.
        if (entries.Count > 0)
            await IgnoreErrors(() => _logRepository.InsertBatchAsync(entries, CancellationToken.None), "insert logs").ConfigureAwait(false);
        return (ok, error);
    }

    private static async Task<(int ExitCode, string Output, string Error)> RunProcessAsync(
        string file, string[] args, CancellationToken ct, Action<string, string>? onLine = null)
    {
        var psi = new ProcessStartInfo
        {
            FileName = file,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each argument as a single item, so paths with spaces need no
        // quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Не удалось запустить " + file);

        async Task<string> PumpAsync(StreamReader reader, string stream)
        {
            var sb = new StringBuilder();
            while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
            {
                sb.AppendLine(line);
                onLine?.Invoke(stream, line);
            }
            return sb.ToString();
        }

        // Both pipes are read concurrently, starting before the wait for exit, so a full pipe
        // cannot stall the child.
        var stdout = PumpAsync(process.StandardOutput, "stdout");
        var stderr = PumpAsync(process.StandardError, "stderr");
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        // Output is rebuilt line by line with AppendLine, so line endings become the platform
        // newline.
        return (process.ExitCode, await stdout.ConfigureAwait(false), await stderr.ConfigureAwait(false));
    }

    private void PollTraffic()
    {
        var name = InterfaceName;
        var nic = name is null ? null : NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == name);
        // Skips when the interface is gone or the state is no longer Connected, e.g. a tick that
        // fires after a disconnect has published its state.
        if (nic is null || _currentState.Status != VpnStatus.Connected)
            return;
        // The counters are running totals for the interface, not per-interval deltas.
        var stats = nic.GetIPStatistics();
        // Written directly rather than through PublishState, since the status does not change and
        // no event is due.
        _currentState = _currentState with { BytesUploaded = stats.BytesSent, BytesDownloaded = stats.BytesReceived };
        _stateSubject.OnNext(_currentState);
    }

    private void StopTunnelState(SessionStatus status)
    {
        // Disposing the timer first stops it from scheduling further polls.
        _trafficTimer?.Dispose();
        _trafficTimer = null;
        // The config name is read before the state is replaced, so Disconnected still names the
        // profile.
        var name = _currentState.ActiveConfigName;
        FinalizeSession(status, null);
        InterfaceName = null;
        ActiveInterfaceConfigPath = null;
        PublishState(new VpnState(VpnStatus.Disconnected, name));
    }

    private void FinalizeSession(SessionStatus status, string? errorMessage)
    {
        var session = _currentSession;
        if (session is null)
            return;
        // Cleared before the update is queued, so a second call finds nothing to finalize.
        _currentSession = null;
        // Остановка до установления соединения считается прерванной сессией.
        if (status == SessionStatus.Success && _currentState.Status != VpnStatus.Connected)
            status = SessionStatus.Interrupted;
        // The traffic totals are the last values that PollTraffic stored in _currentState.
        var finalized = session with
        {
            EndedAt = DateTime.UtcNow,
            Status = status,
            BytesUploaded = _currentState.BytesUploaded,
            BytesDownloaded = _currentState.BytesDownloaded,
            ErrorMessage = errorMessage,
        };
        // The caller does not wait for this write; IgnoreErrors only logs a failure.
        _ = Task.Run(() => IgnoreErrors(() => _sessionRepository.UpdateAsync(finalized), "update session"));
    }

    /// <summary>Состояние и событие перехода, по правилам TrustTunnelService.</summary>
    private void PublishState(VpnState state)
    {
        var previous = _currentState;
        _currentState = state;
        _stateSubject.OnNext(state);
        // Subscribers receive every state, but an event is stored only when the status changes.
        if (previous.Status == state.Status)
            return;

        AppEvent? evt = state.Status switch
        {
            VpnStatus.Connected => new AppEvent { Type = AppEventType.VpnConnected, Summary = $"VPN подключён: {state.ActiveConfigName ?? "—"}" },
            VpnStatus.Disconnected when previous.Status is VpnStatus.Connecting or VpnStatus.Connected
                => new AppEvent { Type = AppEventType.VpnDisconnected, Summary = $"VPN отключён: {state.ActiveConfigName ?? "—"}" },
            VpnStatus.Error => new AppEvent { Type = AppEventType.VpnError, Summary = $"Ошибка VPN: {state.ErrorMessage ?? "неизвестная ошибка"}" },
            _ => null,
        };
        if (evt is not null)
            _ = Task.Run(() => IgnoreErrors(() => _eventRepository.InsertAsync(evt), "insert event"));
    }

    /// <summary>
    /// Logs any exception as a warning under the given label, so the background tasks that use this
    /// never fault.
    /// </summary>
    private async Task IgnoreErrors(Func<Task> action, string what)
    {
        try
        {
            await action().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AmneziaWG: failed to {What}", what);
        }
    }

    /// <summary>
    /// Matches the first run of two or more dot-separated numbers, e.g. 1.0 or 2.3.4.5.
    /// </summary>
    [GeneratedRegex(@"\d+\.\d+(\.\d+)*")]
    private static partial Regex VersionRegex();
}
