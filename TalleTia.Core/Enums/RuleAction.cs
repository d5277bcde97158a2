/*
 * Two-valued rule outcome; Allow is zero, so default(RuleAction) is Allow.
 */
namespace TalleTia.Core.Enums;

public enum RuleAction
{
    Allow,

    Deny
}
