using TalleTia.Core.Models;

namespace TalleTia.Core.Interfaces;

/// <summary>Persists AmneziaWG profiles as `.conf` files.</summary>
public interface IAmneziaWgConfigRepository
{
    /// <summary>
    /// Returns every stored AmneziaWG profile; an empty list when none exist.
    /// </summary>
    Task<IReadOnlyList<AmneziaWgConfig>> LoadAllAsync(CancellationToken ct = default);

    /// <summary>Load a single profile by its name.</summary>
    Task<AmneziaWgConfig?> LoadAsync(string name, CancellationToken ct = default);

    /// <summary>Raw `.conf` text.</summary>
    Task<string?> LoadRawAsync(string name, CancellationToken ct = default);

    /// <summary>
    /// Writes the parsed profile; SaveRawAsync writes text as given instead.
    /// </summary>
    Task SaveAsync(AmneziaWgConfig config, CancellationToken ct = default);

    /// <summary>
    /// Stores the raw text under the given name without going through the model.
    /// </summary>
    Task SaveRawAsync(string name, string content, CancellationToken ct = default);

    /// <summary>
    /// Removes the stored profile with this name.
    /// </summary>
    Task DeleteAsync(string name, CancellationToken ct = default);

    /// <summary>Path to the `.conf` file for the named profile.</summary>
    string GetConfigFilePath(string name);
}
