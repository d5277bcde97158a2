/*
 * OS-level operations: query, start and stop a service, install it from binary and config paths,
 * uninstall it, and register a URI scheme.
 */
using TalleTia.Core.Enums;

namespace TalleTia.Core.Interfaces;

public interface IPlatformService
{
    Task<bool> IsServiceInstalledAsync();
    Task<ServiceStatus> GetServiceStatusAsync();
    Task StartServiceAsync();
    Task StopServiceAsync();
    Task InstallServiceAsync(string binaryPath, string configPath);
    Task UninstallServiceAsync();
    Task RegisterUriSchemeAsync();
}
