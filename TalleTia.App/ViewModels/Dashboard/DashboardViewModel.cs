/*
 * Drives the dashboard screen. It mirrors tunnel state from the TrustTunnel service and, when one
 * is registered, the AmneziaWG service, and it connects, disconnects or force-stops using the
 * protocol stored in settings. It also manages the profile and subscription lists shown beside the
 * status. Both state streams post into ApplyState on the UI thread, which copies the snapshot into
 * bound properties, re-queries command availability and starts or stops the one-second session
 * timer. Profiles from both config repositories are gathered into _allProfileItems and filtered
 * into Profiles, and subscription changes end by reloading both lists. Settings are changed in
 * place through _settingsService.Current and then persisted with SaveAsync, and Dispose removes
 * every handler the constructor attaches.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using TalleTia.App.Services;
using TalleTia.App.ViewModels.Configs;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TalleTia.App.ViewModels.Dashboard;

public sealed partial class DashboardViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Default tunnel backend. Its state stream is always subscribed, and connect, disconnect and
    /// force-stop go to it whenever the active protocol in settings is not AmneziaWG.
    /// </summary>
    private readonly ITrustTunnelService _vpnService;
    private readonly ISettingsService _settingsService;
    private readonly IConfigRepository _configRepository;
    private readonly IDeeplinkService _deeplinkService;
    private readonly IUpdateService _updateService;
    private readonly ThemeService _themeService;
    /// <summary>
    /// Resolves optional AmneziaWG services and editor dependencies at the moment they are needed.
    /// GetService returns null for an absent type and GetRequiredService throws, and the callers
    /// here depend on that difference.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<DashboardViewModel> _logger;
    /// <summary>
    /// Ticks once a second on the UI dispatcher while the tunnel reports Connected, refreshing
    /// ElapsedTime from VpnState.ConnectedAt.
    /// </summary>
    private readonly DispatcherTimer _elapsedTimer;
    /// <summary>
    /// Handle for the TrustTunnel state subscription, disposed in Dispose so the service stops
    /// calling back into this instance.
    /// </summary>
    private readonly IDisposable _stateSubscription;
    /// <summary>
    /// Null when no IAmneziaWgService is registered, which is why Dispose uses a null-conditional
    /// call.
    /// </summary>
    private readonly IDisposable? _amneziaStateSubscription;

    /// <summary>
    /// Holds the two host:port probe addresses that HasInternetAsync tries.
    /// </summary>
    private readonly ConnectivityOptions _connectivityOptions;

    /// <summary>
    /// Recomputed on every read from the current theme and Status. Status changes notify it through
    /// the attribute on _status, and theme changes notify it through OnThemeApplied.
    /// </summary>
    public string StatusImageSource => BuildStatusImageUri(_themeService.CurrentTheme, Status);

    public DashboardViewModel(
        ITrustTunnelService vpnService,
        ISettingsService settingsService,
        IConfigRepository configRepository,
        IDeeplinkService deeplinkService,
        IUpdateService updateService,
        ThemeService themeService,
        IServiceProvider serviceProvider,
        ILogger<DashboardViewModel> logger,
        ISubscriptionRepository subscriptionRepository,
        ISubscriptionService subscriptionService,
        IOptions<SubscriptionsOptions> subscriptionsOptions,
        IOptions<ConnectivityOptions> connectivityOptions)
    {
        _vpnService = vpnService;
        _connectivityOptions = connectivityOptions.Value;
        _settingsService = settingsService;
        _configRepository = configRepository;
        _deeplinkService = deeplinkService;
        _updateService = updateService;
        _themeService = themeService;
        _serviceProvider = serviceProvider;
        _logger = logger;

        // The backing fields are assigned directly, so the generated
        // OnIsKeepConnectionAliveChanged and OnProfilesPanelWidthChanged hooks do not fire and
        // nothing is written back to settings during construction.
        _isKeepConnectionAlive = _settingsService.Current.KeepConnectionAlive;
        // A stored width of zero or less falls back to 340. For example, a stored 0 yields 340,
        // while a stored 410 is kept.
        _profilesPanelWidth = _settingsService.Current.ProfilesPanelWidth > 0
            ? _settingsService.Current.ProfilesPanelWidth
            : 340;

        HeaderKey = "nav_dashboard";
        _themeService.Applied += OnThemeApplied;

        _elapsedTimer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // Each tick recomputes the text from ConnectedAt rather than adding a second, so a late or
        // skipped tick does not make the shown time drift.
        _elapsedTimer.Tick += (_, _) => UpdateElapsedTime();

        // Subscribe to TrustTunnel state stream on UI thread
        _stateSubscription = _vpnService.StateStream.Subscribe(state =>
        {
            // Stream callbacks are not assumed to arrive on the UI thread, so the snapshot is
            // posted there before any bound property is touched.
            Dispatcher.UIThread.Post(() => ApplyState(state));
        });

        // Subscribe to AmneziaWG state stream on UI thread (if available)
        var amneziaService = serviceProvider.GetService<IAmneziaWgService>();
        if (amneziaService is not null)
        {
            _amneziaStateSubscription = amneziaService.StateStream.Subscribe(state =>
            {
                // Both streams feed the same ApplyState, so whichever service posts last decides
                // what the dashboard shows.
                Dispatcher.UIThread.Post(() => ApplyState(state));
            });
        }

        _updateService.UpdateAvailable += OnUpdateAvailable;
        _deeplinkService.DeeplinkReceived += OnDeeplinkReceived;
        Loc.LanguageChanged += OnStatusLanguageChanged;

        // Seeds the view synchronously from the TrustTunnel snapshot before any stream update, so
        // Status and the timer are set on first render.
        ApplyState(_vpnService.CurrentState);
        // Fire-and-forget; failures are logged inside LoadProfilesAsync. The subscription start-up
        // below reloads profiles again once its refresh finishes.
        _ = LoadProfilesAsync();
        // Runs last, so the subscription fields declared with null! are assigned before the
        // start-up load that reads them begins.
        InitializeSubscriptions(subscriptionRepository, subscriptionService, subscriptionsOptions);
    }

    /// <summary>
    /// Every label property reads Loc on each access, so a language switch only needs change
    /// notifications for the bound names. Subscription labels are raised separately through
    /// RaiseSubscriptionLocalizationChanged.
    /// </summary>
    private void OnStatusLanguageChanged()
    {
        OnPropertyChanged(nameof(StatusText));

        OnPropertyChanged(nameof(ConnectLabel));
        OnPropertyChanged(nameof(DisconnectLabel));
        OnPropertyChanged(nameof(ForceStopLabel));
        OnPropertyChanged(nameof(ForceStopTooltip));
        OnPropertyChanged(nameof(KeepConnectionAliveLabel));
        OnPropertyChanged(nameof(KeepConnectionAliveTooltip));
        OnPropertyChanged(nameof(ForceStopConfirmTitle));
        OnPropertyChanged(nameof(ForceStopConfirmMessage));
        OnPropertyChanged(nameof(ForceStopConfirmLabel));
        OnPropertyChanged(nameof(UploadedLabel));
        OnPropertyChanged(nameof(DownloadedLabel));
        OnPropertyChanged(nameof(SessionTimeLabel));
        OnPropertyChanged(nameof(UpdateAvailableLabel));
        OnPropertyChanged(nameof(ProfilesHeaderLabel));
        OnPropertyChanged(nameof(NoProfilesLabel));
        OnPropertyChanged(nameof(AddProfileLabel));
        OnPropertyChanged(nameof(ImportProfileLabel));
        OnPropertyChanged(nameof(ImportPopupTitle));
        OnPropertyChanged(nameof(ImportUrlLabel));
        OnPropertyChanged(nameof(ImportLabel));
        OnPropertyChanged(nameof(CancelLabel));
        OnPropertyChanged(nameof(EditLabel));

        RaiseSubscriptionLocalizationChanged();
    }

    public string ProfilesHeaderLabel => Loc.Get("dashboard_profiles");
    public string NoProfilesLabel => Loc.Get("dashboard_no_profiles");
    public string AddProfileLabel => Loc.Get("dashboard_add_profile");
    public string ImportProfileLabel => Loc.Get("dashboard_import_profile");
    public string ImportPopupTitle => Loc.Get("dashboard_import_popup_title");
    public string ImportUrlLabel => Loc.Get("dashboard_import_url");
    public string ImportLabel => Loc.Get("dashboard_import");
    public string EditLabel => Loc.Get("dashboard_edit");
    public string CancelLabel => Loc.Get("cancel");

    [ObservableProperty]
    private VpnState _vpnState = VpnState.Disconnected;

    /// <summary>
    /// Changing Status re-raises every derived status flag and re-queries the profile-editing
    /// commands, because CanChangeProfile depends on whether a connection is active.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText)),
     NotifyPropertyChangedFor(nameof(IsConnected)),
     NotifyPropertyChangedFor(nameof(IsConnecting)),
     NotifyPropertyChangedFor(nameof(IsError)),
     NotifyPropertyChangedFor(nameof(IsConnectionActive)),
     NotifyPropertyChangedFor(nameof(CanChangeProfile)),
     NotifyPropertyChangedFor(nameof(StatusImageSource)),
     NotifyCanExecuteChangedFor(nameof(SelectProfileCommand)),
     NotifyCanExecuteChangedFor(nameof(OpenImportPopupCommand)),
     NotifyCanExecuteChangedFor(nameof(ImportProfileCommand)),
     NotifyCanExecuteChangedFor(nameof(OpenEditorCommand)),
     NotifyCanExecuteChangedFor(nameof(DeleteProfileCommand))]
    private VpnStatus _status;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasActiveConfig))]
    private string? _activeConfigName;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string _elapsedTime = "00:00:00";

    [ObservableProperty]
    private long _bytesUploaded;

    [ObservableProperty]
    private long _bytesDownloaded;

    [ObservableProperty]
    private bool _hasUpdate;

    /// <summary>
    /// Connect, Disconnect and ForceStop all check IsBusy in their CanExecute, so toggling the flag
    /// re-queries all three.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConnectCommand)),
     NotifyCanExecuteChangedFor(nameof(DisconnectCommand)),
     NotifyCanExecuteChangedFor(nameof(ForceStopCommand))]
    private bool _isBusy;

    /// <summary>
    /// 0 selects the profiles tab and 1 the subscriptions tab. Any other value makes both tab flags
    /// false.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsProfilesTabActive)), NotifyPropertyChangedFor(nameof(IsSubscriptionsTabActive))]
    private int _activeTab;

    [ObservableProperty]
    private bool _isRefreshingAll;

    [ObservableProperty]
    private bool _isSubscriptionPopupOpen;

    [ObservableProperty]
    private bool _isEditingSubscription;

    [ObservableProperty]
    private string? _editingSubscriptionId;

    [ObservableProperty]
    private string? _subscriptionPopupError;

    /// <summary>
    /// Assigned by InitializeSubscriptions at the end of the constructor; null! only satisfies
    /// nullable analysis until then.
    /// </summary>
    private ISubscriptionRepository _subscriptionRepository = null!;
    private ISubscriptionService _subscriptionService = null!;
    private SubscriptionsOptions _subscriptionsOptions = null!;

    [ObservableProperty]
    private bool _isKeepConnectionAlive;

    [ObservableProperty]
    private double _profilesPanelWidth = 340;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasProfiles)), NotifyPropertyChangedFor(nameof(HasNoProfiles))]
    private ObservableCollection<ProfileItem> _profiles = new();

    [ObservableProperty]
    private bool _isImportPopupOpen;

    [ObservableProperty]
    private string _importUrl = "";

    [ObservableProperty]
    private string? _popupError;

    /// <summary>
    /// Null shows profiles of every protocol. A value restricts Profiles to that protocol through
    /// ApplyProfileFilter.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasProfiles)), NotifyPropertyChangedFor(nameof(HasNoProfiles))]
    private VpnProtocol? _profileProtocolFilter;

    /// <summary>
    /// Unfiltered list from the last LoadProfilesAsync. Profiles is rebuilt from it whenever the
    /// filter changes, and the AmneziaWG editor takes its existing names from it.
    /// </summary>
    private List<ProfileItem> _allProfileItems = new();

    /// <summary>
    /// Any status outside the three named cases, including Disconnected, shows the disconnected
    /// text.
    /// </summary>
    public string StatusText => Status switch
    {
        VpnStatus.Connecting => Loc.Get("status_connecting"),
        VpnStatus.Connected => Loc.Get("status_connected"),
        VpnStatus.Error => Loc.Get("status_error"),
        _ => Loc.Get("status_disconnected")
    };

    /// <summary>
    /// Counts the filtered list, so a filter can make HasNoProfiles true while profiles of another
    /// protocol exist.
    /// </summary>
    public bool HasProfiles => Profiles.Count > 0;
    public bool HasNoProfiles => Profiles.Count == 0;

    /// <summary>
    /// Carries a fully constructed editor whose Saved and TestConnectionRequested events are
    /// already wired back to this class.
    /// </summary>
    public event EventHandler<ConfigEditorViewModel>? EditProfileRequested;
    public event EventHandler<AmneziaWgConfigEditorViewModel>? EditAmneziaProfileRequested;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNoSubscriptions))]
    private ObservableCollection<SubscriptionItem> _subscriptions = new();

    [ObservableProperty]
    private string _subscriptionName = "";

    [ObservableProperty]
    private string _subscriptionUrl = "";

    [ObservableProperty]
    private string _subscriptionLogin = "";

    [ObservableProperty]
    private string _subscriptionPassword = "";

    [ObservableProperty]
    private string _subscriptionTlsPrefix = "";

    [ObservableProperty]
    private bool _isTlsPrefixLocked = true;

    public bool IsProfilesTabActive => ActiveTab == 0;
    public bool IsSubscriptionsTabActive => ActiveTab == 1;

    [RelayCommand]
    private void SelectProfilesTab()
    {
        ActiveTab = 0;
    }

    [RelayCommand]
    private void SelectSubscriptionsTab()
    {
        ActiveTab = 1;
    }

    public bool HasNoSubscriptions => Subscriptions.Count == 0;

    public string SubscriptionPopupAddTitle => Loc.Get("dashboard_subscription_popup_add");
    public string SubscriptionPopupEditTitle => Loc.Get("dashboard_subscription_popup_edit");
    public string SubscriptionNameLabel => Loc.Get("dashboard_subscription_name");
    public string SubscriptionUrlLabel => Loc.Get("dashboard_subscription_url");
    public string SubscriptionLoginLabel => Loc.Get("dashboard_subscription_login");
    public string SubscriptionPasswordLabel => Loc.Get("dashboard_subscription_password");
    public string TlsPrefixLabel => Loc.Get("dashboard_subscription_tls_prefix");
    public string TlsPrefixHintLabel => Loc.Get("dashboard_subscription_tls_prefix_hint");
    public string UnlockTlsPrefixLabel => Loc.Get("dashboard_subscription_tls_prefix_unlock");
    public string SaveLabel => Loc.Get("save");
    public string SubscriptionStatusOkLabel => Loc.Get("dashboard_subscription_status_ok");
    public string SubscriptionStatusNeverLabel => Loc.Get("dashboard_subscription_status_never");

    /// <summary>
    /// Not notified by IsEditingSubscription changes, so both popup openers raise it explicitly
    /// after setting the flag.
    /// </summary>
    public string SubscriptionPopupTitle => IsEditingSubscription ? SubscriptionPopupEditTitle : SubscriptionPopupAddTitle;

    private void InitializeSubscriptions(
        ISubscriptionRepository repository,
        ISubscriptionService service,
        IOptions<SubscriptionsOptions> options)
    {
        _subscriptionRepository = repository;
        _subscriptionService = service;
        _subscriptionsOptions = options.Value;
        // Started without awaiting, so the constructor returns while subscriptions load and
        // refresh in the background.
        _ = InitialLoadAndAutoRefreshAsync();
    }

    /// <summary>
    /// Start-up sequence: show the stored subscriptions, then refresh them all if at least one
    /// exists. The finally block reloads subscriptions and profiles, so imported profiles and sync
    /// status appear even if the refresh threw.
    /// </summary>
    private async Task InitialLoadAndAutoRefreshAsync()
    {
        await LoadSubscriptionsAsync().ConfigureAwait(false);
        try
        {
            if (Subscriptions.Count > 0)
            {
                await _subscriptionService.RefreshAllAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Автообновление подписок на старте упало");
        }
        finally
        {
            await LoadSubscriptionsAsync().ConfigureAwait(false);
            await LoadProfilesAsync().ConfigureAwait(false);
        }
    }

    private async Task LoadSubscriptionsAsync()
    {
        try
        {
            var all = await _subscriptionRepository.LoadAllAsync().ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Replaces the whole collection rather than editing it, so the generated setter
                // raises Subscriptions and HasNoSubscriptions for the bound list.
                Subscriptions = new ObservableCollection<SubscriptionItem>(all.Select(MapToItem));
                OnPropertyChanged(nameof(HasNoSubscriptions));
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось загрузить список подписок");
        }
    }

    /// <summary>
    /// A blank name falls back to the URL, so the row never shows an empty title.
    /// </summary>
    private static SubscriptionItem MapToItem(TalleTia.Core.Models.Subscription s)
    {
        var item = new SubscriptionItem(s.Id)
        {
            Name = string.IsNullOrWhiteSpace(s.Name) ? s.Url : s.Name,
            Url = s.Url,
            ImportedProfilesCount = s.ImportedProfileNames.Count,
            UnsupportedProfilesCount = s.UnsupportedProfileCount,
            InvalidProfilesCount = s.InvalidProfileCount
        };
        UpdateStatusText(item, s);
        return item;
    }

    /// <summary>
    /// Picks one of three texts. A null LastSyncedAt gives "never synced", a set LastError gives an
    /// error line, and otherwise a success line shows the sync time and profile counts. IsHealthy
    /// is true only in the last case.
    /// </summary>
    private static void UpdateStatusText(SubscriptionItem item, TalleTia.Core.Models.Subscription s)
    {
        if (s.LastSyncedAt is null)
        {
            item.StatusText = Loc.Get("dashboard_subscription_status_never");
            item.IsHealthy = false;
            return;
        }

        // Both the error and success texts show the sync time converted to local time.
        var localTime = s.LastSyncedAt.Value.ToLocalTime();

        if (!string.IsNullOrWhiteSpace(s.LastError))
        {
            // LastError is read as kind|detail, split only at the first pipe so any later pipes
            // stay in the detail. For example, ServerError|HTTP 500|oops gives kind ServerError
            // and rest HTTP 500|oops.
            var parts = s.LastError.Split('|', 2);
            var kind = parts[0];
            var rest = parts.Length > 1 ? parts[1] : null;
            string? statusCode = null;
            string? responseBody = null;
            // A status code is parsed only from a detail that starts with HTTP. Continuing the
            // example, rest splits at its first pipe into statusCode HTTP 500 and responseBody
            // oops, while a bare HTTP 404 becomes the status code with no body.
            if (rest is not null && rest.StartsWith("HTTP ", StringComparison.Ordinal))
            {
                var sep = rest.IndexOf('|');
                if (sep > 0)
                {
                    statusCode = rest[..sep];
                    responseBody = rest[(sep + 1)..];
                }
                else
                {
                    statusCode = rest;
                }
            }

            // Known kinds map to localized templates. When no status code was parsed, the {0}
            // placeholder is stripped instead of formatted. ServerError uses the body template
            // only when both code and body were found, and unlisted kinds show the raw LastError.
            var display = kind switch
            {
                "Network" => Loc.Get("subscriptions_error_network"),
                "InvalidTlsPrefix" => Loc.Get("subscriptions_error_invalid_tls_prefix"),
                "Unauthorized" => statusCode is not null
                    ? string.Format(Loc.Get("subscriptions_error_unauthorized"), statusCode)
                    : Loc.Get("subscriptions_error_unauthorized").Replace("{0}", ""),
                "NotFound" => statusCode is not null
                    ? string.Format(Loc.Get("subscriptions_error_not_found"), statusCode)
                    : Loc.Get("subscriptions_error_not_found").Replace("{0}", ""),
                "ServerUnavailable" => statusCode is not null
                    ? string.Format(Loc.Get("subscriptions_error_server_unavailable"), statusCode)
                    : Loc.Get("subscriptions_error_server_unavailable").Replace("{0}", ""),
                "ServerError" => statusCode is not null
                    ? responseBody is not null
                        ? string.Format(Loc.Get("subscriptions_error_server_error_with_body"), statusCode, responseBody)
                        : string.Format(Loc.Get("subscriptions_error_server_error"), statusCode)
                    : Loc.Get("subscriptions_error_server_error").Replace("{0}", ""),
                "EmptyResponse" => Loc.Get("subscriptions_error_empty_response"),
                "Unknown" => rest is not null
                    ? string.Format(Loc.Get("subscriptions_error_unknown"), rest)
                    : s.LastError,
                _ => s.LastError
            };
            // The error template receives the local sync time as {0} and the mapped message as
            // {1}.
            item.StatusText = string.Format(Loc.Get("dashboard_subscription_status_error"), localTime, display);
            item.IsHealthy = false;
            return;
        }

        // The success template receives the time, then the imported, unsupported and invalid
        // counts, as {0} to {3}.
        item.StatusText = string.Format(
            Loc.Get("dashboard_subscription_status_ok"),
            localTime,
            s.ImportedProfileNames.Count,
            s.UnsupportedProfileCount,
            s.InvalidProfileCount);
        item.IsHealthy = true;
    }

    [RelayCommand]
    private async Task RefreshAllSubscriptionsAsync()
    {
        // Re-entry guard: a second click while a refresh is running returns at once.
        if (IsRefreshingAll) return;

        try
        {
            // Set before the first await, so it runs on the calling UI thread.
            IsRefreshingAll = true;
            await _subscriptionService.RefreshAllAsync().ConfigureAwait(false);
            // Profiles are reloaded before subscriptions, so the profile list reflects what the
            // refresh imported.
            await LoadProfilesAsync().ConfigureAwait(false);
            await LoadSubscriptionsAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "RefreshAllAsync подписок упал");
        }
        finally
        {
            // The awaits above resume off the UI thread, and the flag is bound.
            await Dispatcher.UIThread.InvokeAsync(() => IsRefreshingAll = false);
        }
    }

    [RelayCommand]
    private async Task RefreshSubscriptionAsync(SubscriptionItem? item)
    {
        // Per-item guard against refreshing the same subscription twice; other items may still
        // refresh at the same time.
        if (item is null || item.IsRefreshing) return;

        // Works on a freshly loaded record. If it was deleted meanwhile, the list is reloaded to
        // drop the stale row.
        var sub = await _subscriptionRepository.GetAsync(item.Id).ConfigureAwait(false);
        if (sub is null)
        {
            await LoadSubscriptionsAsync().ConfigureAwait(false);
            return;
        }

        try
        {
            // IsRefreshing is bound, and after ConfigureAwait(false) this code may run off the UI
            // thread, so every change to the item is marshalled.
            await Dispatcher.UIThread.InvokeAsync(() => item.IsRefreshing = true);
            await _subscriptionService.RefreshAsync(sub).ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Counts are read from the same instance passed to RefreshAsync, and the row is
                // updated in place instead of reloading the whole list.
                item.ImportedProfilesCount = sub.ImportedProfileNames.Count;
                item.UnsupportedProfilesCount = sub.UnsupportedProfileCount;
                item.InvalidProfilesCount = sub.InvalidProfileCount;
                UpdateStatusText(item, sub);
            });
            await LoadProfilesAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "RefreshAsync подписки {Name} упал", sub.Name);
        }
        finally
        {
            // Cleared in finally, so the row's refreshing state ends even when the refresh throws.
            await Dispatcher.UIThread.InvokeAsync(() => item.IsRefreshing = false);
        }
    }

    [RelayCommand]
    private async Task DeleteSubscriptionAsync(SubscriptionItem? item)
    {
        if (item is null) return;
        // ConfigureAwait(true) keeps the continuations on the UI thread, so the reloads below
        // start from there.
        var confirmed = await MessageBox.ShowConfirmAsync(
            Loc.Get("dashboard_subscription_delete_title"),
            string.Format(Loc.Get("dashboard_subscription_delete_message"), item.Name)).ConfigureAwait(true);
        if (!confirmed) return;

        try
        {
            // Deletion goes through the service rather than the repository, and the profile list
            // is reloaded afterwards as well.
            await _subscriptionService.DeleteAsync(item.Id).ConfigureAwait(true);
            await LoadSubscriptionsAsync().ConfigureAwait(true);
            await LoadProfilesAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось удалить подписку {Name}", item.Name);
        }
    }

    /// <summary>
    /// Resets every field for a new subscription and locks the TLS prefix to the configured
    /// default, or to an empty string when none is configured.
    /// </summary>
    [RelayCommand]
    private void OpenAddSubscriptionPopup()
    {
        IsEditingSubscription = false;
        EditingSubscriptionId = null;
        SubscriptionName = "";
        SubscriptionUrl = "";
        SubscriptionLogin = "";
        SubscriptionPassword = "";
        SubscriptionTlsPrefix = _subscriptionsOptions.DefaultTlsPrefix ?? "";
        IsTlsPrefixLocked = true;
        SubscriptionPopupError = null;
        IsSubscriptionPopupOpen = true;
        OnPropertyChanged(nameof(SubscriptionPopupTitle));
    }

    [RelayCommand]
    private async Task OpenEditSubscriptionPopupAsync(SubscriptionItem? item)
    {
        if (item is null) return;
        // If the record no longer exists, the popup is not opened.
        var sub = await _subscriptionRepository.GetAsync(item.Id).ConfigureAwait(true);
        if (sub is null) return;

        IsEditingSubscription = true;
        EditingSubscriptionId = sub.Id;
        SubscriptionName = sub.Name;
        SubscriptionUrl = sub.Url;
        SubscriptionLogin = sub.Login;
        SubscriptionPassword = sub.Password;
        // A blank stored prefix shows the default in the field.
        SubscriptionTlsPrefix = string.IsNullOrWhiteSpace(sub.TlsPrefix)
            ? (_subscriptionsOptions.DefaultTlsPrefix ?? "")
            : sub.TlsPrefix;
        // Locked only when the stored prefix equals the default exactly, compared ordinally. A
        // stored blank prefix with a non-empty default therefore opens unlocked while the field
        // shows the default.
        IsTlsPrefixLocked = string.Equals(sub.TlsPrefix, _subscriptionsOptions.DefaultTlsPrefix, StringComparison.Ordinal);
        SubscriptionPopupError = null;
        IsSubscriptionPopupOpen = true;
        OnPropertyChanged(nameof(SubscriptionPopupTitle));
    }

    [RelayCommand]
    private void CloseSubscriptionPopup()
    {
        // Leaves the typed values in place; the next open resets or reloads them.
        IsSubscriptionPopupOpen = false;
        SubscriptionPopupError = null;
    }

    /// <summary>
    /// Unlocking needs explicit confirmation, and declining leaves IsTlsPrefixLocked unchanged.
    /// Only reopening the popup locks the prefix again.
    /// </summary>
    [RelayCommand]
    private async Task UnlockTlsPrefixAsync()
    {
        var confirmed = await MessageBox.ShowWithButtonsAsync(
            Loc.Get("dashboard_subscription_tls_prefix_warning_title"),
            Loc.Get("dashboard_subscription_tls_prefix_warning_message"),
            Loc.Get("dashboard_subscription_tls_prefix_warning_yes"),
            Loc.Get("cancel")).ConfigureAwait(true);
        if (confirmed)
        {
            IsTlsPrefixLocked = false;
        }
    }

    [RelayCommand]
    private async Task SaveSubscriptionAsync()
    {
        // Checks run in order: the trimmed URL must be non-empty, absolute, and use http or https.
        // Each failure sets a popup error and keeps the popup open.
        var url = (SubscriptionUrl ?? "").Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            SubscriptionPopupError = Loc.Get("dashboard_subscription_error_url_required");
            return;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
        {
            SubscriptionPopupError = Loc.Get("dashboard_subscription_error_url_invalid");
            return;
        }

        // When editing, the stored record is reused so its id and sync data are kept. If it has
        // vanished, or when adding, a new Subscription is created.
        var existing = IsEditingSubscription && !string.IsNullOrWhiteSpace(EditingSubscriptionId)
            ? await _subscriptionRepository.GetAsync(EditingSubscriptionId).ConfigureAwait(true)
            : null;

        var subscription = existing ?? new TalleTia.Core.Models.Subscription();
        subscription.Name = string.IsNullOrWhiteSpace(SubscriptionName) ? parsed.Host : SubscriptionName.Trim();
        subscription.Url = url;
        subscription.Login = SubscriptionLogin ?? "";
        subscription.Password = SubscriptionPassword ?? "";
        subscription.TlsPrefix = (SubscriptionTlsPrefix ?? "").Trim();

        try
        {
            // Only a failed save keeps the popup open, showing the exception message.
            await _subscriptionRepository.SaveAsync(subscription).ConfigureAwait(true);
            IsSubscriptionPopupOpen = false;
            // The first refresh runs in the background without being awaited. It reloads both
            // lists when it ends, whether or not it succeeded.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _subscriptionService.RefreshAsync(subscription).ConfigureAwait(false);
                }
                finally
                {
                    await LoadSubscriptionsAsync().ConfigureAwait(false);
                    await LoadProfilesAsync().ConfigureAwait(false);
                }
            });
            // Shows the saved row at once, before the background refresh has finished.
            await LoadSubscriptionsAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось сохранить подписку {Name}", subscription.Name);
            SubscriptionPopupError = ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanConnect))]
    private async Task ConnectAsync()
    {
        // The protocol comes from settings, not from the selected row, so the service is chosen by
        // ActiveProtocol alone.
        var protocol = _settingsService.Current.ActiveProtocol;

        TalleTia.Core.Models.AmneziaWgConfig? awgConfig = null;
        TalleTia.Core.Models.VpnConfig? config;
        // The AmneziaWG branch loads its own config but hands the service a VpnConfig that carries
        // only name, endpoint and protocol.
        if (protocol == VpnProtocol.AmneziaWG)
        {
            awgConfig = await LoadActiveAmneziaConfigAsync().ConfigureAwait(true);
            if (awgConfig is null)
            {
                // These early returns happen before IsBusy is set, so the command stays enabled
                // and only the error text changes.
                ErrorMessage = Loc.Get("dashboard_no_active_config");
                _logger.LogWarning("Connect requested but no active AmneziaWG config is selected");
                return;
            }
            config = new TalleTia.Core.Models.VpnConfig
            {
                Name = awgConfig.Name,
                Endpoint = awgConfig.Endpoint,
                Protocol = VpnProtocol.AmneziaWG
            };
        }
        else
        {
            config = await LoadActiveConfigAsync().ConfigureAwait(true);
            if (config is null)
            {
                ErrorMessage = Loc.Get("dashboard_no_active_config");
                _logger.LogWarning("Connect requested but no active VPN config is selected");
                return;
            }
        }

        try
        {
            IsBusy = true;
            ErrorMessage = null;

            // AmneziaWG checks only general internet access, while TrustTunnel also tries a TCP
            // connection to its endpoint. A non-null result is the localized message to show.
            var preflight = protocol == VpnProtocol.AmneziaWG
                ? (await HasInternetAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(true) ? null : Loc.Get("dashboard_error_no_internet"))
                : await CheckPreflightAsync(config.Endpoint).ConfigureAwait(true);
            if (preflight is not null)
            {
                _logger.LogWarning("Preflight failed for {Endpoint}: {Reason}", config.Endpoint, preflight);
                ErrorMessage = preflight;
                return;
            }

            // Uses GetRequiredService, so a missing AmneziaWG service throws here and the catch
            // reports it through ErrorMessage.
            if (protocol == VpnProtocol.AmneziaWG && awgConfig is not null)
            {
                var amneziaService = _serviceProvider.GetRequiredService<IAmneziaWgService>();
                await amneziaService.ConnectAsync(config).ConfigureAwait(true);
            }
            else
            {
                await _vpnService.ConnectAsync(config).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ConnectAsync failed for config {Name}", config.Name);
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Always cleared, so the commands are re-enabled after success, failure, or a
            // preflight return inside the try.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns null when the endpoint accepts a TCP connection within 3 seconds. Otherwise it
    /// probes the two configured hosts to tell an unreachable endpoint apart from no internet. An
    /// endpoint that fails to parse yields the endpoint-required message without any network
    /// access.
    /// </summary>
    private async Task<string?> CheckPreflightAsync(string? endpoint)
    {
        if (!TryParseEndpoint(endpoint, out var host, out var port))
        {
            return Loc.Get("dashboard_error_endpoint_required");
        }

        var reachable = await TryTcpConnectAsync(host, port, TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        if (reachable)
        {
            return null;
        }

        var hasInternet = await HasInternetAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        return hasInternet
            ? Loc.Get("dashboard_error_endpoint_unreachable")
            : Loc.Get("dashboard_error_no_internet");
    }

    /// <summary>
    /// Both probes run concurrently with the same timeout, so the wait is bounded by the slower
    /// probe rather than the sum of the two.
    /// </summary>
    private async Task<bool> HasInternetAsync(TimeSpan timeout)
    {
        // Two independent stable hosts (Connectivity:TcpProbePrimary/Secondary, host:port);
        // success of any one means the internet is reachable.
        var results = await Task.WhenAll(
            ProbeAsync(_connectivityOptions.TcpProbePrimary),
            ProbeAsync(_connectivityOptions.TcpProbeSecondary)).ConfigureAwait(false);
        return results.Any(ok => ok);

        // An address that fails to parse counts as a failed probe without touching the network.
        Task<bool> ProbeAsync(string address) => TryParseEndpoint(address, out var host, out var port)
            ? TryTcpConnectAsync(host, port, timeout)
            : Task.FromResult(false);
    }

    /// <summary>
    /// Any exception becomes false, including the cancellation raised when the timeout expires or a
    /// failed name lookup. The client is disposed either way, so the connection closes right after
    /// the check.
    /// </summary>
    private static async Task<bool> TryTcpConnectAsync(string host, int port, TimeSpan timeout)
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            using var cts = new CancellationTokenSource(timeout);
            await client.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Splits at the last colon and keeps port 443 when the port is absent, not numeric, or outside
    /// 1 to 65535. It returns false only when the host part is empty. Examples: srv:8443 gives srv
    /// and 8443, srv gives srv and 443, srv:70000 gives srv and 443, and :443 returns false.
    /// </summary>
    internal static bool TryParseEndpoint(string? endpoint, out string host, out int port)
    {
        host = string.Empty;
        port = 443;
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return false;
        }

        var trimmed = endpoint.Trim();
        // Because the last colon is used, a bracketed IPv6 endpoint such as [::1]:51820 yields
        // host [::1] with its brackets kept, and port 51820.
        var lastColon = trimmed.LastIndexOf(':');
        if (lastColon < 0)
        {
            host = trimmed;
            return host.Length > 0;
        }

        host = trimmed[..lastColon].Trim();
        // Parsed with the invariant culture, so the port does not depend on the user's number
        // format.
        if (int.TryParse(trimmed[(lastColon + 1)..].Trim(),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var parsed) && parsed > 0 && parsed <= 65535)
        {
            port = parsed;
        }

        return host.Length > 0;
    }

    [RelayCommand(CanExecute = nameof(CanDisconnect))]
    private async Task DisconnectAsync()
    {
        try
        {
            IsBusy = true;
            // The service is picked from ActiveProtocol at the time of the call, not from
            // whichever stream reported the connection.
            if (_settingsService.Current.ActiveProtocol == VpnProtocol.AmneziaWG)
            {
                var amneziaService = _serviceProvider.GetRequiredService<IAmneziaWgService>();
                await amneziaService.DisconnectAsync().ConfigureAwait(true);
            }
            else
            {
                await _vpnService.DisconnectAsync().ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "DisconnectAsync failed");
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Connect is allowed from Disconnected or Error, and Disconnect from Connecting or Connected,
    /// so Disconnect is offered during a connection attempt too. Both are blocked while an
    /// operation holds IsBusy.
    /// </summary>
    private bool CanConnect() => !IsBusy && Status is VpnStatus.Disconnected or VpnStatus.Error;
    private bool CanDisconnect() => !IsBusy && Status is VpnStatus.Connecting or VpnStatus.Connected;

    [RelayCommand(CanExecute = nameof(CanForceStop))]
    private async Task ForceStopAsync()
    {
        // Asks for confirmation first; declining returns before IsBusy or ErrorMessage change.
        var confirmed = await MessageBox.ShowWithButtonsAsync(
            ForceStopConfirmTitle,
            ForceStopConfirmMessage,
            ForceStopConfirmLabel,
            CancelLabel).ConfigureAwait(true);
        if (!confirmed)
        {
            return;
        }

        try
        {
            IsBusy = true;
            ErrorMessage = null;
            if (_settingsService.Current.ActiveProtocol == VpnProtocol.AmneziaWG)
            {
                var amneziaService = _serviceProvider.GetRequiredService<IAmneziaWgService>();
                await amneziaService.ForceStopAsync().ConfigureAwait(true);
            }
            else
            {
                await _vpnService.ForceStopAsync().ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ForceStopAsync failed");
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Force-stop ignores Status and is available whenever no operation is running.
    /// </summary>
    private bool CanForceStop() => !IsBusy;

    /// <summary>
    /// Builds the sidebar list: TrustTunnel configs sorted by name ignoring case, then AmneziaWG
    /// configs in repository order when that repository is registered. An item is flagged active
    /// when its name equals ActiveConfigPath ordinally, regardless of protocol.
    /// </summary>
    private async Task LoadProfilesAsync()
    {
        try
        {
            var all = await _configRepository.LoadAllAsync().ConfigureAwait(false);
            var activeName = _settingsService.Current.ActiveConfigPath;

            var items = all
                .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(c => new ProfileItem(
                    c.Name,
                    c.Endpoint,
                    string.Equals(c.Name, activeName, StringComparison.Ordinal),
                    c.Protocol))
                .ToList();

            var awgRepo = _serviceProvider.GetService<IAmneziaWgConfigRepository>();
            if (awgRepo is not null)
            {
                // Task.Run moves the AmneziaWG repository call onto the thread pool.
                var awgConfigs = await Task.Run(() => awgRepo.LoadAllAsync()).ConfigureAwait(false);
                foreach (var c in awgConfigs)
                {
                    items.Add(new ProfileItem(c.Name, c.Endpoint,
                        string.Equals(c.Name, activeName, StringComparison.Ordinal),
                        VpnProtocol.AmneziaWG));
                }
            }

            // The list swap and filter run on the UI thread because Profiles and ActiveConfigName
            // are bound.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _allProfileItems = items;
                ApplyProfileFilter();
                // A blank active path leaves ActiveConfigName as it was instead of clearing it.
                if (!string.IsNullOrWhiteSpace(activeName))
                {
                    ActiveConfigName = activeName;
                }
            });
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the previous list stays on screen.
            _logger.LogWarning(ex, "Failed to load profiles for dashboard sidebar");
        }
    }

    /// <summary>
    /// A new collection is assigned each time, so the generated setter raises HasProfiles and
    /// HasNoProfiles. For example, with filter AmneziaWG and items of both protocols, only the
    /// AmneziaWG items are shown.
    /// </summary>
    private void ApplyProfileFilter()
    {
        var filtered = ProfileProtocolFilter is null
            ? _allProfileItems
            : _allProfileItems.Where(p => p.Protocol == ProfileProtocolFilter).ToList();
        Profiles = new ObservableCollection<ProfileItem>(filtered);
    }

    [RelayCommand(CanExecute = nameof(CanSelectProfile))]
    private async Task SelectProfileAsync(ProfileItem? item)
    {
        // Re-checks the rule in the body, so a call while a connection is active does nothing.
        if (item is null || !CanSelectProfile(item)) return;

        var current = _settingsService.Current;
        // Selecting the profile that is already active does nothing: no save and no reload.
        if (current.ActiveConfigPath == item.Name) return;

        // The shared settings object is changed in place and then persisted, and the protocol
        // follows the chosen item.
        current.ActiveConfigPath = item.Name;
        current.ActiveProtocol = item.Protocol;
        try
        {
            await _settingsService.SaveAsync(current).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // After a failed save, ActiveConfigName and the list are left unchanged.
            _logger.LogError(ex, "Failed to persist active profile {Name}", item.Name);
            return;
        }

        ActiveConfigName = item.Name;
        // Reloads so the active flag on every row is recomputed.
        await LoadProfilesAsync().ConfigureAwait(true);
    }

    private bool CanSelectProfile(ProfileItem? item) => item is not null && CanChangeProfile;

    [RelayCommand]
    private async Task OpenNewProfileEditorAsync()
    {
        // Create editor without config → new profile mode
        if (ProfileProtocolFilter == VpnProtocol.AmneziaWG)
        {
            // With the AmneziaWG filter active, the AmneziaWG editor opens; with no filter or the
            // TrustTunnel filter, the TrustTunnel editor opens.
            OpenAmneziaEditor(null);
            return;
        }

        // The editor receives only TrustTunnel names here, whereas OpenAmneziaEditor passes the
        // names of every loaded profile.
        var all = await _configRepository.LoadAllAsync().ConfigureAwait(true);
        var existingNames = all.Select(c => c.Name).ToList();
        var logger = _serviceProvider.GetRequiredService<ILogger<ConfigEditorViewModel>>();
        var vm = new ConfigEditorViewModel(
            _configRepository,
            _vpnService,
            _serviceProvider.GetRequiredService<IGeoDataRepository>(),
            _serviceProvider.GetRequiredService<IGeoIpReader>(),
            _serviceProvider.GetRequiredService<IGeoSiteReader>(),
            logger,
            editTarget: null,
            existingNames);

        // Both handlers detach themselves when raised, so each editor instance is wired for a
        // single save and a single test request.
        vm.Saved += OnEditorSaved;
        vm.TestConnectionRequested += OnEditorTestConnectionRequested;

        // Close dashboard popup
        IsImportPopupOpen = false;

        // With no subscriber, the editor is created and wired but never shown.
        EditProfileRequested?.Invoke(this, vm);
    }

    [RelayCommand(CanExecute = nameof(CanChangeProfileSelection))]
    private void OpenImportPopup()
    {
        // The body repeats the CanExecute check, so a direct call while a connection is active
        // does nothing.
        if (!CanChangeProfileSelection()) return;
        ImportUrl = "";
        PopupError = null;
        IsImportPopupOpen = true;
    }

    [RelayCommand]
    private void ClosePopups()
    {
        IsImportPopupOpen = false;
        PopupError = null;
    }

    [RelayCommand(CanExecute = nameof(CanDeleteProfile))]
    private async Task DeleteProfileAsync(ProfileItem? item)
    {
        // Deletion is refused only for the profile that the current connecting or connected
        // session uses; other profiles can be deleted while connected.
        if (item is null || !CanDeleteProfile(item)) return;

        var confirmed = await MessageBox.ShowConfirmAsync(
            Loc.Get("delete_confirm_title"),
            $"{Loc.Get("delete_confirm_message")}\n\n{item.Name}").ConfigureAwait(true);
        if (!confirmed) return;

        try
        {
            // The repository is chosen from the item's protocol, unlike connect and disconnect,
            // which follow the settings.
            if (item.Protocol == VpnProtocol.AmneziaWG)
            {
                var awgRepo = _serviceProvider.GetRequiredService<IAmneziaWgConfigRepository>();
                await awgRepo.DeleteAsync(item.Name).ConfigureAwait(true);
            }
            else
            {
                await _configRepository.DeleteAsync(item.Name).ConfigureAwait(true);
            }
            var current = _settingsService.Current;
            // When the deleted profile was the active one, the active path is cleared and saved.
            // ActiveProtocol is left as it was.
            if (string.Equals(current.ActiveConfigPath, item.Name, StringComparison.Ordinal))
            {
                current.ActiveConfigPath = null;
                await _settingsService.SaveAsync(current).ConfigureAwait(true);
                ActiveConfigName = null;
            }
            await LoadProfilesAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось удалить профиль {Name}", item.Name);
            ErrorMessage = ex.Message;
        }
    }

    private bool CanDeleteProfile(ProfileItem? item)
        => item is not null && !IsActiveConnectionProfile(item.Name);

    [RelayCommand(CanExecute = nameof(CanOpenEditor))]
    private async Task OpenEditorAsync(ProfileItem? item)
    {
        // Editing is allowed at any status; CanOpenEditor rejects only null.
        if (item is null || !CanOpenEditor(item)) return;

        if (item.Protocol == VpnProtocol.AmneziaWG)
        {
            OpenAmneziaEditor(item.Name);
            return;
        }

        // A config that no longer exists ends the command without a message.
        var config = await _configRepository.LoadAsync(item.Name).ConfigureAwait(true);
        if (config is null) return;

        var all = await _configRepository.LoadAllAsync().ConfigureAwait(true);
        var existingNames = all.Select(c => c.Name).ToList();
        var logger = _serviceProvider.GetRequiredService<ILogger<ConfigEditorViewModel>>();
        var vm = new ConfigEditorViewModel(
            _configRepository,
            _vpnService,
            _serviceProvider.GetRequiredService<IGeoDataRepository>(),
            _serviceProvider.GetRequiredService<IGeoIpReader>(),
            _serviceProvider.GetRequiredService<IGeoSiteReader>(),
            logger,
            editTarget: config,
            existingNames);

        vm.Saved += OnEditorSaved;
        vm.TestConnectionRequested += OnEditorTestConnectionRequested;
        IsImportPopupOpen = false;
        EditProfileRequested?.Invoke(this, vm);
    }

    private bool CanOpenEditor(ProfileItem? item) => item is not null;

    /// <summary>
    /// Resolves the AmneziaWG repository, service and logger on each call, so this throws if
    /// AmneziaWG is not registered. existingNames covers every loaded profile of both protocols.
    /// </summary>
    private void OpenAmneziaEditor(string? existingName)
    {
        var repo = _serviceProvider.GetRequiredService<IAmneziaWgConfigRepository>();
        var awgService = _serviceProvider.GetRequiredService<IAmneziaWgService>();
        var logger = _serviceProvider.GetRequiredService<ILogger<AmneziaWgConfigEditorViewModel>>();

        var existingNames = _allProfileItems.Select(p => p.Name).ToList();

        AmneziaWgConfig? existing = null;
        if (existingName is not null)
        {
            // The existing config is awaited synchronously through GetAwaiter().GetResult(), so
            // the editor receives it at construction. A null name opens an empty editor for a new
            // profile.
            existing = repo.LoadAsync(existingName).GetAwaiter().GetResult();
        }

        var vm = new AmneziaWgConfigEditorViewModel(repo, awgService, logger, existing, existingNames);
        vm.Saved += OnAmneziaEditorSaved;
        vm.Cancelled += OnAmneziaEditorCancelled;
        IsImportPopupOpen = false;
        EditAmneziaProfileRequested?.Invoke(this, vm);
    }

    /// <summary>
    /// An async void event handler. The only awaited call is LoadProfilesAsync, which catches and
    /// logs its own failures.
    /// </summary>
    private async void OnAmneziaEditorSaved(object? sender, AmneziaWgConfig config)
    {
        if (sender is AmneziaWgConfigEditorViewModel vm)
            vm.Saved -= OnAmneziaEditorSaved;
        await LoadProfilesAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Detaches only the Cancelled handler; Saved stays attached until a save happens.
    /// </summary>
    private void OnAmneziaEditorCancelled(object? sender, EventArgs e)
    {
        if (sender is AmneziaWgConfigEditorViewModel vm)
            vm.Cancelled -= OnAmneziaEditorCancelled;
    }

    private async void OnEditorSaved(object? sender, TalleTia.Core.Models.VpnConfig config)
    {
        if (sender is ConfigEditorViewModel vm)
            vm.Saved -= OnEditorSaved;

        await LoadProfilesAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// "Save and test": the saved profile becomes the active one and connects the way the Connect
    /// button does, so the result shows here. Under a live tunnel neither step runs.
    /// </summary>
    private async void OnEditorTestConnectionRequested(object? sender, TalleTia.Core.Models.VpnConfig config)
    {
        if (sender is ConfigEditorViewModel vm)
            vm.TestConnectionRequested -= OnEditorTestConnectionRequested;

        // The profile is selected as TrustTunnel because this handler is attached only to
        // ConfigEditorViewModel instances. If selection is refused because a connection is active,
        // CanExecute below is false as well and nothing connects.
        await SelectProfileAsync(new ProfileItem(config.Name, config.Endpoint, false, VpnProtocol.TrustTunnel)).ConfigureAwait(true);
        // Goes through the command rather than calling ConnectAsync directly, so the CanConnect
        // rules apply just as they do for the Connect button.
        if (ConnectCommand.CanExecute(null))
            await ConnectCommand.ExecuteAsync(null).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanChangeProfileSelection))]
    private async Task ImportProfileAsync()
    {
        if (!CanChangeProfileSelection())
        {
            return;
        }

        // Only emptiness is checked here. Whether the text is a usable link is decided by
        // ParseDeeplinkAsync, whose null result shows a parse error.
        var url = (ImportUrl ?? "").Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            PopupError = Loc.Get("dashboard_error_url_required");
            return;
        }

        try
        {
            var result = await _deeplinkService.ParseDeeplinkAsync(url).ConfigureAwait(true);
            if (result is null)
            {
                PopupError = Loc.Get("dashboard_error_deeplink_parse");
                return;
            }

            // Stores the raw TOML under the preview's name as given, without the unique-name step
            // that the AmneziaWG import uses.
            await _configRepository.SaveRawAsync(result.Preview.Name, result.Toml).ConfigureAwait(true);
            IsImportPopupOpen = false;

            var current = _settingsService.Current;
            current.ActiveConfigPath = result.Preview.Name;
            // As with an AmneziaWG link, the protocol follows the profile, so it shows and connects.
            current.ActiveProtocol = VpnProtocol.TrustTunnel;
            await _settingsService.SaveAsync(current).ConfigureAwait(true);
            ActiveConfigName = result.Preview.Name;
            await LoadProfilesAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to import profile from deeplink");
            PopupError = ex.Message;
        }
    }

    private bool CanChangeProfileSelection() => CanChangeProfile;

    /// <summary>
    /// Prefers the live ActiveConfigName from tunnel state and falls back to the saved path. Always
    /// false when no connection is active.
    /// </summary>
    private bool IsActiveConnectionProfile(string name)
        => IsConnectionActive && string.Equals(ActiveConfigName ?? _settingsService.Current.ActiveConfigPath, name, StringComparison.Ordinal);

    private void OnDeeplinkReceived(object? sender, string uri)
    {
        // Routing is posted to the UI thread, and the async lambda runs fire-and-forget.
        Dispatcher.UIThread.Post(async () =>
        {
            // Routing is by case-insensitive prefix: the jalriren scheme imports a subscription,
            // the awg scheme imports an AmneziaWG profile, and anything else goes to the import
            // popup.
            if (uri.StartsWith("jalriren://", StringComparison.OrdinalIgnoreCase))
            {
                await ImportSubscriptionDeeplinkAsync(uri).ConfigureAwait(true);
                return;
            }
            if (uri.StartsWith("awg://", StringComparison.OrdinalIgnoreCase))
            {
                await ImportAmneziaWgDeeplinkAsync(uri).ConfigureAwait(true);
                return;
            }
            // Other links are not imported automatically; the popup opens prefilled and the user
            // still presses Import.
            ImportUrl = uri;
            IsImportPopupOpen = true;
        });
    }

    private async Task ImportAmneziaWgDeeplinkAsync(string uri)
    {
        try
        {
            // A null parse result and any later exception both show the invalid-import message;
            // for an exception, its text is appended.
            var config = _deeplinkService.ParseAmneziaWgDeeplink(uri);
            if (config is null)
            {
                ErrorMessage = Loc.Get("amneziawg_import_invalid");
                return;
            }

            // The user confirms the name and endpoint before anything is saved.
            var confirmed = await MessageBox.ShowConfirmAsync(
                Loc.Get("dashboard_import_popup_title"),
                $"{config.Name}\n\n{config.Endpoint}").ConfigureAwait(true);
            if (!confirmed) return;

            var awgRepo = _serviceProvider.GetRequiredService<IAmneziaWgConfigRepository>();
            var existing = await Task.Run(() => awgRepo.LoadAllAsync()).ConfigureAwait(true);
            var existingNames = existing.Select(c => c.Name).ToList();
            // Uniqueness is checked only against AmneziaWG names, and the record copy made with
            // with keeps every other field of the parsed config.
            var finalName = ConfigEditorViewModel.GenerateUniqueName(config.Name, existingNames);
            config = config with { Name = finalName };

            await awgRepo.SaveAsync(config).ConfigureAwait(true);

            // The imported profile becomes active and the protocol switches to AmneziaWG, so
            // Connect uses it.
            var current = _settingsService.Current;
            current.ActiveConfigPath = finalName;
            current.ActiveProtocol = VpnProtocol.AmneziaWG;
            await _settingsService.SaveAsync(current).ConfigureAwait(true);
            ActiveConfigName = finalName;
            await LoadProfilesAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to import AmneziaWG deeplink {Uri}", uri);
            ErrorMessage = Loc.Get("amneziawg_import_invalid") + ": " + ex.Message;
        }
    }

    public bool IsConnected => Status == VpnStatus.Connected;
    public bool IsConnecting => Status == VpnStatus.Connecting;
    public bool IsError => Status == VpnStatus.Error;
    public bool IsConnectionActive => Status is VpnStatus.Connecting or VpnStatus.Connected;
    /// <summary>
    /// Profile selection and import are locked while connecting or connected.
    /// </summary>
    public bool CanChangeProfile => !IsConnectionActive;
    public bool HasActiveConfig => !string.IsNullOrWhiteSpace(ActiveConfigName);

    public string ConnectLabel => Loc.Get("connect");
    public string DisconnectLabel => Loc.Get("disconnect");
    public string ForceStopLabel => Loc.Get("dashboard_force_stop");
    public string ForceStopTooltip => Loc.Get("dashboard_force_stop_hint");
    public string KeepConnectionAliveLabel => Loc.Get("dashboard_keep_alive");
    public string KeepConnectionAliveTooltip => Loc.Get("dashboard_keep_alive_hint");
    public string ForceStopConfirmTitle => Loc.Get("dashboard_force_stop_title");
    public string ForceStopConfirmMessage => Loc.Get("dashboard_force_stop_message");
    public string ForceStopConfirmLabel => Loc.Get("dashboard_force_stop_confirm");
    public string UploadedLabel => Loc.Get("dashboard_uploaded");
    public string DownloadedLabel => Loc.Get("dashboard_downloaded");
    public string SessionTimeLabel => Loc.Get("dashboard_session_time");
    public string UpdateAvailableLabel => Loc.Get("dashboard_update_available");

    /// <summary>
    /// Fire-and-forget saves; each helper skips unchanged values and logs its own failures.
    /// </summary>
    partial void OnIsKeepConnectionAliveChanged(bool value) => _ = SaveKeepConnectionAliveAsync(value);

    partial void OnProfilesPanelWidthChanged(double value) => _ = SaveProfilesPanelWidthAsync(value);

    /// <summary>
    /// Filtering works only on _allProfileItems, so changing the filter reads nothing from disk.
    /// </summary>
    partial void OnProfileProtocolFilterChanged(VpnProtocol? value) => ApplyProfileFilter();

    private async Task SaveKeepConnectionAliveAsync(bool value)
    {
        var settings = _settingsService.Current;
        // An unchanged value skips the disk write.
        if (settings.KeepConnectionAlive == value) return;
        settings.KeepConnectionAlive = value;
        try
        {
            await _settingsService.SaveAsync(settings).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save keep-alive setting");
        }
    }

    private async Task SaveProfilesPanelWidthAsync(double value)
    {
        // Widths outside 200 to 800 are not saved, although the property keeps them. Changes
        // smaller than one unit are ignored, so moving from 340 to 340.6 writes nothing while
        // 341.2 is saved.
        if (value < 200 || value > 800) return;
        var settings = _settingsService.Current;
        if (Math.Abs(settings.ProfilesPanelWidth - value) < 1) return;
        settings.ProfilesPanelWidth = value;
        try
        {
            await _settingsService.SaveAsync(settings).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save profiles panel width");
        }
    }

    /// <summary>
    /// Copies the snapshot into bound properties, re-queries the commands whose availability
    /// depends on Status, and drives the session timer. Connected starts the timer after an
    /// immediate refresh; any other status stops it and resets the text.
    /// </summary>
    private void ApplyState(VpnState state)
    {
        VpnState = state;
        Status = state.Status;
        ActiveConfigName = state.ActiveConfigName;
        ErrorMessage = state.ErrorMessage;
        BytesUploaded = state.BytesUploaded;
        BytesDownloaded = state.BytesDownloaded;

        // Connect and Disconnect are not listed in the Status attributes, so they are re-queried
        // here.
        ConnectCommand.NotifyCanExecuteChanged();
        DisconnectCommand.NotifyCanExecuteChanged();
        SelectProfileCommand.NotifyCanExecuteChanged();
        OpenImportPopupCommand.NotifyCanExecuteChanged();
        ImportProfileCommand.NotifyCanExecuteChanged();
        OpenEditorCommand.NotifyCanExecuteChanged();
        DeleteProfileCommand.NotifyCanExecuteChanged();

        if (state.Status == VpnStatus.Connected)
        {
            // Refreshed immediately, so the first second does not show the previous value.
            UpdateElapsedTime();
            if (!_elapsedTimer.IsEnabled)
                _elapsedTimer.Start();
        }
        else
        {
            if (_elapsedTimer.IsEnabled)
                _elapsedTimer.Stop();
            ElapsedTime = "00:00:00";
        }
    }

    private void UpdateElapsedTime()
    {
        // A snapshot without ConnectedAt shows zero time.
        if (VpnState.ConnectedAt is not DateTime connectedAt)
        {
            ElapsedTime = "00:00:00";
            return;
        }

        // ConnectedAt is compared with UTC now. A value in the future is clamped to zero instead
        // of showing a negative time.
        var elapsed = DateTime.UtcNow - connectedAt;
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        // Hours are total hours and do not wrap at 24. For example, 3725 seconds shows 01:02:05
        // and 90 hours 5 seconds shows 90:00:05, while 125 seconds takes the second branch and
        // shows 00:02:05.
        ElapsedTime = elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}"
            : $"00:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
    }

    /// <summary>
    /// Returns null both when nothing is selected and when loading fails, so the caller shows the
    /// same no-active-config message in either case.
    /// </summary>
    private async Task<TalleTia.Core.Models.VpnConfig?> LoadActiveConfigAsync()
    {
        var activeName = _settingsService.Current.ActiveConfigPath;
        if (string.IsNullOrWhiteSpace(activeName))
        {
            return null;
        }

        try
        {
            return await _configRepository.LoadAsync(activeName).ConfigureAwait(false);
        }
        catch (NotImplementedException)
        {
            // A repository that is not implemented is logged as a warning without the exception.
            _logger.LogWarning("ConfigRepository not implemented");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load active VPN config {Name}", activeName);
            return null;
        }
    }

    private async Task<TalleTia.Core.Models.AmneziaWgConfig?> LoadActiveAmneziaConfigAsync()
    {
        var activeName = _settingsService.Current.ActiveConfigPath;
        if (string.IsNullOrWhiteSpace(activeName))
        {
            return null;
        }

        try
        {
            // A missing registration throws inside the try and is logged, giving null.
            var awgRepo = _serviceProvider.GetRequiredService<IAmneziaWgConfigRepository>();
            return await Task.Run(() => awgRepo.LoadAsync(activeName)).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load active AmneziaWG config {Name}", activeName);
            return null;
        }
    }

    private void OnUpdateAvailable(object? sender, UpdateInfo info)
    {
        // Only ever sets the flag to true; nothing in this class clears it.
        Dispatcher.UIThread.Post(() => HasUpdate = true);
    }

    private void OnThemeApplied()
    {
        // Posted to the UI thread before raising the change for the bound status image.
        Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(StatusImageSource)));
    }

    /// <summary>
    /// Maps the status to an asset folder name and builds an avares URI into this assembly's
    /// resources, using the theme's enum name as the directory. Disconnected and any other unnamed
    /// status use disabled.
    /// </summary>
    private static string BuildStatusImageUri(AppTheme theme, VpnStatus status)
    {
        var statusFolder = status switch
        {
            VpnStatus.Connecting => "connecting",
            VpnStatus.Connected => "enabled",
            VpnStatus.Error => "error",
            _ => "disabled"
        };

        return $"avares://TalleTia.App/Assets/{theme}/{statusFolder}.png";
    }

    /// <summary>
    /// Removes every handler the constructor attached, including the one on the static
    /// Loc.LanguageChanged event, which would otherwise keep this instance reachable.
    /// </summary>
    public void Dispose()
    {
        _elapsedTimer.Stop();
        _stateSubscription.Dispose();
        _amneziaStateSubscription?.Dispose();
        _updateService.UpdateAvailable -= OnUpdateAvailable;
        _deeplinkService.DeeplinkReceived -= OnDeeplinkReceived;
        _themeService.Applied -= OnThemeApplied;
        Loc.LanguageChanged -= OnStatusLanguageChanged;
    }

    #region Localization (Tabs + Subscriptions)

    public string TabProfilesLabel => Loc.Get("dashboard_tab_profiles");
    public string TabSubscriptionsLabel => Loc.Get("dashboard_tab_subscriptions");
    public string NoSubscriptionsLabel => Loc.Get("dashboard_no_subscriptions");
    public string AddSubscriptionLabel => Loc.Get("dashboard_add_subscription");
    public string RefreshAllLabel => Loc.Get("dashboard_refresh_all");
    public string RefreshLabel => Loc.Get("dashboard_refresh");
    public string DeleteLabel => Loc.Get("delete");

    /// <summary>
    /// Raised from OnStatusLanguageChanged. The per-row subscription status texts are strings built
    /// earlier, so they change only on the next reload.
    /// </summary>
    private void RaiseSubscriptionLocalizationChanged()
    {
        OnPropertyChanged(nameof(TabProfilesLabel));
        OnPropertyChanged(nameof(TabSubscriptionsLabel));
        OnPropertyChanged(nameof(NoSubscriptionsLabel));
        OnPropertyChanged(nameof(AddSubscriptionLabel));
        OnPropertyChanged(nameof(RefreshAllLabel));
        OnPropertyChanged(nameof(RefreshLabel));
        OnPropertyChanged(nameof(DeleteLabel));

        OnPropertyChanged(nameof(SubscriptionPopupAddTitle));
        OnPropertyChanged(nameof(SubscriptionPopupEditTitle));
        OnPropertyChanged(nameof(SubscriptionPopupTitle));
        OnPropertyChanged(nameof(SubscriptionNameLabel));
        OnPropertyChanged(nameof(SubscriptionUrlLabel));
        OnPropertyChanged(nameof(SubscriptionLoginLabel));
        OnPropertyChanged(nameof(SubscriptionPasswordLabel));
        OnPropertyChanged(nameof(TlsPrefixLabel));
        OnPropertyChanged(nameof(TlsPrefixHintLabel));
        OnPropertyChanged(nameof(UnlockTlsPrefixLabel));
        OnPropertyChanged(nameof(SaveLabel));
    }

    private async Task ImportSubscriptionDeeplinkAsync(string uri)
    {
        try
        {
            // Parse failures and exceptions are reported through the profile import popup, which
            // is opened so that PopupError is visible.
            var parsed = _deeplinkService.ParseSubscriptionDeeplink(uri);
            if (parsed is null)
            {
                PopupError = Loc.Get("dashboard_error_deeplink_parse");
                IsImportPopupOpen = true;
                return;
            }

            // A missing name falls back to the API URL; the service id and token are the
            // credentials, and the prefix is the configured default.
            var subscription = new TalleTia.Core.Models.Subscription
            {
                Name = string.IsNullOrWhiteSpace(parsed.ServiceName) ? parsed.ApiUrl : parsed.ServiceName,
                Url = parsed.ApiUrl,
                Login = parsed.ServiceId,
                Password = parsed.ApiToken,
                TlsPrefix = _subscriptionsOptions.DefaultTlsPrefix ?? ""
            };

            // Nothing is saved unless the user confirms the name and URL.
            var confirmed = await MessageBox.ShowConfirmAsync(
                Loc.Get("dashboard_subscription_popup_add"),
                $"{subscription.Name}\n\n{subscription.Url}").ConfigureAwait(true);
            if (!confirmed) return;

            await _subscriptionRepository.SaveAsync(subscription).ConfigureAwait(true);
            // As in SaveSubscriptionAsync, the first refresh runs in the background and reloads
            // both lists when it ends.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _subscriptionService.RefreshAsync(subscription).ConfigureAwait(false);
                }
                finally
                {
                    await LoadSubscriptionsAsync().ConfigureAwait(false);
                    await LoadProfilesAsync().ConfigureAwait(false);
                }
            });
            await LoadSubscriptionsAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось импортировать подписку из deeplink");
            PopupError = ex.Message;
            IsImportPopupOpen = true;
        }
    }

    #endregion
}
