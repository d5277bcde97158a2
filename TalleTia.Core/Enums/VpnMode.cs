/*
 * Two VPN modes; General is zero, so it is the type's default value.
 */
namespace TalleTia.Core.Enums;

public enum VpnMode
{
    General,
    Selective
}
