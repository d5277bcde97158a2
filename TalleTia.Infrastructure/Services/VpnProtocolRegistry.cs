/*
 * Holds the VPN protocol services passed in at construction, at most one per protocol, and tracks
 * the active one through the ActiveProtocol value in settings. Lookups by protocol read the
 * dictionary directly, Active reads the saved protocol on every call, and SetActiveAsync writes it
 * back.
 */
using System.Collections.Concurrent;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace TalleTia.Infrastructure.Services;

/// <summary>
/// Реестр реализаций <see cref="IVpnProtocolService"/>.
/// Активный протокол персистится в
/// <see cref="ISettingsService.Current"/>.ActiveProtocol.
/// </summary>
public sealed class VpnProtocolRegistry : IVpnProtocolRegistry
{
    private readonly ISettingsService _settingsService;
    private readonly ILogger<VpnProtocolRegistry> _logger;
    private readonly ConcurrentDictionary<VpnProtocol, IVpnProtocolService> _services = new();
    private readonly object _activeLock = new();

    public VpnProtocolRegistry(
        IEnumerable<IVpnProtocolService> services,
        ISettingsService settingsService,
        ILogger<VpnProtocolRegistry> logger)
    {
        _settingsService = settingsService;
        _logger = logger;
        foreach (var service in services)
        {
            // The first service for a protocol wins; later ones with the same Protocol are logged
            // and dropped.
            if (_services.TryAdd(service.Protocol, service))
            {
                _logger.LogInformation("Зарегистрирован VPN-сервис: {Protocol} ({DisplayName})",
                    service.Protocol, service.DisplayName);
            }
            else
            {
                _logger.LogWarning("Дубликат VPN-сервиса для протокола {Protocol}, проигнорирован",
                    service.Protocol);
            }
        }
    }

    public IReadOnlyList<VpnProtocol> AvailableProtocols
        => _services.Keys.OrderBy(p => (int)p).ToList();

    public IVpnProtocolService Get(VpnProtocol protocol)
        => _services.TryGetValue(protocol, out var svc)
            ? svc
            : throw new KeyNotFoundException($"VPN-сервис для протокола {protocol} не зарегистрирован");

    public bool TryGet(VpnProtocol protocol, out IVpnProtocolService? service)
        => _services.TryGetValue(protocol, out service);

    public VpnProtocol ActiveProtocol => _settingsService.Current.ActiveProtocol;

    public IVpnProtocolService Active
    {
        get
        {
            lock (_activeLock)
            {
                // A saved protocol that is no longer registered does not fail: TrustTunnel is
                // returned instead if present, and the setting is not rewritten.
                var protocol = _settingsService.Current.ActiveProtocol;
                // The saved value is read from settings on each access, so a change made through
                // SetActiveAsync shows up on the next read.
                if (_services.TryGetValue(protocol, out var svc))
                    return svc;

                if (_services.TryGetValue(VpnProtocol.TrustTunnel, out var fallback))
                    return fallback;

                // Reached only when the saved protocol and TrustTunnel are both unregistered.
                throw new InvalidOperationException("Не зарегистрирован ни один VPN-сервис");
            }
        }
    }

    public async Task SetActiveAsync(VpnProtocol protocol, CancellationToken ct = default)
    {
        // An unregistered protocol throws before settings are touched.
        if (!_services.ContainsKey(protocol))
            throw new KeyNotFoundException($"VPN-сервис для протокола {protocol} не зарегистрирован");

        var settings = _settingsService.Current;
        // Selecting the protocol that is already saved skips both the save and the log entry.
        if (settings.ActiveProtocol == protocol) return;

        settings.ActiveProtocol = protocol;
        await _settingsService.SaveAsync(settings, ct).ConfigureAwait(false);
        _logger.LogInformation("Активный протокол переключён на {Protocol}", protocol);
    }
}
