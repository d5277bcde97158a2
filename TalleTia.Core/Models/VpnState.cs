/*
 * Snapshot of VPN status; other members default to null or zero.
 */
using TalleTia.Core.Enums;

namespace TalleTia.Core.Models;

/// <summary>Current VPN connection state.</summary>
public record VpnState(
    VpnStatus Status,
    string? ActiveConfigName = null,
    string? ErrorMessage = null,
    DateTime? ConnectedAt = null,
    long BytesUploaded = 0,
    long BytesDownloaded = 0)
{
    /// <summary>
    /// Created once and shared by every caller.
    /// </summary>
    public static VpnState Disconnected { get; } = new(VpnStatus.Disconnected);
}
