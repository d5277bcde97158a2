/*
 * Installs, updates and starts a Windows service that runs this same application with the host
 * argument. Every change goes through sc.exe launched with the runas verb, so Windows asks for
 * elevation per command. EnsureInstalledAndRunningAsync is the main path: it builds the expected
 * command line and compares it with a process-wide cached value, or with the registry ImagePath,
 * reinstalls only on a mismatch, and then makes sure the service runs. A separate check restricts
 * which client executable is accepted to a fixed folder under Program Files.
 */
using System.Diagnostics;
using System.ServiceProcess;

namespace TalleTia.Infrastructure.Platform;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class WindowsVpnServiceInstaller
{
    public const string ServiceName = "TalleTiaHelper";
    private const string DisplayName = "AlvaVik VPN Helper";
    private static readonly TimeSpan ServiceWaitTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Holds the command line known to be registered, shared by every caller in this process. It
    /// stays null until a successful install or a registry match sets it.
    /// </summary>
    private static string? _cachedServiceCommandLine;

    /// <summary>
    /// ServiceController signals a missing service by throwing InvalidOperationException when
    /// Status is read, and that becomes false here.
    /// </summary>
    public static bool IsServiceInstalled()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var controller = new ServiceController(ServiceName);
            _ = controller.Status;
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public static async Task EnsureInstalledAndRunningAsync(CancellationToken ct = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException();
        }

        var commandLine = BuildServiceCommandLine();
        // On the first call in a process, a registry ImagePath that matches the expected command
        // line seeds the cache, so an already correct service is not reconfigured and no elevation
        // prompt appears.
        if (_cachedServiceCommandLine is null && IsServiceInstalled())
        {
            var existingCommandLine = GetServiceBinPath();
            if (existingCommandLine is not null && BinPathsMatch(existingCommandLine, commandLine))
            {
                _cachedServiceCommandLine = commandLine;
            }
        }

        // A missing service, or a cache that is null or holds another command line (for example,
        // after the executable moved), forces an install or update.
        var needsUpdate = !IsServiceInstalled()
            || !string.Equals(_cachedServiceCommandLine, commandLine, StringComparison.OrdinalIgnoreCase);
        if (!needsUpdate)
        {
            await EnsureRunningAsync(ct).ConfigureAwait(false);
            return;
        }

        await InstallOrUpdateAsync(commandLine, ct).ConfigureAwait(false);
        _cachedServiceCommandLine = commandLine;
        await EnsureRunningAsync(ct).ConfigureAwait(false);
    }

    public static async Task InstallOrUpdateAsync(CancellationToken ct = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException();
        }

        var commandLine = BuildServiceCommandLine();
        await InstallOrUpdateAsync(commandLine, ct).ConfigureAwait(false);
        _cachedServiceCommandLine = commandLine;
    }

    /// <summary>
    /// For an existing service, the steps run in order: stop it (exit code 0 or one other code is
    /// accepted), then repoint its binary path with automatic start. A new service is created with
    /// the same path and start mode. Both paths then set the description and start the service,
    /// where the start step also accepts one extra exit code.
    /// </summary>
    private static async Task InstallOrUpdateAsync(string commandLine, CancellationToken ct)
    {
        if (IsServiceInstalled())
        {
            await RunElevatedAsync("sc.exe", $"stop {ServiceName}", ct, 0, 1062).ConfigureAwait(false);
            await RunElevatedAsync("sc.exe", $"config {ServiceName} binPath= \"{commandLine}\" start= auto", ct).ConfigureAwait(false);
        }
        else
        {
            await RunElevatedAsync("sc.exe", $"create {ServiceName} binPath= \"{commandLine}\" start= auto DisplayName= \"{DisplayName}\"", ct).ConfigureAwait(false);
        }

        await RunElevatedAsync("sc.exe", $"description {ServiceName} \"Runs TrustTunnel with elevated Windows permissions for AlvaVik VPN.\"", ct).ConfigureAwait(false);
        await RunElevatedAsync("sc.exe", $"start {ServiceName}", ct, 0, 1056).ConfigureAwait(false);
    }

    private static string? GetServiceBinPath()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                $@"SYSTEM\CurrentControlSet\Services\{ServiceName}",
                writable: false);
            // Any registry failure or a non-string ImagePath yields null, which leaves the cache
            // empty and leads to a reinstall.
            return key?.GetValue("ImagePath") is string path ? path.Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Turns \" into plain quotes on both sides before a case-insensitive compare, so an ImagePath
    /// with plain quotes matches a built command line that holds \" escapes.
    /// </summary>
    private static bool BinPathsMatch(string registryPath, string commandLine)
    {
        var normalized = registryPath.Replace("\\\"", "\"", StringComparison.Ordinal).Trim();
        var expected = commandLine.Replace("\\\"", "\"", StringComparison.Ordinal).Trim();
        return string.Equals(normalized, expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts only an existing, fully qualified path with the expected client file name, whose
    /// normalized form lies under one of the allowed roots. GetFullPath collapses ".." segments
    /// first, so a path that climbs out of a root fails the prefix test.
    /// </summary>
    public static bool IsSupportedTrustTunnelBinary(string binaryPath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(binaryPath) ||
            !Path.IsPathFullyQualified(binaryPath) ||
            !File.Exists(binaryPath) ||
            !Path.GetFileName(binaryPath).Equals("trusttunnel_client.exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var fullPath = Path.GetFullPath(binaryPath);
        return GetAllowedTrustTunnelRoots().Any(root =>
            fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase));
    }

    internal static void ValidateTrustTunnelBinary(string binaryPath)
    {
        if (!IsSupportedTrustTunnelBinary(binaryPath))
        {
            throw new InvalidOperationException("Windows helper запускает только установленный trusttunnel_client.exe из Program Files.");
        }
    }

    /// <summary>
    /// Returns at once when the service is already running. Otherwise it starts the service
    /// in-process and waits up to ServiceWaitTimeout, falling back to an elevated sc.exe start when
    /// either caught exception is thrown.
    /// </summary>
    private static async Task EnsureRunningAsync(CancellationToken ct)
    {
        using var service = new ServiceController(ServiceName);
        if (service.Status == ServiceControllerStatus.Running)
        {
            return;
        }

        try
        {
            service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, ServiceWaitTimeout);
        }
        catch (InvalidOperationException)
        {
            await RunElevatedAsync("sc.exe", $"start {ServiceName}", ct, 0, 1056).ConfigureAwait(false);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            await RunElevatedAsync("sc.exe", $"start {ServiceName}", ct, 0, 1056).ConfigureAwait(false);
        }
    }

    private static IReadOnlyList<string> GetAllowedTrustTunnelRoots()
    {
        var roots = new List<string>();
        AddRoot(roots, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        AddRoot(roots, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
        return roots;
    }

    private static void AddRoot(List<string> roots, string programFiles)
    {
        if (string.IsNullOrWhiteSpace(programFiles))
        {
            return;
        }

        // The trailing separator stops the prefix test from accepting a sibling folder whose name
        // merely begins with the same text.
        var root = Path.GetFullPath(Path.Combine(programFiles, "TrustTunnel"));
        if (!root.EndsWith(Path.DirectorySeparatorChar))
        {
            root += Path.DirectorySeparatorChar;
        }

        roots.Add(root);
    }

    private static string BuildServiceCommandLine()
    {
        var parts = BuildServiceCommandParts();
        return string.Join(" ", parts.Select(QuoteCommandPart));
    }

    /// <summary>
    /// Under the dotnet host the running file is the host itself, so the entry assembly path must
    /// come between it and the host argument. Otherwise the process path, or the assembly location
    /// when that path is unknown, is followed by the argument. If neither path is known, the method
    /// throws.
    /// </summary>
    private static IReadOnlyList<string> BuildServiceCommandParts()
    {
        var processPath = Environment.ProcessPath;
        var entryAssemblyPath = System.Reflection.Assembly.GetEntryAssembly()?.Location;

        if (!string.IsNullOrWhiteSpace(processPath) &&
            IsDotnetHost(processPath) &&
            !string.IsNullOrWhiteSpace(entryAssemblyPath))
        {
            return
            [
                processPath,
                entryAssemblyPath,
                WindowsVpnServiceHost.Argument
            ];
        }

        var appPath = !string.IsNullOrWhiteSpace(processPath)
            ? processPath
            : entryAssemblyPath;
        if (string.IsNullOrWhiteSpace(appPath))
        {
            throw new InvalidOperationException("Не удалось определить путь к приложению для Windows service.");
        }

        return
        [
            appPath,
            WindowsVpnServiceHost.Argument
        ];
    }

    private static bool IsDotnetHost(string path)
    {
        return string.Equals(Path.GetFileNameWithoutExtension(path), "dotnet", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Leaves plain parts unchanged and writes an empty part as "". Parts with whitespace or quotes
    /// are wrapped in \" with inner quotes escaped the same way, so C:\Program Files\a.exe becomes
    /// \"C:\Program Files\a.exe\".
    /// </summary>
    private static string QuoteCommandPart(string value)
    {
        if (value.Length == 0)
        {
            return "\"\"";
        }

        var needsQuotes = value.Any(char.IsWhiteSpace) || value.Contains('"');
        return needsQuotes
            ? "\\\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\\\""
            : value;
    }

    /// <summary>
    /// Runs one command through the shell with the runas verb, which needs UseShellExecute, and
    /// waits for it to finish. It throws unless the exit code is in allowedExitCodes, or is 0 when
    /// none are given. Cancelling ct ends the wait with an exception.
    /// </summary>
    private static async Task RunElevatedAsync(
        string fileName,
        string arguments,
        CancellationToken ct,
        params int[] allowedExitCodes)
    {
        var allowed = allowedExitCodes.Length == 0 ? [0] : allowedExitCodes;
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Minimized
        };

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Не удалось запустить " + fileName + ".");
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        if (!allowed.Contains(process.ExitCode))
        {
            throw new InvalidOperationException($"{fileName} завершился с кодом {process.ExitCode}.");
        }
    }
}
