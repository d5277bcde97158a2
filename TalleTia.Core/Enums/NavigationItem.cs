/*
 * Enumerates the destinations the app can navigate to, one value per section.
 */
namespace TalleTia.Core.Enums;

public enum NavigationItem
{
    Dashboard,
    Configs,
    Logs,
    History,
    Diagnostics,
    Installer,
    Settings,
    About,
    Vpn,
    Servers,
    Profiles,
    License,
    AdminGate
}
