using TalleTia.Core.Enums;

namespace TalleTia.Core.Models;

/// <summary>
/// Profile summary shown in lists and handed to a protocol service on connect.
/// </summary>
public sealed record VpnConfig
{
    public string Name { get; init; } = "";
    public VpnProtocol Protocol { get; init; }
    /// <summary>
    /// <c>host:port</c> or a bare host.
    /// </summary>
    public string Endpoint { get; init; } = "";
    public string CredentialsFile { get; init; } = "";
    public TransportProtocol Transport { get; init; } = TransportProtocol.Http2;
    public bool TunMode { get; init; } = true;
    /// <summary>
    /// Set only in SOCKS mode.
    /// </summary>
    public int? Socks5Port { get; init; }
}
