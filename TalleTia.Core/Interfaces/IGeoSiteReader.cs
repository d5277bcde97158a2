using TalleTia.Core.Models;

namespace TalleTia.Core.Interfaces;

/// <summary>
/// Reads a geosite.dat file and exposes its category codes and the domain list
/// of a category.
/// </summary>
public interface IGeoSiteReader
{
    /// <summary>Returns the category codes in the database.</summary>
    IReadOnlyList<string> ListCategories(string datPath);

    /// <summary>
    /// Returns the domains for the requested category.
    /// </summary>
    IReadOnlyList<string> GetDomains(string datPath, string category);
}
