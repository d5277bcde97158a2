namespace TalleTia.Core.Enums;

/// <summary>Geo-routing target for country-based routing mode.</summary>
public enum GeoRouteTarget
{
    /// <summary>Bypass VPN for the selected countries (send via direct connection).</summary>
    ExcludedRoutes,
    /// <summary>Send via VPN only for the selected countries.</summary>
    IncludedRoutes
}
