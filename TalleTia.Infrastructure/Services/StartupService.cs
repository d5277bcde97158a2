/*
 * Turns launch at user login on or off and reports whether it is on. On Windows it uses a value
 * under the current user's Run registry key; on Linux it uses a desktop entry in the XDG autostart
 * directory. Both public methods run their work through Task.Run and check the token once, before
 * starting. BuildLaunchCommandParts supplies the command, which is quoted for the registry string
 * or for the desktop entry's Exec line. Other platforms report disabled and throw when asked to
 * change the setting.
 */
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;
using TalleTia.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace TalleTia.Infrastructure.Services;

public sealed class StartupService(ILogger<StartupService> logger) : IStartupService
{
    /// <summary>
    /// Used both as the registry value name and as the StartupWMClass in the desktop entry.
    /// </summary>
    private const string AppName = "TalleTia";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// On Linux, autostart counts as enabled only when a file with this name exists.
    /// </summary>
    private const string DesktopFileName = "alvavik-vpn.desktop";

    public Task<bool> IsAutoStartEnabledAsync(CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            // The token is checked only here. Passing it to Task.Run as well cancels a task that
            // has not started yet.
            ct.ThrowIfCancellationRequested();

            if (OperatingSystem.IsWindows())
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
                var value = key?.GetValue(AppName) as string;

                // A missing key, a missing value, a non-string value and a blank string all count
                // as disabled.
                return value is not null && !string.IsNullOrWhiteSpace(value);
            }

            if (OperatingSystem.IsLinux())
            {
                // Only the file's existence is checked, not what it contains.
                return File.Exists(GetLinuxDesktopFilePath());
            }

            return false;
        }, ct);
    }

    public Task SetAutoStartEnabledAsync(bool enabled, CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();

            if (OperatingSystem.IsWindows())
            {
                SetWindowsAutoStart(enabled);
                return;
            }

            if (OperatingSystem.IsLinux())
            {
                SetLinuxAutoStart(enabled);
                return;
            }

            throw new PlatformNotSupportedException("Автозапуск поддержан только на Windows и Linux.");
        }, ct);
    }

    [SupportedOSPlatform("windows")]
    private static void SetWindowsAutoStart(bool enabled)
    {
        // CreateSubKey opens the Run key, or creates it if it is absent.
        using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)
            ?? throw new InvalidOperationException("Не удалось открыть HKCU Run для автозапуска.");

        if (!enabled)
        {
            // Disabling when no value exists does nothing instead of throwing.
            runKey.DeleteValue(AppName, throwOnMissingValue: false);
            return;
        }

        // Overwrites any existing value, so enabling again stores the current launch path.
        runKey.SetValue(AppName, BuildLaunchCommand(), RegistryValueKind.String);
    }

    [SupportedOSPlatform("linux")]
    private void SetLinuxAutoStart(bool enabled)
    {
        var filePath = GetLinuxDesktopFilePath();

        if (!enabled)
        {
            // The missing-file and missing-directory cases are swallowed, so disabling an entry
            // that is not there completes quietly.
            try
            {
                File.Delete(filePath);
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }

            return;
        }

        // The autostart directory may not exist yet on a fresh profile.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

        var desktopEntry = BuildDesktopEntry();
        // UTF-8 without a byte-order mark, so the file starts exactly with the group header.
        File.WriteAllText(filePath, desktopEntry, new UTF8Encoding(false));

        try
        {
            // Sets the file to owner read-write and read-only for everyone else. A failure is only
            // logged at debug level, because the entry is already written.
            File.SetUnixFileMode(
                filePath,
                UnixFileMode.UserRead
                | UnixFileMode.UserWrite
                | UnixFileMode.GroupRead
                | UnixFileMode.OtherRead);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Не удалось выставить права на desktop-файл автозапуска");
        }
    }

    private static string GetLinuxDesktopFilePath()
    {
        var configRoot = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        // An unset or blank XDG_CONFIG_HOME falls back to the ApplicationData folder, created if
        // needed.
        if (string.IsNullOrWhiteSpace(configRoot))
        {
            configRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        }

        return Path.Combine(configRoot, "autostart", DesktopFileName);
    }

    private static string BuildDesktopEntry()
    {
        return
            "[Desktop Entry]\n" +
            "Type=Application\n" +
            "Name=AlvaVik VPN\n" +
            $"Exec={EscapeDesktopExec(BuildLaunchCommandParts())}\n" +
            "Terminal=false\n" +
            "NoDisplay=true\n" +
            "X-GNOME-Autostart-enabled=true\n" +
            $"StartupWMClass={AppName}";
    }

    private static string BuildLaunchCommand()
    {
        var parts = BuildLaunchCommandParts();
        return string.Join(" ", parts.Select(QuoteCommandPart));
    }

    internal static IReadOnlyList<string> BuildLaunchCommandParts()
    {
        var processPath = Environment.ProcessPath;
        var entryAssemblyLocation = Assembly.GetEntryAssembly()?.Location;

        if (!string.IsNullOrWhiteSpace(processPath) &&
            IsDotnetHost(processPath) &&
            !string.IsNullOrWhiteSpace(entryAssemblyLocation))
        {
            // Under the dotnet host the assembly must be passed to it. For example,
            // /usr/share/dotnet/dotnet with entry assembly app.dll gives two parts: the host path
            // and the app.dll path.
            return new[] { processPath, entryAssemblyLocation };
        }

        // Otherwise the process path is preferred, with the entry assembly location as the
        // fallback.
        var executable = !string.IsNullOrWhiteSpace(processPath)
            ? processPath
            : entryAssemblyLocation;

        if (string.IsNullOrWhiteSpace(executable))
        {
            throw new InvalidOperationException("Не удалось определить путь к приложению для автозапуска.");
        }

        return new[] { executable };
    }

    private static bool IsDotnetHost(string path)
    {
        // Dropping the extension lets both dotnet and dotnet.exe match, in any letter case.
        var fileName = Path.GetFileNameWithoutExtension(path);
        return string.Equals(fileName, "dotnet", StringComparison.OrdinalIgnoreCase);
    }

    private static string QuoteCommandPart(string value)
    {
        // An empty argument becomes a pair of quotes so it still takes its position.
        if (value.Length == 0)
        {
            return "\"\"";
        }

        var needsQuotes = value.Any(char.IsWhiteSpace) || value.Contains('"');
        if (!needsQuotes)
        {
            return value;
        }

        // Only embedded quotes get a backslash; other backslashes stay as they are, so C:\Program
        // Files\T\T.exe is just wrapped in quotes.
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    private static string EscapeDesktopExec(IReadOnlyList<string> parts)
    {
        return string.Join(" ", parts.Select(QuoteDesktopExecPart));
    }

    private static string QuoteDesktopExecPart(string value)
    {
        if (value.Length == 0)
        {
            return "\"\"";
        }

        var needsQuotes = value.Any(char.IsWhiteSpace) || value.Contains('"') || value.Contains('\\');
        if (!needsQuotes)
        {
            return value;
        }

        // Backslashes are doubled first, so the backslashes added before quotes, dollar signs and
        // backticks are not doubled again. Dollar and backtick are escaped only when the part
        // needed quoting for another reason.
        return "\"" + value
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("$", "\\$")
            .Replace("`", "\\`") + "\"";
    }
}
