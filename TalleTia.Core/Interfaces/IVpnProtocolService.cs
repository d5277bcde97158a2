using TalleTia.Core.Enums;
using TalleTia.Core.Models;

namespace TalleTia.Core.Interfaces;

/// <summary>Per-protocol VPN driver. Each protocol (TrustTunnel, AmneziaWG) implements
/// this contract; <see cref="IVpnProtocolRegistry"/> and the UI consume it through
/// the protocol-agnostic shape.</summary>
public interface IVpnProtocolService
{
    /// <summary>
    /// Key under which the registry finds this service.
    /// </summary>
    VpnProtocol Protocol { get; }
    string DisplayName { get; }
    /// <summary>
    /// Settable so the binary location can be changed after install.
    /// </summary>
    string? BinaryPath { get; set; }

    Task ConnectAsync(VpnConfig config, CancellationToken ct = default);
    /// <summary>
    /// Normal shutdown; ForceStopAsync is for when that does not stop the tunnel.
    /// </summary>
    Task DisconnectAsync();
    Task ForceStopAsync();

    /// <summary>
    /// Emits each state change; CurrentState holds the latest value.
    /// </summary>
    IObservable<VpnState> StateStream { get; }
    IObservable<LogEntry> LogStream { get; }
    /// <summary>
    /// Emits activity in batches, matching InsertBatchAsync on the activity repository.
    /// </summary>
    IObservable<IReadOnlyList<ConnectionActivity>> ConnectionActivityStream { get; }
    VpnState CurrentState { get; }

    /// <summary>
    /// Returns null when the binary version cannot be read.
    /// </summary>
    Task<string?> GetBinaryVersionAsync();
    Task<bool> IsBinaryInstalledAsync();
    /// <summary>
    /// Checks a config file on disk before connecting with it.
    /// </summary>
    Task<ValidationResult> ValidateConfigAsync(string configPath, CancellationToken ct = default);
}
