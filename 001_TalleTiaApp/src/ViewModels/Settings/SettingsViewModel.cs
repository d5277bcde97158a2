using TalleTia.Core.Contracts;
using TalleTia.Core.Enums;
using TalleTia.Infrastructure;
using TalleTia.Infrastructure.Configuration;
using TalleTia.Infrastructure.TrustTunnel.Runtime;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using TalleTia.App.Services;
using TalleTia.Core.Diagnostics;

namespace TalleTia.App.ViewModels.Settings;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly IConfigStore _configStore;
    private readonly IOptions<AppOptions> _appOptions;
    private readonly ILocalizationService _loc;
    private readonly ITrayService _trayService;
    private readonly IUpdateChecker? _updateChecker;
    private readonly IUpdateApplyService? _updateApplyService;
    private readonly IAutoStartService? _autoStartService;

    /// <summary>
    /// The update, apply and autostart services are optional. Without an autostart service,
    /// AutoStart stays false.
    /// </summary>
    public SettingsViewModel(
        IConfigStore configStore,
        IOptions<AppOptions> appOptions,
        ILocalizationService loc,
        ITrayService trayService,
        IUpdateChecker? updateChecker = null,
        IUpdateApplyService? updateApplyService = null,
        IAutoStartService? autoStartService = null)
    {
        _configStore = configStore;
        _appOptions = appOptions;
        _loc = loc;
        _trayService = trayService;
        _updateChecker = updateChecker;
        _updateApplyService = updateApplyService;
        _autoStartService = autoStartService;

        // Auto is left out of the choices. The first remaining protocol becomes the default, and
        // an empty list leaves UpstreamProtocol unset.
        AvailableUpstreamProtocols = UpstreamProtocolExtensions.GetUpstreamProtocols(includeAuto: false).ToList();
        if (AvailableUpstreamProtocols.Count > 0)
        {
            UpstreamProtocol = AvailableUpstreamProtocols[0];
        }

        var settings = _configStore.LoadSettings();
        BinaryPath = settings.BinaryPath;
        Theme = settings.Theme;
        // Only the code "ru" selects Russian; any other stored value, including null, shows
        // English. The property holds the localized display name, not the code.
        Language = settings.Language == "ru" ? _loc.T("lang.ru") : _loc.T("lang.en");
        // The options must exist before RefreshLanguageOptions runs, because it rebuilds them and
        // clamps the selected index.
        SetupLanguageOptions();
        RefreshLanguageOptions();
        MinimizeToTrayOnClose = settings.MinimizeToTrayOnClose;
        ShowTrustTunnelDebugLogs = settings.ShowTrustTunnelDebugLogs;
        AutoConnectOnStartup = settings.AutoConnectOnStartup;
        UpdatePolicy = settings.UpdatePolicy;
        AmneziaWgBinaryPath = settings.AmneziaWgBinaryPath;

        // Read from the service rather than from the saved settings, so it reflects the current
        // system state.
        if (_autoStartService is not null)
        {
            AutoStart = _autoStartService.IsEnabled;
        }

        // The labels are computed from the localization service and raise no change notification
        // of their own.
        UpdateSectionTitles();
    }
}

public sealed partial class SettingsViewModel
{
    [ObservableProperty]
    public partial bool AutoStart { get; set; }

    [ObservableProperty]
    public partial string StatusMessage { get; set; }

    private string noArtifactByPlatform = "—";
}

public sealed partial class SettingsViewModel
{
    public string UpdateUrl { get; } = "https://docs.example/vpn-client";
}

public sealed partial class SettingsViewModel
{
    [ObservableProperty]
    public partial bool IsCheckingForUpdates { get; set; }

    private readonly IDebugTraceSink? _debugTraceSink;
}

public sealed partial class SettingsViewModel : ObservableObject
{
    [ObservableProperty]
    public partial IReadOnlyList<string> LanguageOptions { get; private set; }

    public string SectionInterfaceLabel => _loc.T("settings.section.interface");

    public string ThemeLabel => _loc.T("settings.theme");

    public IReadOnlyList<AppTheme> ThemeOptions { get; } = Enum.GetValues<AppTheme>();

    [ObservableProperty]
    public partial AppTheme Theme { get; set; }

    public string LanguageLabel => _loc.T("settings.language");

    [ObservableProperty]
    public partial string Language { get; set; }

    public string SectionBehaviorLabel => _loc.T("settings.section.behavior");

    public string MinimizeToTrayLabel => _loc.T("settings.minimize_to_tray");

    [ObservableProperty]
    public partial bool MinimizeToTrayOnClose { get; set; }
}

public sealed partial class SettingsViewModel
{
    public IReadOnlyList<UpdatePolicy> UpdatePolicyOptions { get; } = Enum.GetValues<UpdatePolicy>();

    [ObservableProperty]
    public partial UpdatePolicy UpdatePolicy { get; set; }

    public string AutoStartLabel => _loc.T("settings.auto_start");

    public string AutoStartHintLabel => _loc.T("settings.auto_start_hint");
}

public sealed partial class SettingsViewModel
{
    [ObservableProperty]
    public partial bool AutoConnectOnStartup { get; set; }

    public string AutoConnectOnStartupLabel => _loc.T("settings.auto_connect");

    public string AutoConnectOnStartupHintLabel => _loc.T("settings.auto_connect_hint");

    public string UpdatePolicyLabel => _loc.T("settings.update_policy");

    public string CheckUpdatesLabel => _loc.T("settings.check_updates");

    public string CheckUpdatesButtonLabel => _loc.T("settings.check_updates_button");
}

public sealed partial class SettingsViewModel
{
    public string SectionTrustTunnelLabel => _loc.T("settings.section_trust_tunnel");

    public string BinaryPathLabel => _loc.T("settings.binary_path");

    [ObservableProperty]
    public partial string BinaryPath { get; set; }

    public string BrowseLabel => _loc.T("settings.browse");

    public string BinaryPathHintLabel => _loc.T("settings.binary_path_hint");

    [ObservableProperty]
    public partial bool ShowTrustTunnelDebugLogs { get; set; }

    public string ShowTrustTunnelDebugLogsLabel => _loc.T("settings.trust_tunnel_debug_logs");

    public string ShowTrustTunnelDebugLogsHintLabel => _loc.T("settings.trust_tunnel_debug_logs_hint");
}

public sealed partial class SettingsViewModel
{
    public string OpenInstallerHintLabel => _loc.T("settings.open_installer_hint");

    public string OpenInstallerLabel => _loc.T("settings.open_installer");

    public string SectionProtocolsLabel => _loc.T("settings.section_protocols");

    public string AmneziaWgBinaryPathLabel => _loc.T("settings.amneziawg_binary_path");

    [ObservableProperty]
    public partial string AmneziaWgBinaryPath { get; set; }

    public string BrowseAmneziaWgLabel => _loc.T("settings.browse");

    public string AmneziaWgBinaryPathHintLabel => _loc.T("settings.amneziawg_binary_path_hint");

    /// <summary>
    /// Searches for the binary on every read. It refreshes only when a change is raised for it, as
    /// UpdateSectionTitles does, and the found path is formatted into the localized text.
    /// </summary>
    public string AmneziaWgStatusLabel => AmneziaWgInstaller.FindAmneziaWgBinary(AmneziaWgBinaryPath) is { } p
        ? string.Format(_loc.T("settings.amneziawg_detected"), p)
        : _loc.T("settings.amneziawg_not_found");

    public string InstallAmneziaWgLabel => _loc.T("settings.amneziawg_install");
}

public sealed partial class SettingsViewModel
{
    private void SetupLanguageOptions()
    {
        // Order matters: index 0 is English and 1 is Russian, matching the mapping in the
        // constructor.
        LanguageOptions = [_loc.T("lang.en"), _loc.T("lang.ru")];
    }
}

public sealed partial class SettingsViewModel
{
    /// <summary>
    /// Keeps the selection across a rebuild. The index is clamped to the list, so with two options
    /// 3 becomes 1 and -1 becomes 0.
    /// </summary>
    private void RefreshLanguageOptions()
    {
        var selectedIndex = SelectedLanguageIndex;
        SetupLanguageOptions();
        SelectedLanguageIndex = Math.Clamp(selectedIndex, 0, LanguageOptions.Count - 1);
    }

    /// <summary>
    /// Label properties are computed, so a new label must be added here or its bindings keep
    /// showing the earlier text.
    /// </summary>
    private void UpdateSectionTitles()
    {
        OnPropertyChanged(nameof(SectionInterfaceLabel));
        OnPropertyChanged(nameof(ThemeLabel));
        OnPropertyChanged(nameof(LanguageLabel));
        OnPropertyChanged(nameof(SectionBehaviorLabel));
        OnPropertyChanged(nameof(MinimizeToTrayLabel));
        OnPropertyChanged(nameof(AutoStartLabel));
        OnPropertyChanged(nameof(AutoStartHintLabel));
        OnPropertyChanged(nameof(AutoConnectOnStartupLabel));
        OnPropertyChanged(nameof(AutoConnectOnStartupHintLabel));
        OnPropertyChanged(nameof(UpdatePolicyLabel));
        OnPropertyChanged(nameof(CheckUpdatesLabel));
        OnPropertyChanged(nameof(SectionTrustTunnelLabel));
        OnPropertyChanged(nameof(SectionProtocolsLabel));
        OnPropertyChanged(nameof(AmneziaWgBinaryPathLabel));
        OnPropertyChanged(nameof(AmneziaWgStatusLabel));
        OnPropertyChanged(nameof(InstallAmneziaWgLabel));
        OnPropertyChanged(nameof(BinaryPathLabel));
        OnPropertyChanged(nameof(CheckUpdatesButtonLabel));
        OnPropertyChanged(nameof(OpenInstallerHintLabel));
        OnPropertyChanged(nameof(OpenInstallerLabel));
        OnPropertyChanged(nameof(BinaryPathHintLabel));
        OnPropertyChanged(nameof(ShowTrustTunnelDebugLogsLabel));
        OnPropertyChanged(nameof(ShowTrustTunnelDebugLogsHintLabel));
        OnPropertyChanged(nameof(BrowseLabel));
        OnPropertyChanged(nameof(AmneziaWgBinaryPathHintLabel));
        OnPropertyChanged(nameof(BrowseAmneziaWgLabel));
    }
}
