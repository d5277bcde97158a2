/*
 * Tunnel status values; Disconnected is zero, so it is the default value.
 */
namespace TalleTia.Core.Enums;

public enum VpnStatus
{
    Disconnected,
    Connecting,
    Connected,
    Error,
    Paused
}
