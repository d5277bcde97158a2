using TalleTia.Core.Managed;

namespace TalleTia.Infrastructure.Managed;

/// <summary>
/// Secrets as files in &lt;data&gt;/license, one file per key.
/// </summary>
public sealed class FileBasedSecureStorage : ISecureStorageService
{
    public static bool IsSupported => OperatingSystem.IsLinux() || OperatingSystem.IsMacOS() || OperatingSystem.IsWindows();

    public static string? ResolveCachePath() => Path.Combine(AppRuntimePaths.GetDataDirectory(), "license");

    public async Task<byte[]?> ReadAsync(string key, CancellationToken ct = default)
    {
        var dir = ResolveCachePath();
        if (dir is null) return null;
        var path = Path.Combine(dir, key);
        return File.Exists(path) ? await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false) : null;
    }
}

/// <summary>
/// Storage for platforms without file storage: holds nothing.
/// </summary>
public sealed class InMemorySecureStorage : ISecureStorageService
{
    public Task<byte[]?> ReadAsync(string key, CancellationToken ct = default) => Task.FromResult<byte[]?>(null);
}
