using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TalleTia.Infrastructure.Common;

/// <summary>
/// Linux-specific privilege helpers: root check (geteuid) and pkexec-based
/// process signalling.
/// </summary>
internal static class LinuxSignaling
{
    /// <summary>
    /// Calling this off Unix fails to resolve libc and throws, which IsRoot catches.
    /// </summary>
    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern int GetEuid();

    /// <summary>
    /// True when the current process is running as root (effective UID 0).
    /// Safe to call on any platform; returns false if the P/Invoke fails.
    /// </summary>
    public static bool IsRoot()
    {
        try
        {
            return GetEuid() == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Absolute path to the pkexec binary, or null if not installed.
    /// </summary>
    public static string? FindPkexec()
    {
        // Only these fixed paths are checked; PATH is never searched.
        foreach (
            var candidate in new[]
            {
                "/usr/bin/pkexec",
                "/bin/pkexec",
                "/usr/local/bin/pkexec",
            }
        )
            if (File.Exists(candidate))
                return candidate;
        return null;
    }

    /// <summary>
    /// Sends a signal to a process via pkexec kill.
    /// Returns true only when kill exits with code 0 within the timeout.
    /// </summary>
    public static bool KillViaPkexec(int pid, string signal = "TERM", int timeoutMs = 10000)
    {
        string? pkexec = FindPkexec();
        if (pkexec == null)
            return false;

        try
        {
            // ArgumentList passes each item as its own argument, so no shell parses the signal or
            // pid.
            using var p = Process.Start(
                new ProcessStartInfo
                {
                    FileName = pkexec,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    ArgumentList = { "/bin/kill", "-" + signal, pid.ToString() },
                }
            );

            if (p == null)
                return false;
            // On timeout the pkexec process is left running and the result is false.
            if (!p.WaitForExit(timeoutMs))
                return false;

            // Exit code 0 is false too when the user declines the pkexec prompt or pkexec fails.
            return p.ExitCode == 0;
        }
        catch { return false; }
    }
}
