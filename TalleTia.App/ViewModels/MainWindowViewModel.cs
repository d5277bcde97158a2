/*
 * Acts as the main window's shell view model. It holds one instance of each screen's view model,
 * swaps CurrentView when navigating, and hosts the protocol toggle and the outbound network
 * interface picker for the active profile. The constructor reads stored settings to set the
 * onboarding, tutorial and protocol state, then subscribes to events from the child view models,
 * the localizer and the settings service. RefreshNetworkInterfacesAsync loads the active profile
 * off the UI thread and applies the result on it, with a guard flag set so that the programmatic
 * selection is not written back. A selection that arrives while the flag is clear goes through
 * ApplySelectedNetworkInterfaceAsync, which rewrites the profile's raw config and then refreshes.
 * Editors handed over by the dashboard are held here until they are saved, cancelled or navigated
 * away from; they are then unsubscribed and disposed.
 */
using Avalonia.Threading;
using TalleTia.App.ViewModels.About;
using TalleTia.App.ViewModels.Configs;
using TalleTia.App.ViewModels.Dashboard;
using TalleTia.App.ViewModels.Diagnostics;
using TalleTia.App.ViewModels.History;
using TalleTia.App.ViewModels.Installer;
using TalleTia.App.ViewModels.Logs;
using TalleTia.App.ViewModels.Onboarding;
using TalleTia.App.ViewModels.Settings;
using TalleTia.App.ViewModels.Tutorial;
using TalleTia.App.ViewModels.Updater;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace TalleTia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private readonly DashboardViewModel _dashboardVm;
    /// <summary>
    /// The classic editor currently shown, if any. Only one is held at a time, and
    /// DisposeActiveEditor unsubscribes from it and disposes it before it is replaced or dropped.
    /// </summary>
    private ConfigEditorViewModel? _activeEditor;
    /// <summary>
    /// The AmneziaWG editor currently shown, if any. It has the same lifetime rules as
    /// _activeEditor, handled through DisposeActiveAmneziaEditor.
    /// </summary>
    private AmneziaWgConfigEditorViewModel? _activeAmneziaEditor;
    private readonly LogsViewModel _logsVm;
    private readonly HistoryViewModel _historyVm;
    private readonly ConfigsListViewModel _configsVm;
    private readonly DiagnosticsViewModel _diagnosticsVm;
    private readonly InstallerViewModel _installerVm;
    private readonly SettingsViewModel _settingsVm;
    private readonly AboutViewModel _aboutVm;
    private readonly UpdaterViewModel _updaterVm;
    private readonly OnboardingWizardViewModel _onboardingVm;
    private readonly TutorialViewModel _tutorialVm;
    private readonly ISettingsService _settingsService;
    private readonly IConfigRepository _configRepository;
    private readonly IVpnProtocolRegistry _protocolRegistry;
    /// <summary>
    /// True while RefreshNetworkInterfacesAsync writes the picker's state, so that
    /// OnSelectedNetworkInterfaceChanged ignores the selection it sets.
    /// </summary>
    private bool _isUpdatingNetworkInterfaceSelection;

    public UpdaterViewModel Updater => _updaterVm;
    public OnboardingWizardViewModel Onboarding => _onboardingVm;
    public TutorialViewModel Tutorial => _tutorialVm;
    public DashboardViewModel Dashboard => _dashboardVm;

    [ObservableProperty]
    private ViewModelBase _currentView;

    [ObservableProperty]
    private NavigationItem _selectedItem = NavigationItem.Dashboard;

    [ObservableProperty]
    private bool _hasUpdate;

    /// <summary>
    /// A change here also re-raises the two protocol flags and the label, because they are computed
    /// from this value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTrustTunnelProtocolSelected))]
    [NotifyPropertyChangedFor(nameof(IsAmneziaWgProtocolSelected))]
    [NotifyPropertyChangedFor(nameof(SelectedProtocolLabel))]
    private VpnProtocol _selectedProtocol;

    [ObservableProperty]
    private bool _isOnboarding;

    [ObservableProperty]
    private bool _isTutorialActive;

    /// <summary>
    /// The three gating properties depend on this collection's count, so replacing the collection
    /// re-raises them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveProfileForInterface))]
    [NotifyPropertyChangedFor(nameof(CanChangeNetworkInterface))]
    [NotifyPropertyChangedFor(nameof(CanRefreshNetworkInterfaces))]
    private ObservableCollection<VpnNetworkInterfaceItem> _networkInterfaces = [];

    [ObservableProperty]
    private VpnNetworkInterfaceItem? _selectedNetworkInterface;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveProfileForInterface))]
    [NotifyPropertyChangedFor(nameof(CanChangeNetworkInterface))]
    [NotifyPropertyChangedFor(nameof(CanRefreshNetworkInterfaces))]
    private string? _interfaceActiveProfileName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveProfileForInterface))]
    [NotifyPropertyChangedFor(nameof(CanChangeNetworkInterface))]
    [NotifyPropertyChangedFor(nameof(CanRefreshNetworkInterfaces))]
    private bool _isActiveTunProfileForInterface;

    [ObservableProperty]
    private string? _interfaceSelectorError;

    /// <summary>
    /// Each label is read from the localizer on every get. OnNavLabelsLanguageChanged raises these
    /// names so that bound views read them again after a language switch.
    /// </summary>
    public string SystemSectionLabel => Services.Loc.Get("nav_section_system");
    public string NavDashboardLabel => Services.Loc.Get("nav_dashboard");
    public string NavLogsLabel => Services.Loc.Get("nav_logs");
    public string NavHistoryLabel => Services.Loc.Get("nav_history");
    public string NavDiagnosticsLabel => Services.Loc.Get("nav_diagnostics");
    public string NavSettingsLabel => Services.Loc.Get("nav_settings");
    public string NavAboutLabel => Services.Loc.Get("nav_about");
    public string InterfaceSelectorLabel => Services.Loc.Get("network_interface_label");
    public string InterfaceSelectorTooltip => Services.Loc.Get("network_interface_tooltip");
    public string InterfaceRefreshTooltip => Services.Loc.Get("network_interface_refresh");
    /// <summary>
    /// Any protocol value other than AmneziaWG is shown as TrustTunnel.
    /// </summary>
    public string SelectedProtocolLabel => SelectedProtocol == VpnProtocol.AmneziaWG ? "AmneziaWG" : "TrustTunnel";
    public string ProtocolSelectorTooltip => Services.Loc.Get("protocol_selector_tooltip");
    public bool IsTrustTunnelProtocolSelected => SelectedProtocol == VpnProtocol.TrustTunnel;
    public bool IsAmneziaWgProtocolSelected => SelectedProtocol == VpnProtocol.AmneziaWG;
    /// <summary>
    /// The collection is empty only before the first refresh finishes, because every rebuild
    /// contains at least the automatic entry.
    /// </summary>
    public bool HasActiveProfileForInterface => IsActiveTunProfileForInterface && NetworkInterfaces.Count > 0;
    /// <summary>
    /// The dashboard's CanChangeProfile is not tracked by the source generator.
    /// OnDashboardPropertyChanged raises this property and the next one by hand.
    /// </summary>
    public bool CanChangeNetworkInterface => HasActiveProfileForInterface && _dashboardVm.CanChangeProfile;
    public bool CanRefreshNetworkInterfaces => HasActiveProfileForInterface && _dashboardVm.CanChangeProfile;

    public MainWindowViewModel(
        DashboardViewModel dashboardVm,
        LogsViewModel logsVm,
        HistoryViewModel historyVm,
        ConfigsListViewModel configsVm,
        DiagnosticsViewModel diagnosticsVm,
        InstallerViewModel installerVm,
        SettingsViewModel settingsVm,
        AboutViewModel aboutVm,
        UpdaterViewModel updaterVm,
        OnboardingWizardViewModel onboardingVm,
        TutorialViewModel tutorialVm,
        ISettingsService settingsService,
        IConfigRepository configRepository,
        IVpnProtocolRegistry protocolRegistry)
    {
        _dashboardVm = dashboardVm;
        _logsVm = logsVm;
        _historyVm = historyVm;
        _configsVm = configsVm;
        _diagnosticsVm = diagnosticsVm;
        _installerVm = installerVm;
        _settingsVm = settingsVm;
        _aboutVm = aboutVm;
        _updaterVm = updaterVm;
        _onboardingVm = onboardingVm;
        _tutorialVm = tutorialVm;
        _settingsService = settingsService;
        _configRepository = configRepository;
        _protocolRegistry = protocolRegistry;

        // Backing fields are assigned directly here, which bypasses the generated setters and
        // their change notifications.
        _currentView = _dashboardVm;

        var settings = _settingsService.Current;
        _isOnboarding = !settings.OnboardingCompleted;
        // The tutorial starts only when onboarding is already done; otherwise the onboarding
        // Completed handler turns it on later.
        _isTutorialActive = settings.OnboardingCompleted && !settings.TutorialCompleted;
        _selectedProtocol = settings.ActiveProtocol;
        // This goes through the SelectedProtocol setter and also pushes the protocol into the
        // dashboard and logs filters, so those screens start out filtered.
        ApplyProtocolToScreens(_selectedProtocol);

        // Onboarding → tutorial chain. The tutorial is shown only after the
        // first-run wizard is finished, never on top of it.
        _onboardingVm.Completed += () =>
        {
            IsOnboarding = false;
            // The settings screen rereads the stored settings once the wizard finishes.
            _settingsVm.LoadFromSettings();
            if (!_settingsService.Current.TutorialCompleted)
                IsTutorialActive = true;
        };
        _tutorialVm.Completed += () => IsTutorialActive = false;

        _settingsVm.NavigateToInstallerRequested += () =>
        {
            // The installer's protocol is preset before navigating, so each settings shortcut
            // opens the installer for its own protocol.
            _installerVm.SelectedProtocol = VpnProtocol.TrustTunnel;
            NavigateTo(NavigationItem.Installer);
        };
        _settingsVm.NavigateToAmneziaWgInstallerRequested += () =>
        {
            _installerVm.SelectedProtocol = VpnProtocol.AmneziaWG;
            NavigateTo(NavigationItem.Installer);
        };
        _dashboardVm.EditProfileRequested += OnEditProfileRequested;
        _dashboardVm.EditAmneziaProfileRequested += OnEditAmneziaProfileRequested;
        _dashboardVm.PropertyChanged += OnDashboardPropertyChanged;
        Services.Loc.LanguageChanged += OnNavLabelsLanguageChanged;
        _settingsService.SettingsChanged += OnSettingsChanged;

        // The initial value is copied first; after that, only changes to HasPendingUpdate or
        // PendingUpdate refresh it.
        HasUpdate = _updaterVm.HasPendingUpdate;
        _updaterVm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(UpdaterViewModel.HasPendingUpdate)
                || e.PropertyName == nameof(UpdaterViewModel.PendingUpdate))
            {
                HasUpdate = _updaterVm.HasPendingUpdate;
            }
        };

        // The refresh is started without awaiting it, so the constructor returns before the
        // interface list is filled.
        _ = RefreshNetworkInterfacesAsync();
    }

    /// <summary>
    /// SettingsChanged is marshalled onto the UI thread. The protocol is reapplied only when it
    /// differs from the shown one, while the interface list is refreshed on every change because
    /// the active profile may be different.
    /// </summary>
    private void OnSettingsChanged(object? sender, Core.Models.AppSettings settings)
        => Dispatcher.UIThread.Post(() =>
        {
            if (SelectedProtocol != settings.ActiveProtocol)
                ApplyProtocolToScreens(settings.ActiveProtocol);
            _ = RefreshNetworkInterfacesAsync();
        });

    private void OnDashboardPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Events for any other dashboard property are ignored.
        if (e.PropertyName != nameof(DashboardViewModel.CanChangeProfile)
            && e.PropertyName != nameof(DashboardViewModel.Status))
            return;

        // Both properties can change what the interface controls and the protocol toggles allow.
        // The commands' CanExecute is re-queried on the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(CanChangeNetworkInterface));
            OnPropertyChanged(nameof(CanRefreshNetworkInterfaces));
            RefreshNetworkInterfacesCommand.NotifyCanExecuteChanged();
            SelectTrustTunnelProtocolCommand.NotifyCanExecuteChanged();
            SelectAmneziaWgProtocolCommand.NotifyCanExecuteChanged();
        });
    }

    /// <summary>
    /// Raising the label names is not enough for the picker, because its automatic and saved
    /// entries contain localized text built in BuildNetworkInterfaceItems. The list is therefore
    /// rebuilt as well.
    /// </summary>
    private void OnNavLabelsLanguageChanged()
    {
        OnPropertyChanged(nameof(SystemSectionLabel));
        OnPropertyChanged(nameof(NavDashboardLabel));
        OnPropertyChanged(nameof(NavLogsLabel));
        OnPropertyChanged(nameof(NavHistoryLabel));
        OnPropertyChanged(nameof(NavDiagnosticsLabel));
        OnPropertyChanged(nameof(NavSettingsLabel));
        OnPropertyChanged(nameof(NavAboutLabel));
        OnPropertyChanged(nameof(InterfaceSelectorLabel));
        OnPropertyChanged(nameof(InterfaceSelectorTooltip));
        OnPropertyChanged(nameof(InterfaceRefreshTooltip));
        OnPropertyChanged(nameof(ProtocolSelectorTooltip));
        _ = RefreshNetworkInterfacesAsync();
    }

    /// <summary>
    /// Both protocol commands share CanSelectProtocol. OnDashboardPropertyChanged re-queries them
    /// when CanChangeProfile or Status changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectProtocol))]
    private Task SelectTrustTunnelProtocolAsync()
        => SelectProtocolAsync(VpnProtocol.TrustTunnel);

    [RelayCommand(CanExecute = nameof(CanSelectProtocol))]
    private Task SelectAmneziaWgProtocolAsync()
        => SelectProtocolAsync(VpnProtocol.AmneziaWG);

    /// <summary>
    /// Disconnect and Force stop are routed by the saved protocol, so it cannot switch under a live
    /// tunnel, the same rule as profile selection.
    /// </summary>
    private bool CanSelectProtocol() => _dashboardVm.CanChangeProfile;

    /// <summary>
    /// The registry is updated first; if SetActiveAsync throws, the screens keep the old protocol.
    /// The screen update is invoked on the UI thread whatever context the await resumed on.
    /// </summary>
    private async Task SelectProtocolAsync(VpnProtocol protocol)
    {
        await _protocolRegistry.SetActiveAsync(protocol).ConfigureAwait(true);
        await Dispatcher.UIThread.InvokeAsync(() => ApplyProtocolToScreens(protocol));
    }

    private void ApplyProtocolToScreens(VpnProtocol protocol)
    {
        SelectedProtocol = protocol;
        _dashboardVm.ProfileProtocolFilter = protocol;
        _logsVm.TunnelProtocolFilter = protocol;
    }

    /// <summary>
    /// Can be run as a command, gated by CanRefreshNetworkInterfaces, or called directly; direct
    /// calls skip that gate.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRefreshNetworkInterfaces))]
    private async Task RefreshNetworkInterfacesAsync()
    {
        // ActiveConfigPath is used as the repository key for both LoadAsync and LoadRawAsync.
        var activeName = _settingsService.Current.ActiveConfigPath;
        var isTunProfile = false;
        var currentBoundInterface = "";

        if (!string.IsNullOrWhiteSpace(activeName))
        {
            // Any failure counts as a non-TUN profile. If LoadRawAsync throws,
            // currentBoundInterface stays empty and the automatic entry ends up selected.
            try
            {
                var config = await _configRepository.LoadAsync(activeName).ConfigureAwait(false);
                isTunProfile = config?.TunMode == true;
                var raw = await _configRepository.LoadRawAsync(activeName).ConfigureAwait(false);
                currentBoundInterface = Infrastructure.Repositories.ConfigRepository.ExtractExtras(raw).BoundInterface ?? "";
            }
            catch
            {
                isTunProfile = false;
            }
        }

        // The list always starts with the automatic entry, so First cannot throw. A non-empty
        // saved value always has a matching entry, because the builder inserts it when no live
        // interface matches.
        var items = BuildNetworkInterfaceItems(currentBoundInterface);
        var selected = items.FirstOrDefault(i => string.Equals(i.BoundValue, currentBoundInterface, StringComparison.Ordinal))
                       ?? items.First();

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // The flag stays set only for this synchronous block. The finally clause clears it
            // even if a setter throws.
            _isUpdatingNetworkInterfaceSelection = true;
            try
            {
                InterfaceActiveProfileName = activeName;
                IsActiveTunProfileForInterface = isTunProfile;
                // A new collection is assigned instead of mutating the old one, so the property
                // setter raises NetworkInterfaces and its three dependent properties.
                NetworkInterfaces = new ObservableCollection<VpnNetworkInterfaceItem>(items);
                SelectedNetworkInterface = selected;
                InterfaceSelectorError = null;
                // IsActiveTunProfileForInterface and NetworkInterfaces may have changed the
                // command's gate, so the command is re-queried.
                RefreshNetworkInterfacesCommand.NotifyCanExecuteChanged();
            }
            finally
            {
                _isUpdatingNetworkInterfaceSelection = false;
            }
        });
    }

    /// <summary>
    /// Writes a picked interface into the active profile's raw config. Nothing is saved when there
    /// is no active profile, when the profile is not in TUN mode, or when the value is unchanged.
    /// </summary>
    private async Task ApplySelectedNetworkInterfaceAsync(VpnNetworkInterfaceItem item)
    {
        var activeName = _settingsService.Current.ActiveConfigPath;
        if (string.IsNullOrWhiteSpace(activeName)) return;

        try
        {
            // While the profile cannot be changed, the pick is discarded by refreshing, which
            // resets the selection to the saved value.
            if (!_dashboardVm.CanChangeProfile)
            {
                await RefreshNetworkInterfacesAsync().ConfigureAwait(false);
                return;
            }

            var config = await _configRepository.LoadAsync(activeName).ConfigureAwait(false);
            // For a null or non-TUN config, the method returns without saving and without
            // resetting the picked selection.
            if (config is not { TunMode: true }) return;

            var raw = await _configRepository.LoadRawAsync(activeName).ConfigureAwait(false);
            var currentExtras = Infrastructure.Repositories.ConfigRepository.ExtractExtras(raw);

            // Comparison is ordinal, and the automatic entry's empty value matches a missing saved
            // value. For example, picking the automatic entry when nothing is saved only clears
            // the error.
            if (string.Equals(currentExtras.BoundInterface ?? "", item.BoundValue, StringComparison.Ordinal))
            {
                await Dispatcher.UIThread.InvokeAsync(() => InterfaceSelectorError = null);
                return;
            }

            // A copy of the current extras with only BoundInterface replaced, so the other extras
            // are written back unchanged.
            var extras = currentExtras with { BoundInterface = item.BoundValue };
            var updatedRaw = Infrastructure.Repositories.ConfigRepository.ApplyVisualToRaw(raw, config, extras);
            await _configRepository.SaveRawAsync(activeName, updatedRaw).ConfigureAwait(false);

            await Dispatcher.UIThread.InvokeAsync(() => InterfaceSelectorError = null);
            // The refresh rereads the saved profile, so the picker shows what was actually
            // written.
            await RefreshNetworkInterfacesAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any failure shows its message under the picker, and the selection is left as the
            // user picked it.
            await Dispatcher.UIThread.InvokeAsync(() => InterfaceSelectorError = ex.Message);
        }
    }

    /// <summary>
    /// Builds the picker's entries in this order: the localized automatic entry with an empty bound
    /// value, then each selectable interface, then, at index 1, a saved value that matches none of
    /// them. For example, a saved "eth9" with no live match becomes a second entry labelled with
    /// the saved prefix followed by eth9.
    /// </summary>
    private static System.Collections.Generic.List<VpnNetworkInterfaceItem> BuildNetworkInterfaceItems(string currentBoundInterface)
    {
        var items = new System.Collections.Generic.List<VpnNetworkInterfaceItem>
        {
            new(Services.Loc.Get("network_interface_auto"), "", true)
        };

        foreach (var candidate in Infrastructure.Services.OutboundNetworkInterfaceSelector.GetSelectableInterfaces())
            items.Add(new VpnNetworkInterfaceItem(BuildInterfaceDisplayName(candidate.NetworkInterface, candidate.Index), candidate.BoundValue, false));

        if (!string.IsNullOrWhiteSpace(currentBoundInterface)
            && !items.Any(i => string.Equals(i.BoundValue, currentBoundInterface, StringComparison.Ordinal)))
        {
            items.Insert(
                1,
                new VpnNetworkInterfaceItem(
                    $"{Services.Loc.Get("network_interface_saved_prefix")} {currentBoundInterface}",
                    currentBoundInterface,
                    false));
        }

        return items;
    }

    /// <summary>
    /// Uses the name alone when the description is blank or equal to it; otherwise uses "name -
    /// description". For example, name "Ethernet", description "USB adapter" and index 12 on
    /// Windows give "Ethernet - USB adapter (ifIndex 12)". The index suffix is added only on
    /// Windows and only when the index is positive.
    /// </summary>
    private static string BuildInterfaceDisplayName(NetworkInterface networkInterface, int index)
    {
        var display = string.IsNullOrWhiteSpace(networkInterface.Description)
                      || string.Equals(networkInterface.Description, networkInterface.Name, StringComparison.Ordinal)
            ? networkInterface.Name
            : $"{networkInterface.Name} - {networkInterface.Description}";

        return OperatingSystem.IsWindows() && index > 0
            ? $"{display} (ifIndex {index})"
            : display;
    }

    /// <summary>
    /// Any open editor of either kind is disposed before switching. Servers, Profiles and unknown
    /// items all resolve to the dashboard, while SelectedItem records the item that was requested.
    /// </summary>
    [RelayCommand]
    public void NavigateTo(NavigationItem item)
    {
        DisposeActiveEditor();
        DisposeActiveAmneziaEditor();

        CurrentView = item switch
        {
            NavigationItem.Dashboard     => _dashboardVm,
            NavigationItem.Servers       => _dashboardVm,
            NavigationItem.Profiles      => _dashboardVm,
            NavigationItem.Logs          => _logsVm,
            NavigationItem.History       => _historyVm,
            NavigationItem.Diagnostics   => _diagnosticsVm,
            NavigationItem.Installer     => _installerVm,
            NavigationItem.Settings      => _settingsVm,
            NavigationItem.About         => _aboutVm,
            _ => _dashboardVm
        };
        SelectedItem = item;
    }

    /// <summary>
    /// Replaces any previous classic editor. A test-connection request is handled like a save and
    /// returns to the dashboard. ActiveEditor is raised because that property exposes this editor.
    /// </summary>
    private void OnEditProfileRequested(object? sender, ConfigEditorViewModel editor)
    {
        DisposeActiveEditor();
        _activeEditor = editor;
        editor.Saved += OnActiveEditorSaved;
        editor.Cancelled += OnActiveEditorCancelled;
        editor.TestConnectionRequested += OnActiveEditorSaved;
        CurrentView = editor;
        OnPropertyChanged(nameof(ActiveEditor));
    }

    /// <summary>
    /// ActiveEditor exposes only the classic editor, so no property change is raised for this one.
    /// </summary>
    private void OnEditAmneziaProfileRequested(object? sender, AmneziaWgConfigEditorViewModel editor)
    {
        DisposeActiveAmneziaEditor();
        _activeAmneziaEditor = editor;
        editor.Saved += OnActiveAmneziaEditorSaved;
        editor.Cancelled += OnActiveAmneziaEditorCancelled;
        CurrentView = editor;
    }

    private void OnActiveAmneziaEditorSaved(object? sender, Core.Models.AmneziaWgConfig _)
        => ReturnFromAmneziaEditor();

    private void OnActiveAmneziaEditorCancelled(object? sender, EventArgs _)
        => ReturnFromAmneziaEditor();

    /// <summary>
    /// The editor is disposed before navigating, so the dispose call inside NavigateTo finds the
    /// field null and does nothing. The refresh then rereads the profile that may have been saved.
    /// </summary>
    private void ReturnFromAmneziaEditor()
    {
        DisposeActiveAmneziaEditor();
        NavigateTo(NavigationItem.Dashboard);
        _ = RefreshNetworkInterfacesAsync();
    }

    /// <summary>
    /// Handlers are removed before Dispose, so a disposed editor can no longer route events here.
    /// </summary>
    private void DisposeActiveAmneziaEditor()
    {
        if (_activeAmneziaEditor is null) return;
        _activeAmneziaEditor.Saved -= OnActiveAmneziaEditorSaved;
        _activeAmneziaEditor.Cancelled -= OnActiveAmneziaEditorCancelled;
        _activeAmneziaEditor.Dispose();
        _activeAmneziaEditor = null;
    }

    private void OnActiveEditorSaved(object? sender, Core.Models.VpnConfig _)
        => ReturnFromEditor();

    private void OnActiveEditorCancelled(object? sender, EventArgs _)
        => ReturnFromEditor();

    /// <summary>
    /// Same order as ReturnFromAmneziaEditor: dispose first, then navigate, then refresh the
    /// picker.
    /// </summary>
    private void ReturnFromEditor()
    {
        DisposeActiveEditor();
        NavigateTo(NavigationItem.Dashboard);
        _ = RefreshNetworkInterfacesAsync();
    }

    /// <summary>
    /// Besides unsubscribing all three handlers, this also raises ActiveEditor so that bound views
    /// drop the editor.
    /// </summary>
    private void DisposeActiveEditor()
    {
        if (_activeEditor is null) return;
        _activeEditor.Saved -= OnActiveEditorSaved;
        _activeEditor.Cancelled -= OnActiveEditorCancelled;
        _activeEditor.TestConnectionRequested -= OnActiveEditorSaved;
        _activeEditor.Dispose();
        _activeEditor = null;
        OnPropertyChanged(nameof(ActiveEditor));
    }

    public ConfigEditorViewModel? ActiveEditor => _activeEditor;

    public ConfigsListViewModel ConfigsList => _configsVm;

    /// <summary>
    /// The generated setter calls this hook after each change. Selections made during a refresh,
    /// and null, are ignored, so only other changes trigger a save, which runs without being
    /// awaited.
    /// </summary>
    partial void OnSelectedNetworkInterfaceChanged(VpnNetworkInterfaceItem? value)
    {
        if (_isUpdatingNetworkInterfaceSelection || value is null) return;
        _ = ApplySelectedNetworkInterfaceAsync(value);
    }
}
