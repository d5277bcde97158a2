using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace TalleTia.Infrastructure.Common;

/// <summary>
/// Shared helper for detecting Windows administrator elevation.
/// </summary>
internal static class WindowsElevation
{
    /// <summary>
    /// Returns <see langword="true"/> when the current process is running with
    /// elevated (Administrator) privileges on Windows.
    ///
    /// Uses a direct <see cref="WindowsIdentity"/> + <see cref="WindowsPrincipal"/>
    /// check for Windows. Returns <see langword="false"/> on non-Windows platforms
    /// or if the check cannot be determined at runtime.
    /// </summary>
    public static bool IsCurrentProcessElevated()
    {
        // The check happens first so that IsElevatedCore, which is marked Windows-only, is never
        // reached on other platforms.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return false;

        try
        {
            return IsElevatedCore();
        }
        catch
        {
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool IsElevatedCore()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        // Under UAC a filtered admin token does not pass this role check, so only an elevated
        // process returns true.
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
}
