using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TalleTia.Infrastructure.Common;

/// <summary>Helpers for restricting Unix file modes to the owner (Linux only).</summary>
internal static class FilePermissions
{
    // standard chmod(2) modes
    private const int S_IRUSR = 0x100; // owner read
    /// <summary>
    /// Modes are octal in chmod terms: 0x100 is 0400 and 0x80 is 0200, which combine to 0600.
    /// </summary>
    private const int S_IWUSR = 0x80; // owner write

    // ── P/Invoke ───────────────────────────────────────────

    [DllImport("libc", EntryPoint = "chmod", SetLastError = true)]
    [SupportedOSPlatform("linux")]
    private static extern int chmod(string path, int mode);

    /// <summary>Apply owner-only mode to a single file. No-op off Linux or when file missing.</summary>
    public static void RestrictToOwner(string path)
    {
        if (!OperatingSystem.IsLinux()) return;
        // The existence check and the chmod are separate steps; a file removed in between only
        // makes chmod return an error, which is discarded.
        if (!File.Exists(path)) return;
        // 0600: read+write owner only.
        try { _ = chmod(path, S_IRUSR | S_IWUSR); }
        catch { }
    }

    /// <summary>Apply owner-only mode to a directory and all top-level .toml files in it.
    /// The directory becomes 0700 and the .toml files 0600.</summary>
    public static void RestrictDirectoryToOwner(string dirPath)
    {
        if (!OperatingSystem.IsLinux()) return;
        if (!Directory.Exists(dirPath)) return;

        // 0700 = rwx owner only.
        try { _ = chmod(dirPath, S_IRUSR | S_IWUSR | 0x40 /*S_IXUSR*/); }
        catch { }
        // Only top-level .toml files are tightened; subdirectories and other file types keep their
        // current modes.
        foreach (var f in Directory.EnumerateFiles(dirPath, "*.toml", SearchOption.TopDirectoryOnly))
            RestrictToOwner(f);
    }
}
