using TalleTia.Core.Enums;

namespace TalleTia.Core.Models;

/// <summary>
/// Per-package GeoData selection: which categories from geoip.dat and which from geosite.dat
/// to materialize into the Xray provider config, and how each GeoIP category routes.
/// </summary>
/// <remarks>
/// Schema is versioned via <see cref="Version"/> for forward compatibility.
/// </remarks>
public sealed record GeoDataSelection
{
    /// <summary>Schema version of this selection block. Defaults to 1.</summary>
    public int Version { get; init; } = 1;

    /// <summary>GeoIP selection. Null, null or empty <see cref="GeoIpSelection.Categories"/> means no GeoIP rules.</summary>
    public GeoIpSelection? GeoIp { get; init; }

    /// <summary>GeoSite selection. Null, null or empty <see cref="GeoSiteSelection.Categories"/> means no GeoSite rules.</summary>
    public GeoSiteSelection? GeoSite { get; init; }

    /// <summary>True when both <see cref="GeoIp"/> and <see cref="GeoSite"/> are absent or have no categories.</summary>
    public bool IsEmpty =>
        (GeoIp is null || GeoIp.Categories is null || GeoIp.Categories.Count == 0) &&
        (GeoSite is null || GeoSite.Categories is null || GeoSite.Categories.Count == 0);
}

/// <summary>
/// Selection of GeoIP categories from <c>geoip.dat</c>. Each entry maps a category to its
/// routing target.
/// </summary>
public sealed record GeoIpSelection
{
    /// <summary>
    /// Optional path override for <c>geoip.dat</c>. Null means use the provider's default resolver.
    /// </summary>
    public string? DatPath { get; init; }

    /// <summary>Selected categories, in author-chosen order.</summary>
    public IReadOnlyList<GeoIpCategoryEntry> Categories { get; init; } = Array.Empty<GeoIpCategoryEntry>();
}

/// <summary>One GeoIP category selection: which category and which routing target it gets.</summary>
public sealed record GeoIpCategoryEntry
{
    /// <summary>
    /// Uppercase V2Fly-style category name from <c>geoip.dat</c>, e.g. <c>RU</c>.
    /// </summary>
    public string Category { get; init; } = "";

    /// <summary>Routing target for this category.</summary>
    public GeoRouteTarget Target { get; init; }
}

/// <summary>
/// Selection of GeoSite categories from <c>geosite.dat</c>. The
/// <see cref="GeoSiteCategoryEntry"/> shape mirrors <see cref="GeoIpCategoryEntry"/> minus the Target.
/// </summary>
public sealed record GeoSiteSelection
{
    /// <summary>Optional path override for <c>geosite.dat</c>. Null means provider default.</summary>
    public string? DatPath { get; init; }

    /// <summary>Selected categories.</summary>
    public IReadOnlyList<GeoSiteCategoryEntry> Categories { get; init; } = Array.Empty<GeoSiteCategoryEntry>();
}

/// <summary>One GeoSite category selection.</summary>
public sealed record GeoSiteCategoryEntry
{
    /// <summary>
    /// V2Fly-style category name from <c>geosite.dat</c>, e.g. <c>category-public-tracker</c>.
    /// </summary>
    public string Category { get; init; } = "";
}
