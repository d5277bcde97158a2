using TalleTia.Core.Enums;

namespace TalleTia.App.ViewModels.Dashboard;

/// <summary>
/// Lightweight item representing a VPN profile in the UI.
/// </summary>
public sealed record ProfileItem(
    string Name,
    string Endpoint,
    bool IsActive,
    VpnProtocol Protocol);
