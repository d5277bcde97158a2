using System.Diagnostics;
using Microsoft.Extensions.Logging;
using TalleTia.Infrastructure.Common;
using TalleTia.Infrastructure.Services;

namespace TalleTia.Infrastructure.Platform;

/// <summary>
/// Клиент привилегированного хелпера на Linux/macOS. При первом запросе запускает
/// <c>&lt;приложение&gt; --privileged-helper --socket &lt;path&gt;</c> (от root напрямую, иначе через pkexec)
/// и говорит с ним тем же JSON-lines протоколом, что и WindowsVpnServiceClient, по Unix-сокету.
/// </summary>
public sealed class LinuxPrivilegedHelper : IAsyncDisposable
{
    private readonly ILogger<LinuxPrivilegedHelper> _logger;
    private readonly SemaphoreSlim _startLock = new(1, 1);
    private readonly string _socketPath;
    private readonly bool _externalHost;
    private Process? _hostProcess;
    private WindowsVpnServiceClient? _client;

    public LinuxPrivilegedHelper(ILogger<LinuxPrivilegedHelper> logger)
    {
        _logger = logger;
        var runtimeDir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        // The process id in the name keeps two app instances from sharing a socket. Without a
        // usable XDG_RUNTIME_DIR it falls back to a TalleTia folder under the temp directory.
        _socketPath = !string.IsNullOrWhiteSpace(runtimeDir) && Directory.Exists(runtimeDir)
            ? Path.Combine(runtimeDir, $"talletia-helper-{Environment.ProcessId}.sock")
            : Path.Combine(Path.GetTempPath(), "TalleTia", $"helper-{Environment.ProcessId}.sock");
    }

    /// <summary>Хост уже слушает socketPath и запускать его не нужно (тесты поднимают его в своём процессе).</summary>
    internal LinuxPrivilegedHelper(ILogger<LinuxPrivilegedHelper> logger, string socketPath) : this(logger)
    {
        _socketPath = socketPath;
        _externalHost = true;
    }

    /// <summary>(stream, line) — строки вывода VPN-процесса; "stderr" означает поток ошибок.</summary>
    public event Action<string, string>? VpnLogReceived;
    public event Action<int>? VpnExited;

    public async Task SendAsync(string cmd, object? args = null, CancellationToken ct = default)
    {
        var client = await EnsureHostAsync(ct).ConfigureAwait(false);
        await client.SendAsync(cmd, args, ct).ConfigureAwait(false);
    }

    private async Task<WindowsVpnServiceClient> EnsureHostAsync(CancellationToken ct)
    {
        await _startLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // An existing client is reused only while its host process is alive. An external host
            // is always assumed to be alive.
            if (_client is not null && (_externalHost || _hostProcess is { HasExited: false }))
                return _client;

            // A dead host leaves a stale client, which is disposed before a new host is started.
            if (_client is not null)
                await _client.DisposeAsync().ConfigureAwait(false);
            _client = null;
            if (!_externalHost)
                _hostProcess = await StartHostAsync(ct).ConfigureAwait(false);

            var client = new WindowsVpnServiceClient(_logger, _socketPath);
            // Events are forwarded rather than exposed directly, so subscribers on this class keep
            // receiving them after the client is replaced.
            client.VpnLogReceived += (stream, line) => VpnLogReceived?.Invoke(stream, line);
            client.VpnExited += code => VpnExited?.Invoke(code);
            _client = client;
            return client;
        }
        finally
        {
            _startLock.Release();
        }
    }

    private async Task<Process> StartHostAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_socketPath)!);
        // A leftover socket file would let the wait loop below finish before the new host is
        // listening.
        try { File.Delete(_socketPath); } catch { }

        var psi = new ProcessStartInfo { UseShellExecute = false, CreateNoWindow = true };
        if (!LinuxSignaling.IsRoot())
        {
            psi.FileName = LinuxSignaling.FindPkexec()
                ?? throw new InvalidOperationException("pkexec не найден: привилегированный хелпер запустить нельзя.");
            // pkexec gets the whole launch command as its arguments, so the app itself is what
            // runs as root.
            foreach (var part in StartupService.BuildLaunchCommandParts())
                psi.ArgumentList.Add(part);
        }
        else
        {
            var parts = StartupService.BuildLaunchCommandParts();
            psi.FileName = parts[0];
            foreach (var part in parts.Skip(1))
                psi.ArgumentList.Add(part);
        }
        psi.ArgumentList.Add("--privileged-helper");
        psi.ArgumentList.Add("--socket");
        psi.ArgumentList.Add(_socketPath);

        _logger.LogInformation("Starting privileged helper: {File} {Args}", psi.FileName, string.Join(" ", psi.ArgumentList));
        var process = Process.Start(psi)
            ?? throw new InvalidOperationException("Не удалось запустить привилегированный хелпер.");

        // Ждём сокет до 30 с: pkexec может показывать окно ввода пароля.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // The socket file appearing is taken as readiness. Cancelling ct ends the wait through
        // Task.Delay.
        while (!File.Exists(_socketPath))
        {
            if (process.HasExited)
                throw new InvalidOperationException($"Привилегированный хелпер завершился с кодом {process.ExitCode}.");
            if (DateTime.UtcNow > deadline)
            {
                // Kill(true) takes down the whole tree, including whatever pkexec started.
                try { process.Kill(true); } catch { }
                throw new TimeoutException("Привилегированный хелпер не открыл сокет за 30 с.");
            }
            await Task.Delay(100, ct).ConfigureAwait(false);
        }

        return process;
    }

    public async ValueTask DisposeAsync()
    {
        // Хост сам останавливает VPN и выходит, когда клиент отключается.
        if (_client is not null)
            await _client.DisposeAsync().ConfigureAwait(false);
        // Disposing the Process object only releases the handle. The host exits because the client
        // disconnected.
        _client = null;
        _hostProcess?.Dispose();
        _hostProcess = null;
    }
}
