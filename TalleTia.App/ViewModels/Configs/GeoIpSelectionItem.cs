/*
 * Pairs a geo IP category with a route target and derives the label and color shown for that
 * target.
 */
using TalleTia.Core.Enums;

namespace TalleTia.App.ViewModels.Configs;

public sealed class GeoIpSelectionItem
{
    public string Category { get; init; } = "";
    public GeoRouteTarget Target { get; init; }
    /// <summary>
    /// Any target other than IncludedRoutes yields the excluded label.
    /// </summary>
    public string TargetLabel => Target == GeoRouteTarget.IncludedRoutes ? "included_routes" : "excluded_routes";
    public string TargetColor => Target == GeoRouteTarget.IncludedRoutes ? "#1E88E5" : "#43A047";
}
