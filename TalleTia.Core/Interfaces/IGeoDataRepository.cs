using TalleTia.Core.Models;

namespace TalleTia.Core.Interfaces;

/// <summary>
/// Keeps the geoip and geosite selection of each profile, keyed by profile name.
/// </summary>
public interface IGeoDataRepository
{
    /// <summary>Returns the GeoDataSelection for a profile.</summary>
    Task<GeoDataSelection?> LoadAsync(string profileName, CancellationToken ct = default);

    /// <summary>Persists the selection for a profile.</summary>
    Task SaveAsync(string profileName, GeoDataSelection selection, CancellationToken ct = default);

    /// <summary>Removes the persisted selection for a profile.</summary>
    Task DeleteAsync(string profileName, CancellationToken ct = default);
}
