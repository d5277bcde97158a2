using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleTia.App.Services;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Common;
using TalleTia.Infrastructure.Repositories;
using Microsoft.Extensions.Logging;

namespace TalleTia.App.ViewModels.Configs;

/// <summary>
/// Editor of one TrustTunnel profile. The stored TOML is kept as the base and the form is applied
/// on top of it, so keys the form does not show survive a save. The geoip/geosite selection is
/// stored next to the profile through the geo data repository.
/// </summary>
public sealed partial class ConfigEditorViewModel : ViewModelBase, IDisposable
{
    private readonly IConfigRepository _configRepository;
    private readonly ITrustTunnelService _vpnService;
    private readonly IGeoDataRepository _geoDataRepository;
    private readonly IGeoIpReader _geoIpReader;
    private readonly IGeoSiteReader _geoSiteReader;
    private readonly ILogger<ConfigEditorViewModel> _logger;
    private readonly IReadOnlyCollection<string> _existingNames;
    private readonly string _originalName;
    private readonly VpnProtocol _protocol;
    private readonly IDisposable _stateSubscription;

    /// <summary>
    /// The TOML the profile was opened with; empty for a new profile. Save applies the form to it.
    /// </summary>
    private readonly string _raw;

    public bool IsNew { get; }
    public string Title { get; }

    // Profile
    [ObservableProperty] private string _name = "";

    // Endpoint
    [ObservableProperty] private string _hostname = "";
    [ObservableProperty] private string _addressesText = "";
    [ObservableProperty] private string _customSni = "";
    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _clientRandom = "";
    [ObservableProperty] private string _certificate = "";
    [ObservableProperty] private bool _hasIpv6 = true;
    [ObservableProperty] private bool _skipVerification;
    [ObservableProperty] private bool _antiDpi;
    [ObservableProperty] private string _dnsUpstreamsText = "";
    [ObservableProperty] private TransportProtocol _transport = TransportProtocol.Http2;
    [ObservableProperty] private string _credentialsFile = "";

    // Listener
    [ObservableProperty] private bool _tunMode = true;
    [ObservableProperty] private decimal? _socks5Port;
    [ObservableProperty] private string _boundInterface = "";

    // Routing
    [ObservableProperty] private VpnMode _vpnMode = VpnMode.General;
    [ObservableProperty] private bool _killSwitchEnabled;
    [ObservableProperty] private string _includedRoutesText = "";
    [ObservableProperty] private string _excludedRoutesText = "";
    [ObservableProperty] private string _exclusionsText = "";

    // Rule input row
    [ObservableProperty] private string _newRuleCidr = "";
    [ObservableProperty] private string _newRulePrefix = "";
    [ObservableProperty] private RuleAction _newRuleAction = RuleAction.Allow;

    // GeoIP / geosite
    [ObservableProperty] private string _geoIpDatPath = "";
    [ObservableProperty] private GeoRouteTarget _newGeoIpTarget = GeoRouteTarget.ExcludedRoutes;
    [ObservableProperty] private string _geoSiteDatPath = "";

    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _hasError;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditable))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand))]
    private bool _isLockedByActiveConnection;

    /// <summary>
    /// Order is the evaluation order of the <c>[[rule]]</c> tables.
    /// </summary>
    public ObservableCollection<AccessRuleItem> Rules { get; } = new();
    public ObservableCollection<GeoIpSelectionItem> GeoIpRules { get; } = new();
    public ObservableCollection<GeoCategoryPickItem> GeoIpCategories { get; } = new();
    public ObservableCollection<GeoSiteSelectionItem> GeoSites { get; } = new();
    public ObservableCollection<GeoCategoryPickItem> GeoSiteCategories { get; } = new();

    public IReadOnlyList<TransportProtocol> TransportOptions { get; } =
        [TransportProtocol.Http1, TransportProtocol.Http2, TransportProtocol.Quic];
    public IReadOnlyList<VpnMode> VpnModeOptions { get; } = [VpnMode.General, VpnMode.Selective];
    public IReadOnlyList<RuleAction> RuleActionOptions { get; } = [RuleAction.Allow, RuleAction.Deny];
    public IReadOnlyList<GeoRouteTarget> GeoRouteTargetOptions { get; } =
        [GeoRouteTarget.IncludedRoutes, GeoRouteTarget.ExcludedRoutes];

    public event EventHandler<VpnConfig>? Saved;
    public event EventHandler? Cancelled;
    /// <summary>
    /// Raised after a successful save started by the test button, with the same snapshot as Saved.
    /// </summary>
    public event EventHandler<VpnConfig>? TestConnectionRequested;

    public ConfigEditorViewModel(
        IConfigRepository configRepository,
        ITrustTunnelService vpnService,
        IGeoDataRepository geoDataRepository,
        IGeoIpReader geoIpReader,
        IGeoSiteReader geoSiteReader,
        ILogger<ConfigEditorViewModel> logger,
        VpnConfig? editTarget,
        IReadOnlyCollection<string> existingNames)
    {
        _configRepository = configRepository;
        _vpnService = vpnService;
        _geoDataRepository = geoDataRepository;
        _geoIpReader = geoIpReader;
        _geoSiteReader = geoSiteReader;
        _logger = logger;
        _existingNames = existingNames;

        if (editTarget is null)
        {
            IsNew = true;
            _originalName = "";
            _protocol = VpnProtocol.TrustTunnel;
            _raw = "";
            Title = Loc.Get("config_editor_title_new");
            Name = GenerateUniqueName("trusttunnel-profile", existingNames);
            TunMode = true;
            Transport = TransportProtocol.Http2;
            HasIpv6 = true;
            VpnMode = VpnMode.General;
            DnsUpstreamsText = JoinLines(ConfigRepository.DefaultDnsUpstreams);
            IncludedRoutesText = JoinLines(ConfigRepository.DefaultIncludedRoutes);
            ExcludedRoutesText = JoinLines(ConfigRepository.DefaultExcludedRoutes);
        }
        else
        {
            IsNew = false;
            _originalName = editTarget.Name;
            _protocol = editTarget.Protocol;
            Title = Loc.Get("config_editor_title_edit");

            try
            {
                _raw = _configRepository.LoadRawAsync(editTarget.Name).GetAwaiter().GetResult() ?? "";
            }
            catch (Exception ex)
            {
                // Without the stored text the save rebuilds the file from the form alone.
                _logger.LogWarning(ex, "Не удалось прочитать TOML профиля {Name}", editTarget.Name);
                _raw = "";
            }

            LoadFields(editTarget, ConfigRepository.ExtractExtras(_raw));

            try
            {
                var selection = _geoDataRepository.LoadAsync(editTarget.Name).GetAwaiter().GetResult();
                if (selection is not null)
                    LoadGeoSelection(selection);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось прочитать geo-выбор профиля {Name}", editTarget.Name);
            }
        }

        Header = Title;

        Loc.LanguageChanged += OnLanguageChanged;

        // Sets the lock before subscribing so the view starts in the right state even if the
        // stream has not yet emitted.
        UpdateActiveConnectionLock(_vpnService.CurrentState);
        _stateSubscription = _vpnService.StateStream.Subscribe(state =>
        {
            // Posted to the UI thread because the lock changes bound properties and the
            // CanExecute state of Save and Test.
            Dispatcher.UIThread.Post(() => UpdateActiveConnectionLock(state));
        });
    }

    /// <summary>
    /// A route or DNS list missing from the stored file is shown as the defaults, because those
    /// are what the repository writes for a missing list on save.
    /// </summary>
    private void LoadFields(VpnConfig config, VpnProfileExtras extras)
    {
        Name = config.Name;
        Hostname = extras.Hostname ?? "";
        AddressesText = JoinLines(extras.Addresses);
        CustomSni = extras.CustomSni ?? "";
        Username = extras.Username ?? "";
        Password = extras.Password ?? "";
        ClientRandom = extras.ClientRandom ?? "";
        Certificate = extras.Certificate ?? "";
        HasIpv6 = extras.HasIpv6;
        SkipVerification = extras.SkipVerification;
        AntiDpi = extras.AntiDpi;
        DnsUpstreamsText = JoinLines(extras.DnsUpstreams ?? ConfigRepository.DefaultDnsUpstreams);
        Transport = config.Transport;
        CredentialsFile = config.CredentialsFile;

        TunMode = config.TunMode;
        Socks5Port = config.Socks5Port;
        BoundInterface = extras.BoundInterface ?? "";

        VpnMode = extras.VpnMode ?? VpnMode.General;
        KillSwitchEnabled = extras.KillSwitchEnabled ?? false;
        IncludedRoutesText = JoinLines(extras.IncludedRoutes ?? ConfigRepository.DefaultIncludedRoutes);
        ExcludedRoutesText = JoinLines(extras.ExcludedRoutes ?? ConfigRepository.DefaultExcludedRoutes);
        ExclusionsText = JoinLines(extras.Exclusions);

        Rules.Clear();
        foreach (var rule in extras.RoutingRules ?? [])
        {
            Rules.Add(new AccessRuleItem
            {
                Cidr = rule.Cidr,
                ClientRandomPrefix = rule.ClientRandomPrefix,
                Action = rule.Action
            });
        }
    }

    private void LoadGeoSelection(GeoDataSelection selection)
    {
        GeoIpDatPath = selection.GeoIp?.DatPath ?? "";
        foreach (var entry in selection.GeoIp?.Categories ?? [])
            GeoIpRules.Add(new GeoIpSelectionItem { Category = entry.Category, Target = entry.Target });

        GeoSiteDatPath = selection.GeoSite?.DatPath ?? "";
        foreach (var entry in selection.GeoSite?.Categories ?? [])
            GeoSites.Add(new GeoSiteSelectionItem { Category = entry.Category });
    }

    private void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(ProfileSectionLabel));
        OnPropertyChanged(nameof(NameLabel));
        OnPropertyChanged(nameof(EndpointSectionLabel));
        OnPropertyChanged(nameof(HostnameLabel));
        OnPropertyChanged(nameof(AddressesLabel));
        OnPropertyChanged(nameof(AddressesHintLabel));
        OnPropertyChanged(nameof(CustomSniLabel));
        OnPropertyChanged(nameof(UsernameLabel));
        OnPropertyChanged(nameof(PasswordLabel));
        OnPropertyChanged(nameof(ClientRandomLabel));
        OnPropertyChanged(nameof(ClientRandomHintLabel));
        OnPropertyChanged(nameof(HasIpv6Label));
        OnPropertyChanged(nameof(SkipVerificationLabel));
        OnPropertyChanged(nameof(AntiDpiLabel));
        OnPropertyChanged(nameof(CertificateLabel));
        OnPropertyChanged(nameof(DnsUpstreamsLabel));
        OnPropertyChanged(nameof(TransportLabel));
        OnPropertyChanged(nameof(CredentialsFileLabel));
        OnPropertyChanged(nameof(ListenerSectionLabel));
        OnPropertyChanged(nameof(TunModeLabel));
        OnPropertyChanged(nameof(Socks5PortLabel));
        OnPropertyChanged(nameof(BoundInterfaceLabel));
        OnPropertyChanged(nameof(RoutingSectionLabel));
        OnPropertyChanged(nameof(VpnModeLabel));
        OnPropertyChanged(nameof(KillSwitchLabel));
        OnPropertyChanged(nameof(IncludedRoutesLabel));
        OnPropertyChanged(nameof(ExcludedRoutesLabel));
        OnPropertyChanged(nameof(ExclusionsLabel));
        OnPropertyChanged(nameof(RulesSectionLabel));
        OnPropertyChanged(nameof(RuleCidrLabel));
        OnPropertyChanged(nameof(RulePrefixLabel));
        OnPropertyChanged(nameof(RuleActionLabel));
        OnPropertyChanged(nameof(AddRuleLabel));
        OnPropertyChanged(nameof(GeoIpSectionLabel));
        OnPropertyChanged(nameof(GeoIpDatLabel));
        OnPropertyChanged(nameof(GeoIpTargetLabel));
        OnPropertyChanged(nameof(AddGeoIpLabel));
        OnPropertyChanged(nameof(GeoSiteSectionLabel));
        OnPropertyChanged(nameof(GeoSiteDatLabel));
        OnPropertyChanged(nameof(AddGeoSiteLabel));
        OnPropertyChanged(nameof(LoadCategoriesLabel));
        OnPropertyChanged(nameof(TestConnectionLabel));
        OnPropertyChanged(nameof(LockedLabel));
        OnPropertyChanged(nameof(SaveLabel));
        OnPropertyChanged(nameof(CancelLabel));
        OnPropertyChanged(nameof(BrowseLabel));
    }

    public string ProfileSectionLabel => Loc.Get("config_editor_section_profile");
    public string NameLabel => Loc.Get("config_editor_name");
    public string EndpointSectionLabel => Loc.Get("config_editor_section_endpoint");
    public string HostnameLabel => Loc.Get("config_editor_hostname");
    public string AddressesLabel => Loc.Get("config_editor_addresses");
    public string AddressesHintLabel => Loc.Get("config_editor_addresses_hint");
    public string CustomSniLabel => Loc.Get("config_editor_custom_sni");
    public string UsernameLabel => Loc.Get("config_editor_username");
    public string PasswordLabel => Loc.Get("config_editor_password");
    public string ClientRandomLabel => Loc.Get("config_editor_client_random");
    public string ClientRandomHintLabel => Loc.Get("config_editor_client_random_hint");
    public string HasIpv6Label => Loc.Get("config_editor_has_ipv6");
    public string SkipVerificationLabel => Loc.Get("config_editor_skip_verification");
    public string AntiDpiLabel => Loc.Get("config_editor_anti_dpi");
    public string CertificateLabel => Loc.Get("config_editor_certificate");
    public string DnsUpstreamsLabel => Loc.Get("config_editor_dns_upstreams");
    public string TransportLabel => Loc.Get("config_editor_transport");
    public string CredentialsFileLabel => Loc.Get("config_editor_credentials_file");
    public string ListenerSectionLabel => Loc.Get("config_editor_section_listener");
    public string TunModeLabel => Loc.Get("config_editor_tun_mode");
    public string Socks5PortLabel => Loc.Get("config_editor_socks_port");
    public string BoundInterfaceLabel => Loc.Get("config_editor_bound_interface");
    public string RoutingSectionLabel => Loc.Get("config_editor_section_routing");
    public string VpnModeLabel => Loc.Get("config_editor_vpn_mode");
    public string KillSwitchLabel => Loc.Get("config_editor_kill_switch");
    public string IncludedRoutesLabel => Loc.Get("config_editor_included_routes");
    public string ExcludedRoutesLabel => Loc.Get("config_editor_excluded_routes");
    public string ExclusionsLabel => Loc.Get("config_editor_exclusions");
    public string RulesSectionLabel => Loc.Get("config_editor_section_rules");
    public string RuleCidrLabel => Loc.Get("config_editor_rule_cidr");
    public string RulePrefixLabel => Loc.Get("config_editor_rule_prefix");
    public string RuleActionLabel => Loc.Get("config_editor_rule_action");
    public string AddRuleLabel => Loc.Get("config_editor_add_rule");
    public string GeoIpSectionLabel => Loc.Get("config_editor_section_geoip");
    public string GeoIpDatLabel => Loc.Get("config_editor_geoip_dat");
    public string GeoIpTargetLabel => Loc.Get("config_editor_geoip_target");
    public string AddGeoIpLabel => Loc.Get("config_editor_add_geoip");
    public string GeoSiteSectionLabel => Loc.Get("config_editor_section_geosite");
    public string GeoSiteDatLabel => Loc.Get("config_editor_geosite_dat");
    public string AddGeoSiteLabel => Loc.Get("config_editor_add_geosite");
    public string LoadCategoriesLabel => Loc.Get("config_editor_load_categories");
    public string TestConnectionLabel => Loc.Get("config_editor_test_connection");
    public string LockedLabel => Loc.Get("config_editor_locked");
    public string SaveLabel => Loc.Get("editor_save");
    public string CancelLabel => Loc.Get("editor_cancel");
    public string BrowseLabel => Loc.Get("editor_browse");

    /// <summary>
    /// Bound by every input and every row button of the view.
    /// </summary>
    public bool IsEditable => !IsLockedByActiveConnection;

    private void UpdateActiveConnectionLock(VpnState state)
    {
        // The lock compares against the name the profile was opened with, not the edited Name, so
        // typing a new name does not lift it. It holds only while the service reports Connected or
        // Connecting; a new profile is never locked.
        IsLockedByActiveConnection =
            !IsNew &&
            state.Status is VpnStatus.Connected or VpnStatus.Connecting &&
            string.Equals(state.ActiveConfigName, _originalName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Gates Save and Test, so neither runs while busy or while the profile is connected.
    /// </summary>
    private bool CanSave => !IsBusy && IsEditable;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        await SaveCoreAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Saves exactly like Save (Saved included), then asks the host to test the saved profile.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task TestConnectionAsync()
    {
        var visual = await SaveCoreAsync().ConfigureAwait(true);
        if (visual is not null)
            TestConnectionRequested?.Invoke(this, visual);
    }

    /// <summary>
    /// Returns the saved snapshot, or null when the save was rejected or failed; the reason is
    /// then in StatusMessage.
    /// </summary>
    private async Task<VpnConfig?> SaveCoreAsync()
    {
        try
        {
            IsBusy = true;
            HasError = false;
            StatusMessage = null;

            if (string.IsNullOrWhiteSpace(Name))
            {
                StatusMessage = Loc.Get("config_editor_error_name_empty");
                HasError = true;
                return null;
            }

            // Re-saving under the unchanged name is allowed. The comparison is ordinal, so a
            // case-only rename counts as a change.
            var renamed = !string.Equals(Name, _originalName, StringComparison.Ordinal);
            if (renamed && _existingNames.Contains(Name))
            {
                StatusMessage = Loc.Get("config_editor_error_name_exists");
                HasError = true;
                return null;
            }

            var visual = BuildVisualSnapshot();
            var raw = ConfigRepository.ApplyVisualToRaw(_raw, visual, BuildExtrasSnapshot());
            var selection = BuildGeoSelection();

            // A rename removes the profile and its geo selection under the original name after
            // saving under the new one, so a failed save keeps the original. A case-only rename
            // removes them first, since on a case-insensitive disk both names are one file.
            var caseOnlyRename = string.Equals(Name, _originalName, StringComparison.OrdinalIgnoreCase);
            if (!IsNew && renamed && caseOnlyRename)
            {
                await _configRepository.DeleteAsync(_originalName).ConfigureAwait(true);
                await _geoDataRepository.DeleteAsync(_originalName).ConfigureAwait(true);
            }

            await _configRepository.SaveRawAsync(Name, raw).ConfigureAwait(true);
            // An empty selection removes the stored one.
            await _geoDataRepository.SaveAsync(Name, selection).ConfigureAwait(true);
            if (!IsNew && renamed && !caseOnlyRename)
            {
                await _configRepository.DeleteAsync(_originalName).ConfigureAwait(true);
                await _geoDataRepository.DeleteAsync(_originalName).ConfigureAwait(true);
            }

            Saved?.Invoke(this, visual);
            return visual;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка сохранения профиля TrustTunnel {Name}", Name);
            StatusMessage = ex.Message;
            HasError = true;
            return null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// The endpoint is the first address line; the port is used only in SOCKS mode.
    /// </summary>
    private VpnConfig BuildVisualSnapshot()
    {
        return new VpnConfig
        {
            Name = Name,
            Protocol = _protocol,
            Endpoint = SplitLines(AddressesText).FirstOrDefault() ?? "",
            CredentialsFile = CredentialsFile.Trim(),
            Transport = Transport,
            TunMode = TunMode,
            Socks5Port = TunMode || Socks5Port is null ? null : (int)Socks5Port.Value
        };
    }

    /// <summary>
    /// Blank strings become null (the key is removed) and an empty DNS list becomes null (the
    /// repository writes its defaults). The rule list is never null: an empty one clears the
    /// stored <c>[[rule]]</c> tables.
    /// </summary>
    private VpnProfileExtras BuildExtrasSnapshot()
    {
        var dns = SplitLines(DnsUpstreamsText);
        return new VpnProfileExtras
        {
            Hostname = NullIfBlank(Hostname),
            Addresses = SplitLines(AddressesText),
            CustomSni = NullIfBlank(CustomSni),
            HasIpv6 = HasIpv6,
            Username = NullIfBlank(Username),
            // The password is kept exactly as typed; only a blank one is dropped.
            Password = string.IsNullOrWhiteSpace(Password) ? null : Password,
            ClientRandom = NullIfBlank(ClientRandom),
            SkipVerification = SkipVerification,
            Certificate = NullIfBlank(Certificate),
            AntiDpi = AntiDpi,
            DnsUpstreams = dns.Count > 0 ? dns : null,
            BoundInterface = BoundInterface.Trim(),
            RoutingRules = Rules
                .Select(r => new RoutingRule
                {
                    Cidr = r.Cidr,
                    ClientRandomPrefix = r.ClientRandomPrefix,
                    Action = r.Action
                })
                .ToList(),
            VpnMode = VpnMode,
            KillSwitchEnabled = KillSwitchEnabled,
            IncludedRoutes = SplitLines(IncludedRoutesText),
            ExcludedRoutes = SplitLines(ExcludedRoutesText),
            Exclusions = SplitLines(ExclusionsText)
        };
    }

    private GeoDataSelection BuildGeoSelection()
    {
        return new GeoDataSelection
        {
            GeoIp = new GeoIpSelection
            {
                DatPath = NullIfBlank(GeoIpDatPath),
                Categories = GeoIpRules
                    .Select(g => new GeoIpCategoryEntry { Category = g.Category, Target = g.Target })
                    .ToList()
            },
            GeoSite = new GeoSiteSelection
            {
                DatPath = NullIfBlank(GeoSiteDatPath),
                Categories = GeoSites
                    .Select(g => new GeoSiteCategoryEntry { Category = g.Category })
                    .ToList()
            }
        };
    }

    /// <summary>
    /// CIDR and prefix may both be empty: such a rule is a catch-all.
    /// </summary>
    [RelayCommand]
    private void AddRule()
    {
        Rules.Add(new AccessRuleItem
        {
            Cidr = NullIfBlank(NewRuleCidr),
            ClientRandomPrefix = NullIfBlank(NewRulePrefix),
            Action = NewRuleAction
        });
        NewRuleCidr = "";
        NewRulePrefix = "";
    }

    [RelayCommand]
    private void MoveRuleUp(AccessRuleItem? item)
    {
        if (item is null) return;
        var index = Rules.IndexOf(item);
        if (index > 0)
            Rules.Move(index, index - 1);
    }

    [RelayCommand]
    private void MoveRuleDown(AccessRuleItem? item)
    {
        if (item is null) return;
        var index = Rules.IndexOf(item);
        if (index >= 0 && index < Rules.Count - 1)
            Rules.Move(index, index + 1);
    }

    [RelayCommand]
    private void RemoveRule(AccessRuleItem? item)
    {
        if (item is not null)
            Rules.Remove(item);
    }

    [RelayCommand]
    private async Task BrowseGeoIpDatAsync()
    {
        var path = await PickDatFileAsync(GeoIpDatLabel).ConfigureAwait(true);
        if (path is null) return;
        GeoIpDatPath = path;
        await LoadGeoIpCategoriesAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task BrowseGeoSiteDatAsync()
    {
        var path = await PickDatFileAsync(GeoSiteDatLabel).ConfigureAwait(true);
        if (path is null) return;
        GeoSiteDatPath = path;
        await LoadGeoSiteCategoriesAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task LoadGeoIpCategoriesAsync()
    {
        await LoadCategoriesAsync(GeoIpCategories, GeoIpDatPath, _geoIpReader.ListCategories).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task LoadGeoSiteCategoriesAsync()
    {
        await LoadCategoriesAsync(GeoSiteCategories, GeoSiteDatPath, _geoSiteReader.ListCategories).ConfigureAwait(true);
    }

    /// <summary>
    /// The file is read off the UI thread. A blank path only clears the list; a missing or
    /// unreadable file clears it and reports the error in StatusMessage, which a later successful
    /// load clears.
    /// </summary>
    private async Task LoadCategoriesAsync(
        ObservableCollection<GeoCategoryPickItem> target,
        string datPath,
        Func<string, IReadOnlyList<string>> listCategories)
    {
        target.Clear();
        var path = datPath.Trim();
        if (path.Length == 0) return;

        try
        {
            var categories = await Task.Run(() => listCategories(path)).ConfigureAwait(true);
            foreach (var category in categories)
                target.Add(new GeoCategoryPickItem { Category = category });
            StatusMessage = null;
            HasError = false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось прочитать категории из {Path}", path);
            StatusMessage = ex.Message;
            HasError = true;
        }
    }

    /// <summary>
    /// Checked categories are added with the chosen target and unchecked; a category already in
    /// the list is not added twice.
    /// </summary>
    [RelayCommand]
    private void AddGeoIpCategories()
    {
        foreach (var pick in GeoIpCategories.Where(c => c.IsChecked).ToList())
        {
            if (!GeoIpRules.Any(r => string.Equals(r.Category, pick.Category, StringComparison.OrdinalIgnoreCase)))
                GeoIpRules.Add(new GeoIpSelectionItem { Category = pick.Category, Target = NewGeoIpTarget });
            pick.IsChecked = false;
        }
    }

    [RelayCommand]
    private void RemoveGeoIpRule(GeoIpSelectionItem? item)
    {
        if (item is not null)
            GeoIpRules.Remove(item);
    }

    [RelayCommand]
    private void AddGeoSiteCategories()
    {
        foreach (var pick in GeoSiteCategories.Where(c => c.IsChecked).ToList())
        {
            if (!GeoSites.Any(s => string.Equals(s.Category, pick.Category, StringComparison.OrdinalIgnoreCase)))
                GeoSites.Add(new GeoSiteSelectionItem { Category = pick.Category });
            pick.IsChecked = false;
        }
    }

    [RelayCommand]
    private void RemoveGeosite(GeoSiteSelectionItem? item)
    {
        if (item is not null)
            GeoSites.Remove(item);
    }

    private static async Task<string?> PickDatFileAsync(string title)
    {
        // Without a desktop lifetime and main window no dialog can open; null leaves the path
        // unchanged.
        if (Application.Current?.ApplicationLifetime
            is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
            return null;

        var options = new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("DAT") { Patterns = new[] { "*.dat" } }
            }
        };

        var files = await window.StorageProvider.OpenFilePickerAsync(options).ConfigureAwait(true);
        // Storage without a local path is treated like a cancelled dialog.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// One entry per non-blank line, trimmed; accepts \n and \r\n.
    /// </summary>
    private static List<string> SplitLines(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return [];
        return text
            .Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .ToList();
    }

    private static string JoinLines(IReadOnlyList<string>? lines)
        => lines is null ? "" : string.Join("\n", lines);

    /// <summary>
    /// Returns the base name when it is free; otherwise appends -2, -3, and so on. For example,
    /// with "trusttunnel-profile" and "trusttunnel-profile-2" taken, it returns
    /// "trusttunnel-profile-3". The loop always ends because the collection is finite.
    /// </summary>
    public static string GenerateUniqueName(string baseName, IReadOnlyCollection<string> existingNames)
        => AmneziaWgConfigEditorViewModel.GenerateUniqueName(baseName, existingNames);

    public void Dispose()
    {
        // Loc.LanguageChanged is a static event that holds this instance until it is unsubscribed
        // here.
        Loc.LanguageChanged -= OnLanguageChanged;
        _stateSubscription.Dispose();
    }
}
