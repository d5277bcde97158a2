/*
 * Keeps a second desktop instance from starting and reports startup errors through native dialogs.
 * TryAcquire chooses a lock by platform: a named mutex on Windows, a one-byte range lock on a lock
 * file in the app data directory on Linux, and an exclusively shared lock file on macOS. The
 * returned guard holds that lock until Dispose. When TryAcquire returns null, ShowStartupError can
 * display the message it produced.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using TalleTia.Infrastructure.Services;

namespace TalleTia.App.Services;

internal sealed class DesktopSingleInstanceGuard : IDisposable
{
    /// <summary>
    /// The Local\\ prefix scopes the mutex to the current logon session, so an instance in another
    /// session is not blocked.
    /// </summary>
    private const string MutexName = "Local\\TalleTia.Desktop";
    private const string LockFileName = "desktop.lock";
    private const string ErrorTitle = "AlvaVik VPN уже запущен";
    private const string ErrorMessage = "Другой экземпляр AlvaVik VPN уже запущен. Закройте его и повторите запуск.";
    private readonly Mutex? _mutex;
    private readonly FileStream? _lockFile;
    private bool _disposed;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string lpText, string lpCaption, uint uType);

    private DesktopSingleInstanceGuard(Mutex? mutex, FileStream? lockFile)
    {
        _mutex = mutex;
        _lockFile = lockFile;
    }

    public static DesktopSingleInstanceGuard? TryAcquire(out string errorMessage)
    {
        // Preset to the already-running message so a null from any platform method reports that
        // case; only the unsupported-platform and exception paths overwrite it.
        errorMessage = ErrorMessage;

        try
        {
            if (OperatingSystem.IsWindows())
            {
                return TryAcquireWindows();
            }

            if (OperatingSystem.IsLinux())
            {
                return TryAcquireLinux();
            }

            if (OperatingSystem.IsMacOS())
            {
                return TryAcquireMac();
            }

            errorMessage = "AlvaVik VPN Desktop поддерживает запуск только на Windows, Linux и macOS.";
            return null;
        }
        catch (Exception ex)
        {
            errorMessage = $"Не удалось проверить, запущен ли другой экземпляр AlvaVik VPN: {ex.Message}";
            return null;
        }
    }

    public static void ShowStartupError(string message)
    {
        Console.Error.WriteLine($"{ErrorTitle}: {message}");

        if (OperatingSystem.IsWindows())
        {
            const uint mbIconError = 0x00000010;
            const uint mbTopMost = 0x00040000;
            MessageBoxW(IntPtr.Zero, message, ErrorTitle, mbIconError | mbTopMost);
            return;
        }

        if (OperatingSystem.IsLinux())
        {
            ShowLinuxError(message);
            return;
        }

        if (OperatingSystem.IsMacOS())
        {
            ShowMacError(message);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_lockFile is not null)
        {
            if (OperatingSystem.IsLinux())
            {
                try
                {
                    // Releases the one-byte lock taken in TryAcquireLinux before the handle
                    // closes.
                    _lockFile.Unlock(0, 1);
                }
                catch
                {
                    // The stream is disposed right after this.
                }
            }

            _lockFile.Dispose();
        }

        _mutex?.Dispose();
    }

    private static DesktopSingleInstanceGuard? TryAcquireWindows()
    {
        // createdNew is false when another process already owns this name; this handle is then
        // closed and null signals a running instance.
        var mutex = new Mutex(initiallyOwned: true, name: MutexName, out var createdNew);
        if (createdNew)
        {
            return new DesktopSingleInstanceGuard(mutex, null);
        }

        mutex.Dispose();
        return null;
    }

    [SupportedOSPlatform("linux")]
    private static DesktopSingleInstanceGuard? TryAcquireLinux()
    {
        var appDataDirectory = SettingsService.GetAppDataDirectory();
        var lockFilePath = Path.Combine(appDataDirectory, LockFileName);
        // FileShare.ReadWrite lets a second instance open the file, so contention is detected by
        // the lock below rather than by the open.
        var lockFile = new FileStream(
            lockFilePath,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.ReadWrite);

        try
        {
            // An IOException means another process holds byte 0, so the stream is closed and null
            // returned; any other exception reaches TryAcquire.
            lockFile.Lock(0, 1);
        }
        catch (IOException)
        {
            lockFile.Dispose();
            return null;
        }

        WritePid(lockFile);
        return new DesktopSingleInstanceGuard(null, lockFile);
    }

    [SupportedOSPlatform("macos")]
    private static DesktopSingleInstanceGuard? TryAcquireMac()
    {
        var appDataDirectory = SettingsService.GetAppDataDirectory();
        var lockFilePath = Path.Combine(appDataDirectory, LockFileName);

        FileStream lockFile;
        try
        {
            // FileShare.None makes a second open of this file fail with IOException while this
            // stream is held, which is how contention shows up on macOS.
            lockFile = new FileStream(
                lockFilePath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
        }
        catch (IOException)
        {
            return null;
        }

        WritePid(lockFile);
        return new DesktopSingleInstanceGuard(null, lockFile);
    }

    private static void WritePid(FileStream stream)
    {
        // Truncating first stops digits from an older, longer PID from trailing the new one;
        // leaveOpen keeps the guard's stream, and so its lock, open after the writer is disposed.
        stream.SetLength(0);
        using var writer = new StreamWriter(stream, System.Text.Encoding.UTF8, bufferSize: 256, leaveOpen: true);
        writer.WriteLine(Environment.ProcessId);
        writer.Flush();
        stream.Flush();
    }

    private static void ShowLinuxError(string message)
    {
        // Each dialog tool is tried in turn until TryStartDialog reports one started; the last is
        // a notification fallback whose result is ignored.
        if (TryStartDialog("zenity", "--error", "--title=AlvaVik VPN уже запущен", $"--text={message}"))
        {
            return;
        }

        if (TryStartDialog("kdialog", "--title", ErrorTitle, "--error", message))
        {
            return;
        }

        if (TryStartDialog("xmessage", "-center", "-title", ErrorTitle, message))
        {
            return;
        }

        _ = TryStartDialog("notify-send", ErrorTitle, message);
    }

    private static void ShowMacError(string message)
    {
        // Backslashes are escaped before quotes so the backslashes added for quotes are not
        // doubled; for example a"b becomes a\"b and a\b becomes a\\b inside the script string
        // literal.
        var escapedMessage = message.Replace("\\", "\\\\").Replace("\"", "\\\"");
        var script = $"display dialog \"{escapedMessage}\" with title \"{ErrorTitle}\" buttons {{\"OK\"}} default button 1 with icon stop";
        _ = TryStartDialog("/usr/bin/osascript", "-e", script);
    }

    private static bool TryStartDialog(string fileName, params string[] arguments)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = fileName,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return false;
            }

            // True when the process is still running after 200 ms, taken as a dialog waiting for
            // the user, or exited with code 0; a quick nonzero exit, a null process or a start
            // failure such as a missing executable gives false, so the caller tries the next tool.
            return !process.WaitForExit(milliseconds: 200) || process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }
}
