namespace TalleTia.Core.Managed;

/// <summary>
/// Reads secrets stored for the app by key; null when nothing is stored under the key.
/// </summary>
public interface ISecureStorageService
{
    Task<byte[]?> ReadAsync(string key, CancellationToken ct = default);
}
