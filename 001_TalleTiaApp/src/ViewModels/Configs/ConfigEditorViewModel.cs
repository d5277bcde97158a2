using Avalonia.Threading;
using TalleTia.Core;
using TalleTia.Core.Acl;
using TalleTia.Core.Acl.Parsers;
using TalleTia.Core.Enums;
using TalleTia.Infrastructure.Configuration;
using TalleTia.Infrastructure.Security.Keychain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalleTia.App.Services;

namespace TalleTia.App.ViewModels.Configs;

public sealed partial class ConfigEditorViewModel : ObservableObject, IDisposable
{
    public sealed record RuleRow(RuleAction Action, string RuleText, bool CanDelete);
    public sealed record PortRuleRow(RuleAction Action, int Port, bool CanDelete);
    public sealed record ParseIssueRow(int Line, string Text, string Message);
    /// <summary>
    /// Baseline for change detection. Record equality compares each member with its own Equals:
    /// strings and enums match by value, and the rule sets and port lists match by whatever
    /// equality their types define.
    /// </summary>
    private sealed record EditorSnapshot(
        string ConfigName,
        string EndpointHostname,
        string EndpointAddresses,
        bool HasIpv6,
        bool SkipVerification,
        string UpstreamProtocol,
        string Certificate,
        string Username,
        string ClientRandom,
        RuleAction DefaultFilteringAction,
        RuleAction DefaultRoutingAction,
        TalleTia.Core.RuleSet? FilteringRules,
        TalleTia.Core.RuleSet? RoutingRules,
        IReadOnlyList<int>? PortForwardingBlacklistRules,
        IReadOnlyList<int>? PortForwardingExclusionRules,
        TalleTia.Core.RuleSet? ExclusionRules);

    /// <summary>
    /// Each edit restarts the countdown, so only the last edit of a burst saves. Edits at 0, 100
    /// and 250 ms give one save near 550 ms.
    /// </summary>
    private static readonly TimeSpan PersistDebounce = TimeSpan.FromMilliseconds(300);
    private readonly DispatcherTimer _persistDebounceTimer;

    private readonly TalleTia.Infrastructure.TrustTunnel.Services.ITrustTunnelService? _trustTunnelService;
    private readonly IDebugTraceSink? _debugTraceSink;
    private readonly ProtocolType _protocol;
    private readonly ConfigProfileStore? _store;
    private readonly ConfigProfile? _profile;
    private readonly DpiObfuscationSettings? _localDpiProfile;
    private readonly IEditorAufgaben _editor;
    private readonly ConfigPassword? _configPassword;
    private readonly EndpointPasswordStore? _endpointPasswordStore;

    private string? _certificateFilePath;
    private TalleTia.Core.RuleSet? _initialFilteringRules;
    private TalleTia.Core.RuleSet? _initialRoutingRules;
    private IReadOnlyList<int>? _initialPortForwardingBlacklistRules;
    private IReadOnlyList<int>? _initialPortForwardingExclusionRules;
    private TalleTia.Core.RuleSet? _initialExclusionRules;
    private bool _isDisposed;
    private CancellationTokenSource? _ruleValidationCts;
    private EditorSnapshot? _lastPersistedSnapshot;
    private RuleSetEditorSession? _filteringSession;
    private RuleSetEditorSession? _routingSession;
    private RuleSetEditorSession? _exclusionSession;
    private string _activeExecutorHint = "—";

    /// <summary>
    /// Editor without a store or profile. Both persist paths return early, so edits made here are
    /// never saved.
    /// </summary>
    public ConfigEditorViewModel(
        TalleTia.Infrastructure.TrustTunnel.Services.ITrustTunnelService? trustTunnelService = null,
        ILocalizationService? loc = null)
    {
        _trustTunnelService = trustTunnelService;
        _protocol = ProtocolType.TrustTunnel;
        _editor = new TrustTunnelEditorAufgaben(new TalleTia.Core.TrustTunnelConfigCodec());
        _configPassword = null;
        _endpointPasswordStore = null;
        _localDpiProfile = null;
        _persistDebounceTimer = new DispatcherTimer { Interval = PersistDebounce };
        // Stopping first makes each burst save once. ConfigureAwait(true) keeps the rest of the
        // save on the UI thread, and the save is never cancelled.
        _persistDebounceTimer.Tick += async (_, _) =>
        {
            _persistDebounceTimer.Stop();
            await PersistIfChangedAsync(flushProxy: false, CancellationToken.None).ConfigureAwait(true);
        };
        // Order matters. The editor is cleared and its defaults set before the sessions load empty
        // rule sets, and only then is the baseline snapshot taken.
        _editor.Clear();
        _filteringSession = NewSession();
        _routingSession = NewSession();
        _exclusionSession = NewSession();
        _editor.DefaultFilteringAction = RuleAction.Allow;
        _editor.DefaultRoutingAction = RuleAction.Allow;
        SyncActionOptions();
        _filteringSession.SetFromRuleSet(null);
        _routingSession.SetFromRuleSet(null);
        _exclusionSession.SetFromRuleSet(null);
        // Baseline of the empty state, so a tick with no edits writes nothing.
        _lastPersistedSnapshot = CaptureSnapshot();
        _loc = loc ?? new LocalizationService();
        // From here on, the loading gate no longer blocks the debounce and persist paths.
        _isLoading = false;
    }

    public ConfigEditorViewModel(
        ConfigProfileStore store,
        ConfigProfile profile,
        TalleTia.Infrastructure.TrustTunnel.Services.ITrustTunnelService? trustTunnelService = null,
        ConfigPassword? configPassword = null,
        EndpointPasswordStore? endpointPasswordStore = null,
        DpiObfuscationSettings? localDpiProfile = null,
        ILocalizationService? loc = null,
        IDebugTraceSink? debugTraceSink = null)
    {
        // Both are required, and their presence is what lets the persist paths save.
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(profile);
        _store = store;
        _profile = profile;
        _trustTunnelService = trustTunnelService;
        _configPassword = configPassword;
        _endpointPasswordStore = endpointPasswordStore;
        _localDpiProfile = localDpiProfile;
        _debugTraceSink = debugTraceSink;
        // The profile's protocol decides which tabs are shown.
        _protocol = profile.Protocol;
        _editor = new TrustTunnelEditorAufgaben(new TalleTia.Core.TrustTunnelConfigCodec());
        _persistDebounceTimer = new DispatcherTimer { Interval = PersistDebounce };
        // Same single-shot tick as in the other constructor.
        _persistDebounceTimer.Tick += async (_, _) =>
        {
            _persistDebounceTimer.Stop();
            await PersistIfChangedAsync(flushProxy: false, CancellationToken.None).ConfigureAwait(true);
        };

        _editor.Clear();
        _filteringSession = NewSession();
        _routingSession = NewSession();
        _exclusionSession = NewSession();
        _editor.DefaultFilteringAction = RuleAction.Allow;
        _editor.DefaultRoutingAction = RuleAction.Allow;
        SyncActionOptions();
        _filteringSession.SetFromRuleSet(null);
        _routingSession.SetFromRuleSet(null);
        _exclusionSession.SetFromRuleSet(null);
        _loc = loc ?? new LocalizationService();
        // Baseline taken after the defaults are applied and before the profile name and password
        // are copied in.
        _lastPersistedSnapshot = CaptureSnapshot();

        _configName = profile.Name;
        // The password is stored under the profile id only when one was passed; a null store skips
        // this.
        if (configPassword is not null)
        {
            endpointPasswordStore?.Store(profile.Id, configPassword);
        }
        // Plain text kept in memory; null when no password was given.
        _endpointPasswordPlaintext = configPassword?.ToString();
        UpdateEndpointPasswordMask();
    }
}

public sealed partial class ConfigEditorViewModel
{
    public IRelayCommand GoBackCommand { get; }

    public IAsyncRelayCommand SaveCommand { get; }

    public IAsyncRelayCommand OpenTestCommand { get; }

    public IRelayCommand OpenAddRulePopupCommand { get; }

    public IRelayCommand CloseAddRulePopupCommand { get; }

    public IRelayCommand AddRuleCommand { get; }

    public IRelayCommand TogglePortForwardingHelpCommand { get; }

    public IRelayCommand ToggleCertificateHelpCommand { get; }

    public IRelayCommand ToggleUsernameHelpCommand { get; }

    public IRelayCommand CloseCertificateHelpCommand { get; }

    public IRelayCommand CloseUsernameHelpCommand { get; }

    public IRelayCommand TogglePasswordVisibilityCommand { get; }

    public IRelayCommand GoToServerTabCommand { get; }

    public IRelayCommand GoToClientRandomTabCommand { get; }

    public IRelayCommand SelectCertificateFileCommand { get; }

    public IRelayCommand ClearCertificateFileCommand { get; }

    public IRelayCommand AddPortForwardingRuleCommand { get; }

    public IRelayCommand OpenAddPortForwardingRulePopupCommand { get; }

    public IRelayCommand CloseAddPortForwardingRulePopupCommand { get; }

    public IRelayCommand RemovePortForwardingRuleCommand { get; }

    public IRelayCommand DismissParseIssueCommand { get; }

    public IRelayCommand ToggleExclusionsNormalizeCommand { get; }

    public IRelayCommand<RuleRow?> EditRuleCommand { get; }

    public IRelayCommand SaveAddRuleCommand { get; }

    public string[] ProtocolOptions { get; } = ["http2", "http3"];

    public IReadOnlyList<RuleAction> ActionOptions { get; private set; } = [RuleAction.Allow, RuleAction.Block];

    public RuleAction NewAction
    {
        get;
        set => SetProperty(ref field, value);
    }

    public string AddRuleError
    {
        get;
        set => SetProperty(ref field, value);
    } = string.Empty;

    public IReadOnlyList<RouteMode> RouteModeOptions { get; } = [RouteMode.VpnSystemProxy, RouteMode.SystemProxy, RouteMode.Vpn];
}

public sealed partial class ConfigEditorViewModel
{
    /// <summary>
    /// Only filtering and routing issues count toward this flag; exclusion issues are not part of
    /// it.
    /// </summary>
    public bool HasAnyParseIssues => FilteringParseIssues.Count > 0 || RoutingParseIssues.Count > 0;

    /// <summary>
    /// Exclusion notes count only while the exclusions tab is shown, which is for AmneziaWg
    /// profiles.
    /// </summary>
    public bool HasAnyActiveNormalizationNotes =>
        FilteringHasActiveNormalizationNotes
        || RoutingHasActiveNormalizationNotes
        || (ShowExclusionsTab && ExclusionsHasActiveNormalizationNotes);

    /// <summary>
    /// Builds a new list on every read, so a caller holding an earlier list does not see later
    /// issues.
    /// </summary>
    public IReadOnlyList<ParseIssueRow> FilteringParseIssueRows =>
        FilteringParseIssues.Select(x => new ParseIssueRow(x.Line, x.Text, x.Message)).ToList();

    public IReadOnlyList<ParseIssueRow> RoutingParseIssueRows =>
        RoutingParseIssues.Select(x => new ParseIssueRow(x.Line, x.Text, x.Message)).ToList();

    public string ParseIssueGoToLineLabel => Loc.T("parse.go_to_line");

    /// <summary>
    /// Outside index 5 the count is the sum of four lists. For example, 2 filtering, 3 routing, 1
    /// blacklist and 0 exclusion ports read "6 rules".
    /// </summary>
    public string AllRowsCountLabel =>
        ActiveTabIndex == 5
            ? $"{Exclusions.Count} rules"
            : $"{Filtering.Count + Routing.Count + PortForwardingBlacklist.Count + PortForwardingExclusion.Count} rules";

    public bool HasSessionChanges => _hasSessionChanges;

    public string HideTunnelingParamsToggleLabel =>
        IsTrustTunnelTunnelingHidden ? Loc.T("editor.show_tunneling") : Loc.T("editor.hide_tunneling");

    public bool IsPersisting => _isPersisting;

    public string DismissParseIssueTooltip => Loc.T("parse.dismiss");

    public string EditRuleLoadbalancingTooltip => Loc.T("parse.edit_loadbalancing");

    public string AddRuleFromExclusionsTooltip => Loc.T("parse.add_rule_from_exclusions");

    public string ActivateDisableTooltip => Loc.T("parse.activate_disable");

    /// <summary>
    /// Hidden only for TrustTunnel profiles whose exclusion text has content yet yields no lines.
    /// </summary>
    public bool IsTrustTunnelTunnelingHidden =>
        _protocol == ProtocolType.TrustTunnel
        && HasAnyTrustTunnelExclusionParseIssues(HostnamesText, CidrsText);

    /// <summary>
    /// True when the input holds non-blank text but BuildLines finds no line. Two blank inputs give
    /// false; the space only joins the texts for the blank test.
    /// </summary>
    public bool HasAnyTrustTunnelExclusionParseIssues(string hostnamesRaw, string cidrsRaw) =>
        UpstreamExclusionsPayload.BuildLines(hostnamesRaw, cidrsRaw).Count == 0
        && !string.IsNullOrWhiteSpace($"{hostnamesRaw} {cidrsRaw}");

    public IReadOnlyList<RuleRow> FilteringRows { get; private set; } = [];

    public IReadOnlyList<RuleRow> RoutingRows { get; private set; } = [];

    public IReadOnlyList<RuleRow> ExclusionRows { get; private set; } = [];

    /// <summary>
    /// Port rules become RuleRow with the port as invariant-culture text (8080 → "8080"), so one
    /// template shows every row. The order is blacklist, port exclusions, filtering, routing;
    /// exclusion rows are left out. A new list is built on every read.
    /// </summary>
    public IReadOnlyList<RuleRow> AllRows => PortForwardingBlacklistRows
        .Select(x => new RuleRow(x.Action, x.Port.ToString(CultureInfo.InvariantCulture), x.CanDelete))
        .Concat(PortForwardingExclusionRows.Select(x => new RuleRow(x.Action, x.Port.ToString(CultureInfo.InvariantCulture), x.CanDelete)))
        .Concat(FilteringRows)
        .Concat(RoutingRows)
        .ToList();

    public IReadOnlyList<PortRuleRow> PortForwardingBlacklistRows { get; private set; } = [];

    public IReadOnlyList<PortRuleRow> PortForwardingExclusionRows { get; private set; } = [];
}

public sealed partial class ConfigEditorViewModel
{
    /// <summary>
    /// Schedules a save instead of writing now. Does nothing while loading or without a store and
    /// profile.
    /// </summary>
    private void DebouncedPersistIfChanged()
    {
        if (_isLoading || _store is null || _profile is null)
        {
            return;
        }

        // Applied before the timer starts, so the save that follows already carries the forced
        // value.
        ApplyExclusionsNormalizeToggleToEditor();
        // Stop then Start restarts the full 300 ms interval instead of keeping the earlier
        // deadline.
        _persistDebounceTimer.Stop();
        _persistDebounceTimer.Start();
    }

    /// <summary>
    /// Writes only when the snapshot differs from the last saved one, unless flushProxy forces a
    /// write plus a flush of the password store. The baseline moves only after both steps succeed.
    /// </summary>
    private async Task PersistIfChangedAsync(bool flushProxy, CancellationToken cancellationToken)
    {
        if (_isLoading || _store is null || _profile is null)
        {
            return;
        }

        // Taken before the await, so edits made during the save differ from the new baseline and
        // trigger another save.
        var snapshot = CaptureSnapshot();
        if (_lastPersistedSnapshot is not null && snapshot == _lastPersistedSnapshot && !flushProxy)
        {
            return;
        }

        // Exposed through IsPersisting while the write and the optional flush run.
        _isPersisting = true;
        try
        {
            await PersistFromUiAsync(cancellationToken).ConfigureAwait(true);
            if (flushProxy && _endpointPasswordStore is not null)
            {
                await _endpointPasswordStore.FlushAsync().ConfigureAwait(true);
            }

            _lastPersistedSnapshot = snapshot;
        }
        catch
        {
            // Keep current snapshot unchanged so the next save attempt retries.
        }
        finally
        {
            // Cleared on success, failure and cancellation alike.
            _isPersisting = false;
        }
    }

    /// <summary>
    /// The editor never writes <c>normalize_exclusions</c> in <c>vpn.toml</c>.
    /// </summary>
    private void ApplyExclusionsNormalizeToggleToEditor() => _editor.NormalizeExclusions = false;
}

public sealed partial class ConfigEditorViewModel : ObservableObject
{
    public string GoBackLabel => Loc.T("editor.back");

    /// <summary>
    /// Precedence: a live save in flight wins over a running debug ping, which wins over the plain
    /// save label.
    /// </summary>
    public string SaveLabel => _isTrustTunnelLiveSaveInFlight
        ? Loc.T("editor.save_live_busy")
        : (_isRunningDebugPing ? Loc.T("editor.stop") : Loc.T("editor.save"));

    public string OpenTestLabel => Loc.T("editor.test");

    public int ActiveTabIndex
    {
        get;
        set => SetProperty(ref field, value);
    }

    public string EndpointHostnameLabel => Loc.T("editor.hostname");

    public string EndpointAddressesLabel => Loc.T("editor.addresses");

    public string ClientRandomTabLabel => Loc.T("editor.clientrandom.tab");

    public string NewEntryTabLabel => Loc.T("editor.new_entry_tab");

    public string CertificateLabel => Loc.T("editor.certificate");

    public string HostnameText
    {
        get;
        set => SetProperty(ref field, value);
    } = string.Empty;

    public string AddressesText
    {
        get;
        set => SetProperty(ref field, value);
    } = string.Empty;
}

public sealed partial class ConfigEditorViewModel : ObservableObject
{
    public string FilteringParseIssuesTitle => Loc.T("tab.filtering") + " — " + Loc.T("badge.parse_issues").ToUpperInvariant();

    public string RoutingParseIssuesTitle => Loc.T("tab.routing") + " — " + Loc.T("badge.parse_issues").ToUpperInvariant();

    public string ExclusionsParseIssuesTitle => Loc.T("tab.exclusions") + " — " + Loc.T("badge.parse_issues").ToUpperInvariant();

    public string EndpointPasswordLabel => Loc.T("editor.password");

    public string EndpointPasswordMask
    {
        get;
        private set => SetProperty(ref field, value);
    } = "••••••••••••••••";

    public bool IsEndpointPasswordVisible { get; private set; }

    public string SkipVerificationLabel => Loc.T("editor.skip_verification");

    public string UpstreamProtocolLabel => Loc.T("settings.upstream_protocol");

    public string UpstreamProtocolHintLabel => Loc.T("editor.upstream_protocol_hint");

    public string CertificateHintLabel => Loc.T("editor.certificate_hint");

    public string UsernameLabel => Loc.T("editor.username");

    public string UsernameHintLabel => Loc.T("editor.username_hint");

    public string CertificateFileDisplay
    {
        get;
        private set => SetProperty(ref field, value);
    } = string.Empty;

    public bool CanClearCertificateFile => !string.IsNullOrWhiteSpace(_certificateFilePath);

    public string SelectCertificateFileButtonLabel => Loc.T("editor.cert_file_button");

    public string ClearCertificateFileButtonLabel => Loc.T("editor.cert_file_clear");

    public string CertificateFileHintLabel => Loc.T("editor.cert_file_hint");

    public string ClientRandomLabel => Loc.T("editor.clientrandom");

    public string ClientRandomHintLabel => Loc.T("editor.clientrandom_hint");

    public string ShowClientRandomAdvancedLabel => Loc.T("editor.clientrandom_show_advanced");

    public string HideClientRandomAdvancedLabel => Loc.T("editor.clientrandom_hide_advanced");

    public string LengthPrefixedHintLabel => Loc.T("editor.cr.hint");

    public string FingerprintLabel => Loc.T("editor.clientrandom.fingerprint");
}

public sealed partial class ConfigEditorViewModel
{
    public string FilteringTabLabel => Loc.T("tab.filtering");

    public string RoutingTabLabel => Loc.T("tab.routing");

    public string PortForwardingTabLabel => Loc.T("tab.port_forwarding");

    public string ExclusionsTabLabel => Loc.T("tab.exclusions");

    public string AllRowsTabLabel => Loc.T("tab.all_rows");

    /// <summary>
    /// Holds four titles; the exclusions tab has no entry here.
    /// </summary>
    public IReadOnlyList<string> TabTitles => [FilteringTabLabel, RoutingTabLabel, PortForwardingTabLabel, AllRowsTabLabel];

    /// <summary>
    /// AmneziaWg profiles get port forwarding and exclusions; every other protocol gets filtering,
    /// routing and all rows.
    /// </summary>
    public bool ShowFilteringTab => _protocol != ProtocolType.AmneziaWg;

    public bool ShowRoutingTab => _protocol != ProtocolType.AmneziaWg;

    public bool ShowPortForwardingTab => _protocol == ProtocolType.AmneziaWg;

    public bool ShowExclusionsTab => _protocol == ProtocolType.AmneziaWg;

    public bool ShowAllRowsTab => _protocol != ProtocolType.AmneziaWg;

    public string PortForwardingDescription => Loc.T("editor.port_forwarding.desc");

    public string PortForwardingBlacklistTitle => Loc.T("editor.port_forwarding.blacklist.title");

    public string PortForwardingExclusionTitle => Loc.T("editor.port_forwarding.exclusion.title");

    public string PortForwardingOpenAddPopupLabel => Loc.T("editor.port_forwarding.open_add");

    public string AmneziaWgExclusionsDescription => Loc.T("editor.exclusions.desc");
}
