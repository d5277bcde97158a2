/*
 * Reads and sets whether the app starts automatically.
 */
namespace TalleTia.Core.Interfaces;

public interface IStartupService
{
    Task<bool> IsAutoStartEnabledAsync(CancellationToken ct = default);
    Task SetAutoStartEnabledAsync(bool enabled, CancellationToken ct = default);
}
