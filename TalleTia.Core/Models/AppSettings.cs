/*
 * Mutable settings for the app: binary and config paths, the active protocol, appearance,
 * language, startup, update and onboarding options, and a panel width. Property initializers set
 * the defaults that a new instance starts with.
 */
using TalleTia.Core.Enums;

namespace TalleTia.Core.Models;

public class AppSettings
{
    public string? BinaryPath { get; set; }
    public string? ActiveConfigPath { get; set; }
    public VpnProtocol ActiveProtocol { get; set; }
    public string? AmneziaWgBinaryPath { get; set; }
    public AppThemeMode ThemeMode { get; set; } = AppThemeMode.System;
    public AppTheme Theme { get; set; } = AppTheme.DemonesEngineer;
    public string Language { get; set; } = "ru";
    public bool StartMinimized { get; set; }
    public bool AutoStart { get; set; }
    public bool AutoConnectOnStartup { get; set; }
    /// <summary>
    /// A new instance lists only TrustTunnel as installed.
    /// </summary>
    public List<VpnProtocol> InstalledProtocols { get; set; } = [VpnProtocol.TrustTunnel];
    public UpdatePolicy UpdatePolicy { get; set; } = UpdatePolicy.NotifyOnly;
    public string? SkippedUpdateVersion { get; set; }
    /// <summary>
    /// Stays null until a check time is stored.
    /// </summary>
    public DateTime? LastUpdateCheck { get; set; }
    public bool OnboardingCompleted { get; set; }
    public bool TutorialCompleted { get; set; }
    public bool ShowTrustTunnelDebugLogs { get; set; }
    public string? LastAppliedUpdateVersion { get; set; }
    /// <summary>
    /// Unlike the other boolean flags, this one and KeepConnectionAlive default to true.
    /// </summary>
    public bool MinimizeToTrayOnClose { get; set; } = true;
    public bool KeepConnectionAlive { get; set; } = true;
    public double ProfilesPanelWidth { get; set; } = 340;
}
