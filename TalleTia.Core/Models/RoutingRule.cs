using TalleTia.Core.Enums;

namespace TalleTia.Core.Models;

/// <summary>
/// One <c>[[rule]]</c> of a profile: traffic matching the CIDR or client random prefix is allowed or denied.
/// </summary>
public sealed record RoutingRule
{
    public string? Cidr { get; init; }
    public string? ClientRandomPrefix { get; init; }
    public RuleAction Action { get; init; }
}
