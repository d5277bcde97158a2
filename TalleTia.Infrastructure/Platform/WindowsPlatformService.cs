using System.Diagnostics;
using System.Runtime.Versioning;
using System.ServiceProcess;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace TalleTia.Infrastructure.Platform;

/// <summary>
/// Windows-специфика: управление системным сервисом TrustTunnel.
/// Установка и удаление сервиса требуют прав администратора: ставим через sc.exe с 'runas',
/// UAC спрашивает пользователя прямо в момент действия.
/// </summary>
public sealed class WindowsPlatformService : IPlatformService
{
    // Имя сервиса зафиксировано в коде TrustTunnel.
    internal const string ServiceName = "TrustTunnelClient";

    // Сколько ждать перехода сервиса в нужное состояние при старте и остановке.
    private static readonly TimeSpan ServiceWaitTimeout = TimeSpan.FromSeconds(15);

    private readonly ILogger<WindowsPlatformService> _logger;

    public WindowsPlatformService(ILogger<WindowsPlatformService> logger) => _logger = logger;

    public Task<bool> IsServiceInstalledAsync() => Task.Run(() =>
    {
        // Off Windows there is no service to find, so this reports false rather than throwing.
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            return CheckServiceInstalled();
        }
        catch (Exception ex)
        {
            // Any other failure also counts as not installed; it is logged at debug level only, so
            // callers simply see false.
            _logger.LogDebug(ex, "Проверка наличия сервиса {Name} упала", ServiceName);
            return false;
        }
    });

    public Task<ServiceStatus> GetServiceStatusAsync() => Task.Run(() =>
    {
        if (!OperatingSystem.IsWindows()) return ServiceStatus.Unknown;
        try
        {
            // ServiceController throws InvalidOperationException when no service of this name is
            // registered, which the first catch turns into NotInstalled.
            return QueryServiceStatus();
        }
        catch (InvalidOperationException)
        {
            // Сервис не зарегистрирован — штатный NotInstalled, без засорения лога ошибками.
            return ServiceStatus.NotInstalled;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось получить статус сервиса {Name}", ServiceName);
            return ServiceStatus.Unknown;
        }
    });

    public Task StartServiceAsync() => Task.Run(() =>
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        StartServiceCore();
    });

    public Task StopServiceAsync() => Task.Run(() =>
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        StopServiceCore();
    });

    public async Task InstallServiceAsync(string binaryPath, string configPath)
    {
        // Both paths are spliced into the sc.exe command line, so empty or blank values are
        // rejected before any elevation prompt appears.
        ArgumentException.ThrowIfNullOrWhiteSpace(binaryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(configPath);

        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();

        // bin_args: ["--service-run", "--config", state.conf]
        // Аргументы в путь бинаря, бинарь кавычится. Без кавычек sc.exe разобьёт путь
        // с пробелами (например, "Program Files") на части.
        var restOfCommand =
            $"\\\"{binaryPath}\\\" --service-run --config \\\"{configPath}\\\"";

        // sc.exe requires a space after each "name=" token, as in "binPath= " and "start= auto".
        // The inner quotes around the paths are escaped a second time so they survive inside the
        // quoted binPath value.
        var createServiceArgs =
            $"create {ServiceName} binPath= \"{restOfCommand}\" start= auto DisplayName= \"TrustTunnel VPN Client\"";

        // This throws if UAC is declined or sc.exe exits non-zero, for example when the service
        // already exists.
        await RunElevatedAsync("sc.exe", createServiceArgs).ConfigureAwait(false);
        // Автозапуск через контроллер отдельно не делаем: `start= auto` уже выставляет StartType.
    }

    public async Task UninstallServiceAsync()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();

        // A failure to stop, such as the service already being gone, must not block deletion, so
        // it is only logged.
        try
        {
            // Остановка запущенного сервиса перед удалением — без неё sc.exe ответит "marked for deletion".
            await StopServiceAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Не удалось остановить сервис перед удалением — продолжаю");
        }

        await RunElevatedAsync("sc.exe", $"delete {ServiceName}").ConfigureAwait(false);
    }

    public Task RegisterUriSchemeAsync()
    {
        // На Windows регистрация URL-схемы не выполняется — no-op под контракт интерфейса.
        return Task.CompletedTask;
    }

    // --- Windows service control helpers ---

    [SupportedOSPlatform("windows")]
    private static bool CheckServiceInstalled()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            // Reading Status forces a query to the service control manager; constructing the
            // controller alone does not check that the service exists.
            _ = sc.Status; // бросит, если сервиса нет
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private static ServiceStatus QueryServiceStatus()
    {
        using var sc = new ServiceController(ServiceName);
        // Paused and continue states have no counterpart here and map to Unknown.
        return sc.Status switch
        {
            ServiceControllerStatus.Running => ServiceStatus.Running,
            ServiceControllerStatus.Stopped => ServiceStatus.Stopped,
            ServiceControllerStatus.StartPending => ServiceStatus.StartPending,
            ServiceControllerStatus.StopPending => ServiceStatus.StopPending,
            _ => ServiceStatus.Unknown,
        };
    }

    [SupportedOSPlatform("windows")]
    private static void StartServiceCore()
    {
        using var sc = new ServiceController(ServiceName);
        // Calling Start on a running or already starting service throws, so a running one returns
        // early and a starting one is only waited for.
        if (sc.Status == ServiceControllerStatus.Running) return;

        if (sc.Status != ServiceControllerStatus.StartPending)
            sc.Start();
        // This throws System.ServiceProcess.TimeoutException if Running is not reached within 15
        // s.
        sc.WaitForStatus(ServiceControllerStatus.Running, ServiceWaitTimeout);
    }

    [SupportedOSPlatform("windows")]
    private static void StopServiceCore()
    {
        using var sc = new ServiceController(ServiceName);
        // Stop on an already stopped service would throw, so that case returns early.
        if (sc.Status == ServiceControllerStatus.Stopped) return;

        sc.Stop();
        sc.WaitForStatus(ServiceControllerStatus.Stopped, ServiceWaitTimeout);
    }

    private async Task RunElevatedAsync(string fileName, string arguments)
    {
        // UseShellExecute is required for the runas verb, which in turn means output cannot be
        // redirected. The only result available is the exit code.
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = true,        // нужен для runas
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true,
        };

        _logger.LogInformation("Запуск с повышенными правами: {File} {Args}", fileName, arguments);

        using var proc = Process.Start(psi)
                         ?? throw new InvalidOperationException($"Не удалось запустить {fileName}.");

        await proc.WaitForExitAsync().ConfigureAwait(false);
        if (proc.ExitCode != 0)
        {
            throw new InvalidOperationException($"{fileName} завершился с кодом {proc.ExitCode}.");
        }
    }
}
