using TalleTia.App.Services;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using CommunityToolkit.Mvvm.Input;

namespace TalleTia.App.ViewModels.Configs;

public sealed class AccessRuleItem
{
    /// <summary>
    /// Null when the rule has no CIDR; the row template then hides the CIDR line.
    /// </summary>
    public string? Cidr { get; init; }
    /// <summary>
    /// Null when the rule has no client random prefix; the row template then hides the prefix line.
    /// </summary>
    public string? ClientRandomPrefix { get; init; }
    public RuleAction Action { get; init; }
    /// <summary>
    /// Any action other than Deny is labelled and coloured as allow.
    /// </summary>
    public string ActionLabel => Action == RuleAction.Deny ? Loc.Get("filtering_action_deny") : Loc.Get("filtering_action_allow");
    public string ActionColor => Action == RuleAction.Deny ? "#E53935" : "#4CAF50";
    /// <summary>
    /// True only when Cidr and ClientRandomPrefix are both null, empty or whitespace.
    /// </summary>
    public bool IsCatchAll => string.IsNullOrWhiteSpace(Cidr) && string.IsNullOrWhiteSpace(ClientRandomPrefix);
}
