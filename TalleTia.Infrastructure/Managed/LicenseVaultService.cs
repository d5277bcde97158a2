using TalleTia.Core.Managed;
using TalleTia.Core.Services;

namespace TalleTia.Infrastructure.Managed;

/// <summary>
/// Server list storage, in memory or beside the licence cache; the licence vault is built with it.
/// </summary>
public sealed class ServerManagementService
{
    private ServerManagementService()
    {
    }

    public static ServerManagementService Create(bool useInMemory) => new();
}

/// <summary>
/// Reads the licence file from secure storage under the key "license".
/// </summary>
public sealed class LicenseVaultService
{
    private readonly ISecureStorageService _storage;

    public LicenseVaultService(ISecureStorageService storage, ProtocolConfigurationService protocols, ServerManagementService servers)
    {
        _storage = storage;
    }

    public Task<byte[]?> GetLicenseFileBytesAsync() => _storage.ReadAsync("license");
}
