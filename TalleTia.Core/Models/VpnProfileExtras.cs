/*
 * Holds a profile's optional connection details, routing rules and stored global VPN settings in
 * an immutable record whose members are set only through init accessors. Record equality compares
 * the list members by reference, so two profiles whose lists hold the same items but are separate
 * instances are not equal.
 */
using TalleTia.Core.Enums;

namespace TalleTia.Core.Models;

/// <summary>Extended metadata attached to a VPN profile.</summary>
public sealed record VpnProfileExtras
{
    public string? Hostname { get; init; }
    public IReadOnlyList<string>? Addresses { get; init; }
    public string? CustomSni { get; init; }
    /// <summary>
    /// Defaults to true when not set, while the other bool members default to false.
    /// </summary>
    public bool HasIpv6 { get; init; } = true;
    public string? Username { get; init; }
    public string? Password { get; init; }
    public string? ClientRandom { get; init; }
    public bool SkipVerification { get; init; }
    public string? Certificate { get; init; }
    public bool AntiDpi { get; init; }
    public IReadOnlyList<string>? DnsUpstreams { get; init; }
    public string? BoundInterface { get; init; }

    // Routing rules
    public IReadOnlyList<RoutingRule>? RoutingRules { get; init; }

    // Global VPN settings stored with the profile
    public VpnMode? VpnMode { get; init; }
    /// <summary>
    /// Nullable, unlike the connection flags above, so null can be told apart from an explicit
    /// false.
    /// </summary>
    public bool? KillSwitchEnabled { get; init; }
    public IReadOnlyList<string>? ExcludedRoutes { get; init; }
    public IReadOnlyList<string>? IncludedRoutes { get; init; }
    public IReadOnlyList<string>? Exclusions { get; init; }
}
