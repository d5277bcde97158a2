namespace TalleTia.Core.Interfaces;

/// <summary>
/// The TrustTunnel protocol service; owns the client process, hence IDisposable.
/// </summary>
public interface ITrustTunnelService : IVpnProtocolService, IDisposable
{
}
