using System.Diagnostics;
using System.Text;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Infrastructure.Common;
using TalleTia.Infrastructure.Services;
using Microsoft.Extensions.Logging;

namespace TalleTia.Infrastructure.Platform;

/// <summary>
/// Linux-специфика: trusttunnel_client как systemd-сервис (unit-файл и systemctl, нужны права root)
/// и обработчик ссылок tt://, awg://, jalriren:// через .desktop-файл и xdg-mime.
/// </summary>
public sealed class LinuxPlatformService : IPlatformService
{
    internal const string UnitName = "trusttunnel.service";
    private const string UnitPath = "/etc/systemd/system/" + UnitName;

    private readonly IConfigRepository _configRepository;
    private readonly ILogger<LinuxPlatformService> _logger;

    public LinuxPlatformService(IConfigRepository configRepository, ILogger<LinuxPlatformService> logger)
    {
        _configRepository = configRepository;
        _logger = logger;
    }

    /// <summary>
    /// Installation is judged only by the unit file on disk, so a unit that was written but never
    /// enabled still counts as installed.
    /// </summary>
    public Task<bool> IsServiceInstalledAsync() => Task.FromResult(File.Exists(UnitPath));

    public async Task<ServiceStatus> GetServiceStatusAsync()
    {
        if (!File.Exists(UnitPath)) return ServiceStatus.NotInstalled;
        try
        {
            // The exit code is ignored because is-active exits non-zero for inactive units while
            // its stdout still names the state.
            var (_, output, _) = await RunAsync("systemctl", "is-active", UnitName).ConfigureAwait(false);
            return output.Trim() switch
            {
                "active" => ServiceStatus.Running,
                "inactive" or "failed" => ServiceStatus.Stopped,
                "activating" => ServiceStatus.StartPending,
                "deactivating" => ServiceStatus.StopPending,
                _ => ServiceStatus.Unknown,
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось получить статус {Unit}", UnitName);
            return ServiceStatus.Unknown;
        }
    }

    public Task StartServiceAsync() => SystemctlAsync("start", UnitName);

    public Task StopServiceAsync() => SystemctlAsync("stop", UnitName);

    /// <summary>configPath — имя профиля (InstallerViewModel передаёт ActiveConfigPath) или путь к TOML.</summary>
    public async Task InstallServiceAsync(string binaryPath, string configPath)
    {
        RequireRoot();
        // A rooted path is used as given; anything else is treated as a profile name and resolved
        // by the repository.
        var config = Path.IsPathRooted(configPath) ? configPath : _configRepository.GetConfigFilePath(configPath);
        // Both paths in ExecStart are quoted so spaces survive systemd's word splitting.
        // Restart=on-failure restarts the client after a crash but not after systemctl stop.
        var unit = new StringBuilder()
            .AppendLine("[Unit]")
            .AppendLine("Description=TrustTunnel VPN client (AlvaVik VPN)")
            .AppendLine("After=network-online.target")
            .AppendLine("Wants=network-online.target")
            .AppendLine()
            .AppendLine("[Service]")
            .AppendLine($"ExecStart=\"{binaryPath}\" --config \"{config}\" -l info")
            .AppendLine($"WorkingDirectory={Path.GetDirectoryName(binaryPath)}")
            .AppendLine("Restart=on-failure")
            .AppendLine()
            .AppendLine("[Install]")
            .AppendLine("WantedBy=multi-user.target")
            .ToString();
        await File.WriteAllTextAsync(UnitPath, unit).ConfigureAwait(false);
        // daemon-reload must follow the write so systemd sees the new unit before enable --now
        // starts it.
        await SystemctlAsync("daemon-reload").ConfigureAwait(false);
        await SystemctlAsync("enable", "--now", UnitName).ConfigureAwait(false);
        _logger.LogInformation("Сервис {Unit} установлен: {Binary} --config {Config}", UnitName, binaryPath, config);
    }

    public async Task UninstallServiceAsync()
    {
        RequireRoot();
        if (!File.Exists(UnitPath)) return;
        // A failed disable is only logged, so a broken or already stopped unit can still be
        // removed.
        try { await SystemctlAsync("disable", "--now", UnitName).ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogDebug(ex, "Не удалось остановить {Unit} перед удалением — продолжаю", UnitName); }
        File.Delete(UnitPath);
        // Reload after deleting so systemd drops the removed unit.
        await SystemctlAsync("daemon-reload").ConfigureAwait(false);
    }

    public async Task RegisterUriSchemeAsync()
    {
        try
        {
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrWhiteSpace(dataHome))
                dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            var dir = Path.Combine(dataHome, "applications");
            Directory.CreateDirectory(dir);
            // Parts containing spaces are quoted for the Exec key, and %u passes the opened link
            // as the last argument.
            var exec = string.Join(" ", StartupService.BuildLaunchCommandParts().Select(p => p.Contains(' ') ? $"\"{p}\"" : p));
            await File.WriteAllTextAsync(Path.Combine(dir, "talletia.desktop"),
                "[Desktop Entry]\n" +
                "Type=Application\n" +
                "Name=AlvaVik VPN\n" +
                $"Exec={exec} %u\n" +
                "Terminal=false\n" +
                "NoDisplay=true\n" +
                "MimeType=x-scheme-handler/tt;x-scheme-handler/awg;x-scheme-handler/jalriren;\n").ConfigureAwait(false);
            // Each scheme is made the default handler separately. xdg-mime exit codes are not
            // checked, so only a launch failure reaches the catch.
            foreach (var scheme in new[] { "tt", "awg", "jalriren" })
                await RunAsync("xdg-mime", "default", "talletia.desktop", "x-scheme-handler/" + scheme).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось зарегистрировать обработчик ссылок");
        }
    }

    private static void RequireRoot()
    {
        if (!LinuxSignaling.IsRoot())
            throw new InvalidOperationException("Установка системного сервиса требует прав root.");
    }

    private static async Task SystemctlAsync(params string[] args)
    {
        // Any non-zero exit becomes an exception carrying stderr, which is why
        // UninstallServiceAsync wraps disable in its own try.
        var (exitCode, _, error) = await RunAsync("systemctl", args).ConfigureAwait(false);
        if (exitCode != 0)
            throw new InvalidOperationException($"systemctl {string.Join(' ', args)}: {error.Trim()}");
    }

    /// <summary>Запуск программы без shell; возвращает код выхода, stdout и stderr.</summary>
    internal static async Task<(int ExitCode, string Output, string Error)> RunAsync(string file, params string[] args)
    {
        var psi = new ProcessStartInfo
        {
            FileName = file,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each argument verbatim, with no shell quoting or splitting.
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Не удалось запустить " + file);
        // Both streams are drained before waiting for exit, so a child that fills a pipe buffer
        // cannot stall the wait.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync().ConfigureAwait(false);
        return (process.ExitCode, await output.ConfigureAwait(false), await error.ConfigureAwait(false));
    }
}
