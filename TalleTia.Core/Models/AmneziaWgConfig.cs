namespace TalleTia.Core.Models;

/// <summary>
/// AmneziaWG profile: the [Interface] and [Peer] fields of a .conf file.
/// </summary>
public sealed record AmneziaWgConfig
{
    public string Name { get; init; } = "";

    // [Interface]
    public string PrivateKey { get; init; } = "";
    public string Address { get; init; } = "";
    public string Dns { get; init; } = "";
    /// <summary>
    /// 1280 is the smallest MTU IPv6 allows, so the default suits both address families.
    /// </summary>
    public int Mtu { get; init; } = 1280;
    public int Jc { get; init; } = 4;
    public int Jmin { get; init; } = 8;
    public int Jmax { get; init; } = 28;
    public int S1 { get; init; }
    public int S2 { get; init; }
    public int H1 { get; init; } = 1;
    public int H2 { get; init; } = 2;
    public int H3 { get; init; } = 3;
    public int H4 { get; init; } = 4;
    public string BoundInterface { get; init; } = "";

    // [Peer]
    public string PeerPublicKey { get; init; } = "";
    /// <summary>
    /// Null, not empty, when there is no preshared key; the other keys default to empty strings.
    /// </summary>
    public string? PresharedKey { get; init; }
    public string Endpoint { get; init; } = "";
    /// <summary>
    /// The default sends all IPv4 and IPv6 traffic through the peer.
    /// </summary>
    public string AllowedIps { get; init; } = "0.0.0.0/0, ::/0";
    public int PersistentKeepalive { get; init; }
}
