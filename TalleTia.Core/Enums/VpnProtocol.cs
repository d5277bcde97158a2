namespace TalleTia.Core.Enums;

/// <summary>The VPN protocol family a profile uses. Resolved through
/// <see cref="Interfaces.IVpnProtocolRegistry"/>.</summary>
public enum VpnProtocol
{
    /// <summary>AdGuard TrustTunnel.</summary>
    TrustTunnel,

    /// <summary>AmneziaWG.</summary>
    AmneziaWG,

    /// <summary>No protocol chosen yet; nothing stores or registers it.</summary>
    Auto
}
