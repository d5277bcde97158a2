/*
 * Update handling choices; AutoInstall is zero, so it is the default value.
 */
namespace TalleTia.Core.Enums;

public enum UpdatePolicy
{
    AutoInstall,
    NotifyOnly,
    Never
}
