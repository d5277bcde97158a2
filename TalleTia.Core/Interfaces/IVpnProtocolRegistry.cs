using System.Diagnostics.CodeAnalysis;
using TalleTia.Core.Enums;

namespace TalleTia.Core.Interfaces;

/// <summary>Lookup table from <see cref="VpnProtocol"/> to its <see cref="IVpnProtocolService"/>
/// implementation. Also tracks the currently active protocol.</summary>
public interface IVpnProtocolRegistry
{
    /// <summary>
    /// Protocols that have a registered service.
    /// </summary>
    IReadOnlyList<VpnProtocol> AvailableProtocols { get; }

    IVpnProtocolService Get(VpnProtocol protocol);
    /// <summary>
    /// Use where a protocol may lack a service; returns false instead of failing.
    /// </summary>
    bool TryGet(VpnProtocol protocol, [MaybeNullWhen(false)] out IVpnProtocolService service);

    /// <summary>The currently active protocol service.</summary>
    IVpnProtocolService Active { get; }
    /// <summary>
    /// Protocol of the service returned by Active.
    /// </summary>
    VpnProtocol ActiveProtocol { get; }
    /// <summary>
    /// Switches Active to the given protocol's service.
    /// </summary>
    Task SetActiveAsync(VpnProtocol protocol, CancellationToken ct = default);
}
