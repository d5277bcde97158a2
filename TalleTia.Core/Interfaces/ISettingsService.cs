/*
 * Settings contract: Current exposes a snapshot, load and save persist settings, and
 * SettingsChanged carries an AppSettings value.
 */
using TalleTia.Core.Models;

namespace TalleTia.Core.Interfaces;

public interface ISettingsService
{
    AppSettings Current { get; }
    Task<AppSettings> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(AppSettings settings, CancellationToken ct = default);
    event EventHandler<AppSettings>? SettingsChanged;
}
