/*
 * Enumerates kinds of VPN, update, diagnostic, lifecycle and service events.
 */
namespace TalleTia.Core.Enums;

/// <summary>Application event types.</summary>
public enum AppEventType
{
    VpnConnected,
    VpnDisconnected,
    VpnError,
    ConfigImported,
    UpdateAvailable,
    UpdateInstalled,
    DiagnosticRun,
    AppStarted,
    AppStopped,
    ServiceStopped,
    ServiceInstalled,
    Error,
    /// <summary>
    /// Declared last, so its underlying value is 12.
    /// </summary>
    UpdateInstalling
}
