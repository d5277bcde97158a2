/*
 * Lists the network interfaces that outbound traffic may be bound to. An interface qualifies when
 * it is up, is neither loopback nor tunnel, has no VPN or virtual-adapter word in its name or
 * description, and, on Windows, has a positive index. Each qualifying interface becomes a
 * candidate whose BoundValue is the numeric index on Windows and the interface name elsewhere.
 * Candidates are ordered by whether they have a usable default gateway, then by type, then by
 * speed, then by name.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace TalleTia.Infrastructure.Services;

/// <summary>
/// BoundValue is the text callers bind to. Index is kept on every platform, even where BoundValue
/// is the name.
/// </summary>
public sealed record OutboundNetworkInterfaceCandidate(
    NetworkInterface NetworkInterface,
    string BoundValue,
    int Index);

public static class OutboundNetworkInterfaceSelector
{
    /// <summary>
    /// Matched case-insensitively as substrings of "Name Description". For example, an adapter
    /// described as "Hyper-V Virtual Ethernet" is excluded by several entries.
    /// </summary>
    private static readonly string[] IgnoredNameParts =
    [
        "wintun",
        "trusttunnel",
        "radmin",
        "vpn",
        "wireguard",
        "openvpn",
        "tap-windows",
        "tailscale",
        "zerotier",
        "hamachi",
        "teredo",
        "virtual",
        "vethernet",
        "hyper-v",
        "vmware",
        "virtualbox"
    ];

    public static IReadOnlyList<OutboundNetworkInterfaceCandidate> GetSelectableInterfaces()
    {
        try
        {
            // The catch also covers exceptions raised while ToList enumerates the query, so any
            // failure yields an empty list. Example ordering: a Wi-Fi adapter with a gateway comes
            // before an Ethernet adapter with a gateway (type priority 0 against 1). Both come
            // before any adapter without a gateway, whatever its speed.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(IsSelectableNetworkInterface)
                .Select(CreateCandidate)
                .Where(candidate => !string.IsNullOrWhiteSpace(candidate.BoundValue))
                .OrderBy(candidate => HasDefaultGateway(candidate.NetworkInterface) ? 0 : 1)
                .ThenBy(candidate => GetInterfaceTypePriority(candidate.NetworkInterface.NetworkInterfaceType))
                .ThenByDescending(candidate => candidate.NetworkInterface.Speed)
                .ThenBy(candidate => candidate.NetworkInterface.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch
        {
            return Array.Empty<OutboundNetworkInterfaceCandidate>();
        }
    }

    /// <summary>
    /// Because the list is already sorted, this returns the highest-ranked gateway interface. It
    /// returns null when no candidate has a usable gateway.
    /// </summary>
    public static string? TryGetDefaultBoundInterface()
    {
        return GetSelectableInterfaces()
            .FirstOrDefault(candidate => HasDefaultGateway(candidate.NetworkInterface))
            ?.BoundValue;
    }

    public static bool IsSelectableNetworkInterface(NetworkInterface networkInterface)
    {
        if (networkInterface.OperationalStatus != OperationalStatus.Up)
            return false;

        if (networkInterface.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
            return false;

        var text = networkInterface.Name + " " + networkInterface.Description;
        if (IgnoredNameParts.Any(part => text.Contains(part, StringComparison.OrdinalIgnoreCase)))
            return false;

        // On Windows the index itself becomes the bound value, so an index of 0 would leave
        // nothing to bind to.
        if (OperatingSystem.IsWindows() && GetInterfaceIndex(networkInterface) <= 0)
            return false;

        return true;
    }

    /// <summary>
    /// True only for interfaces that are up, not loopback, and rejected by selection, such as an up
    /// tunnel or a VPN-named adapter. Down interfaces and loopback return false.
    /// </summary>
    public static bool IsIgnoredNetworkInterface(NetworkInterface networkInterface)
    {
        if (networkInterface.OperationalStatus != OperationalStatus.Up)
            return false;

        if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            return false;

        return !IsSelectableNetworkInterface(networkInterface);
    }

    /// <summary>
    /// Prefers the IPv4 index and falls back to the IPv6 index when the IPv4 index is 0 or its
    /// lookup throws. Returns 0 when neither is available.
    /// </summary>
    public static int GetInterfaceIndex(NetworkInterface networkInterface)
    {
        try
        {
            var index = networkInterface.GetIPProperties().GetIPv4Properties()?.Index ?? 0;
            if (index > 0)
                return index;
        }
        catch
        {
        }

        try
        {
            return networkInterface.GetIPProperties().GetIPv6Properties()?.Index ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    private static OutboundNetworkInterfaceCandidate CreateCandidate(NetworkInterface networkInterface)
    {
        var index = GetInterfaceIndex(networkInterface);
        var boundValue = OperatingSystem.IsWindows()
            ? index.ToString(CultureInfo.InvariantCulture)
            : networkInterface.Name;

        return new OutboundNetworkInterfaceCandidate(networkInterface, boundValue, index);
    }

    /// <summary>
    /// Lower values sort first, so wireless (0) ranks ahead of the Ethernet variants (1), and every
    /// other type gets 2.
    /// </summary>
    private static int GetInterfaceTypePriority(NetworkInterfaceType type)
    {
        return type switch
        {
            NetworkInterfaceType.Ethernet => 1,
            NetworkInterfaceType.GigabitEthernet => 1,
            NetworkInterfaceType.FastEthernetFx => 1,
            NetworkInterfaceType.FastEthernetT => 1,
            NetworkInterfaceType.Wireless80211 => 0,
            _ => 2
        };
    }

    public static bool HasDefaultGateway(NetworkInterface networkInterface)
    {
        try
        {
            return networkInterface.GetIPProperties().GatewayAddresses
                .Any(g => IsUsableGateway(g.Address));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Rejects loopback and the unspecified IPv4 and IPv6 addresses, and also any address whose
    /// bytes are all zero.
    /// </summary>
    private static bool IsUsableGateway(IPAddress address)
    {
        if (IPAddress.IsLoopback(address) ||
            address.Equals(IPAddress.Any) ||
            address.Equals(IPAddress.IPv6Any))
        {
            return false;
        }

        return address.GetAddressBytes().Any(b => b != 0);
    }
}
