using TalleTia.Core.Models;

namespace TalleTia.Core.Interfaces;

/// <summary>
/// Merges selected geoip/geosite lists into a raw TOML config string.
/// </summary>
public interface IGeoDataMerger
{
    /// <summary>
    /// Returns a new TOML with the selection merged in.
    /// </summary>
    string Merge(string rawToml, GeoDataSelection selection);
}
