namespace TalleTia.Core.Interfaces;

/// <summary>AmneziaWG-specific extension of <see cref="IVpnProtocolService"/>.</summary>
public interface IAmneziaWgService : IVpnProtocolService
{
    /// <summary>Path of the config used by the active tunnel, if any.</summary>
    string? ActiveInterfaceConfigPath { get; }

    /// <summary>Name of the tunnel interface, if any.</summary>
    string? InterfaceName { get; }
}
