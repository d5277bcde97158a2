using TalleTia.Core.Models;

namespace TalleTia.Core.Interfaces;

/// <summary>
/// Reads a geoip.dat file and exposes its category codes and the CIDR list
/// of a category.
/// </summary>
public interface IGeoIpReader
{
    /// <summary>Returns the category codes in the database.</summary>
    IReadOnlyList<string> ListCategories(string datPath);

    /// <summary>
    /// Returns the CIDRs for the requested category.
    /// </summary>
    IReadOnlyList<string> GetCidrs(string datPath, string category);
}
