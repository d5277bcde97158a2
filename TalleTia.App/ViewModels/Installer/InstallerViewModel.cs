/*
 * Drives a step-by-step wizard that finds, downloads, installs and registers the binary for either
 * TrustTunnel or AmneziaWG. The order is Detection, then VersionSelect, Changelog, Downloading,
 * Installing and ServiceSetup. NextStepAsync is the only forward path: it runs the helper for the
 * current step and moves on only while ErrorMessage stays null. Calls go through ActiveInstaller,
 * chosen by SelectedProtocol. Each detected binary path is written to the settings entry and
 * service of the matching protocol. CurrentStep, IsBusy, ErrorMessage and _runCts are shared by
 * every step and command, and IsBusy decides which commands are enabled.
 */
using System.Runtime.CompilerServices;
using Avalonia.Threading;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.App.Services;
using TalleTia.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Text;

namespace TalleTia.App.ViewModels.Installer;

public sealed partial class InstallerViewModel : ViewModelBase
{
    private readonly IInstallerService _installerService;
    /// <summary>
    /// Receives the TrustTunnel binary path from SaveBinaryPathAsync. The AmneziaWG path goes to
    /// _amneziaWgService instead.
    /// </summary>
    private readonly ITrustTunnelService _vpnService;
    private readonly ISettingsService _settingsService;
    private readonly IStartupService _startupService;
    private readonly IAmneziaWgInstallerService _amneziaWgInstaller;
    private readonly IAmneziaWgService _amneziaWgService;
    private readonly ILogger<InstallerViewModel> _logger;
    /// <summary>
    /// Token source of the NextStepAsync run in progress, kept so Cancel can reach it; it is null
    /// when nothing is running.
    /// </summary>
    private CancellationTokenSource? _runCts;

    /// <summary>True while <see cref="SelectedProtocol"/> is TrustTunnel.</summary>
    public bool IsTrustTunnelMode => SelectedProtocol is VpnProtocol.TrustTunnel;

    /// <summary>True while <see cref="SelectedProtocol"/> is AmneziaWG.</summary>
    public bool IsAmneziaWgMode => SelectedProtocol is VpnProtocol.AmneziaWG;

    /// <summary>
    /// The protocols offered for selection. Changing the selection through SelectedProtocol
    /// restarts the wizard.
    /// </summary>
    public IReadOnlyList<VpnProtocol> AvailableProtocols { get; } =
        new[] { VpnProtocol.TrustTunnel, VpnProtocol.AmneziaWG };

    /// <summary>
    /// Besides raising change notifications for the mode flags and the protocol-specific detection
    /// texts, setting this runs OnSelectedProtocolChanged, which resets the wizard.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTrustTunnelMode))]
    [NotifyPropertyChangedFor(nameof(IsAmneziaWgMode))]
    [NotifyPropertyChangedFor(nameof(DetectionFoundLabel))]
    [NotifyPropertyChangedFor(nameof(DetectionNotFoundLabel))]
    [NotifyPropertyChangedFor(nameof(DetectionHintFound))]
    [NotifyPropertyChangedFor(nameof(DetectionHintMissing))]
    private VpnProtocol _selectedProtocol;

    /// <summary>
    /// Each change refreshes the step visibility flags, StepLabel and CanGoBack, and re-queries
    /// whether NextStepCommand and BackStepCommand can run, because both depend on the step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStepDetection))]
    [NotifyPropertyChangedFor(nameof(IsStepVersionSelect))]
    [NotifyPropertyChangedFor(nameof(IsStepChangelog))]
    [NotifyPropertyChangedFor(nameof(IsStepDownloading))]
    [NotifyPropertyChangedFor(nameof(IsStepInstalling))]
    [NotifyPropertyChangedFor(nameof(IsStepServiceSetup))]
    [NotifyPropertyChangedFor(nameof(StepLabel))]
    [NotifyPropertyChangedFor(nameof(CanGoBack))]
    [NotifyCanExecuteChangedFor(nameof(NextStepCommand))]
    [NotifyCanExecuteChangedFor(nameof(BackStepCommand))]
    private InstallerStep _currentStep;

    [ObservableProperty]
    private DetectionResult? _detectionResult;

    /// <summary>
    /// Re-queries Next, because VersionSelect and Changelog can only advance while a release is
    /// selected.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextStepCommand))]
    private ReleaseInfo? _selectedRelease;

    [ObservableProperty]
    private ObservableCollection<ReleaseInfo> _releases = new();

    /// <summary>
    /// Replaced by reports from the downloader, which are posted to the UI thread in
    /// RunDownloadAsync.
    /// </summary>
    [ObservableProperty]
    private DownloadProgress? _progress;

    [ObservableProperty]
    private string? _downloadedArchivePath;

    /// <summary>
    /// Defaults to true only on Windows, set in the constructor. ServiceSetup reads it only in
    /// TrustTunnel mode.
    /// </summary>
    [ObservableProperty]
    private bool _installAsService;

    /// <summary>
    /// Seeded from the stored settings, and written back together with AutoConnectOnStartup by
    /// SaveStartupOptionsAsync.
    /// </summary>
    [ObservableProperty]
    private bool _autoStart;

    [ObservableProperty]
    private bool _autoConnectOnStartup;

    /// <summary>
    /// Text built up line by line by AppendInstallLog during install. FinishAsync clears it.
    /// </summary>
    [ObservableProperty]
    private string _installLog = string.Empty;

    /// <summary>
    /// Gates all three commands. Next and Back are disabled while it is true, and Cancel is enabled
    /// only while it is true.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextStepCommand))]
    [NotifyCanExecuteChangedFor(nameof(BackStepCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private bool _isBusy;

    /// <summary>
    /// Doubles as the failure signal between steps: helpers set it instead of throwing, and
    /// NextStepAsync advances only when it is still null.
    /// </summary>
    [ObservableProperty]
    private string? _errorMessage;

    public InstallerViewModel(
        IInstallerService installerService,
        ITrustTunnelService vpnService,
        ISettingsService settingsService,
        IStartupService startupService,
        IAmneziaWgInstallerService amneziaWgInstaller,
        IAmneziaWgService amneziaWgService,
        ILogger<InstallerViewModel> logger)
    {
        _installerService = installerService;
        _vpnService = vpnService;
        _settingsService = settingsService;
        _startupService = startupService;
        _amneziaWgInstaller = amneziaWgInstaller;
        _amneziaWgService = amneziaWgService;
        _logger = logger;
        // The field is set directly, so no change notification fires during construction.
        _installAsService = OperatingSystem.IsWindows();
        _autoStart = _settingsService.Current.AutoStart;
        _autoConnectOnStartup = _settingsService.Current.AutoConnectOnStartup;
        HeaderKey = "nav_installer";
        Loc.LanguageChanged += OnLanguageChanged;
    }

    public string NextLabel => Loc.Get("installer_next");
    public string BackLabel => Loc.Get("installer_back");
    public string CancelLabel => Loc.Get("cancel");
    public string FinishLabel => Loc.Get("installer_finish");
    public string RetryLabel => Loc.Get("installer_retry");
    public string DetectionFoundLabel =>
        IsAmneziaWgMode ? Loc.Get("installer_detection_found_awg") : Loc.Get("installer_detection_found");
    /// <summary>
    /// The two installer services are reached through dynamic, so DetectAsync, GetReleasesAsync,
    /// DownloadAsync and InstallAsync are bound at runtime by name and arguments. A missing or
    /// mismatched member shows up as a runtime binder exception, not a compile error.
    /// </summary>
    private dynamic ActiveInstaller =>
        SelectedProtocol == VpnProtocol.AmneziaWG ? _amneziaWgInstaller : _installerService;
    public string DetectionNotFoundLabel =>
        IsAmneziaWgMode ? Loc.Get("installer_detection_not_found_awg") : Loc.Get("installer_detection_not_found");
    public string DetectionVersionLabel => Loc.Get("installer_detection_version");
    public string DetectionPathLabel => Loc.Get("installer_detection_path");
    public string DetectionHintFound =>
        IsAmneziaWgMode ? Loc.Get("installer_detection_hint_found_awg") : Loc.Get("installer_detection_hint_found");
    public string DetectionHintMissing =>
        IsAmneziaWgMode ? Loc.Get("installer_detection_hint_missing_awg") : Loc.Get("installer_detection_hint_missing");
    public string VersionSelectLabel => Loc.Get("installer_version_select");
    public string VersionSelectHelp => Loc.Get("installer_version_select_help");
    public string LatestBadge => Loc.Get("installer_latest_badge");
    public string DownloadTotalLabel => Loc.Get("installer_download_total");
    public string DownloadSpeedLabel => Loc.Get("installer_download_speed");
    public string ChangelogLabel => Loc.Get("installer_changelog");
    public string DownloadingLabel => Loc.Get("installer_downloading");
    public string InstallingLabel => Loc.Get("installer_installing");
    public string ServiceSetupLabel => Loc.Get("installer_service_setup");
    public string ServiceSetupHint =>
        OperatingSystem.IsWindows()
            ? Loc.Get("installer_service_setup_hint_windows")
            : Loc.Get("installer_service_setup_hint_linux");
    public string InstallAsServiceLabel =>
        OperatingSystem.IsWindows()
            ? Loc.Get("installer_install_windows_helper_service")
            : Loc.Get("installer_install_as_service");
    public string AutoStartLabel => Loc.Get("settings_autostart");
    public string AutoStartHintLabel => Loc.Get("settings_autostart_hint");
    public string AutoConnectOnStartupLabel => Loc.Get("settings_auto_connect_on_startup");
    public string AutoConnectOnStartupHintLabel => Loc.Get("settings_auto_connect_on_startup_hint");
    public string SuccessLabel => Loc.Get("installer_success");

    /// <summary>
    /// Localized heading for the current step. Any step not listed yields an empty string.
    /// </summary>
    public string StepLabel => CurrentStep switch
    {
        InstallerStep.Detection => Loc.Get("installer_step_detection"),
        InstallerStep.VersionSelect => Loc.Get("installer_step_version_select"),
        InstallerStep.Changelog => Loc.Get("installer_step_changelog"),
        InstallerStep.Downloading => Loc.Get("installer_step_downloading"),
        InstallerStep.Installing => Loc.Get("installer_step_installing"),
        InstallerStep.ServiceSetup => Loc.Get("installer_step_service"),
        _ => string.Empty
    };

    public bool IsStepDetection => CurrentStep == InstallerStep.Detection;
    public bool IsStepVersionSelect => CurrentStep == InstallerStep.VersionSelect;
    public bool IsStepChangelog => CurrentStep == InstallerStep.Changelog;
    public bool IsStepDownloading => CurrentStep == InstallerStep.Downloading;
    public bool IsStepInstalling => CurrentStep == InstallerStep.Installing;
    public bool IsStepServiceSetup => CurrentStep == InstallerStep.ServiceSetup;
    /// <summary>
    /// Only VersionSelect and Changelog can go back. The download, install and setup steps cannot
    /// be undone from here.
    /// </summary>
    public bool CanGoBack => CurrentStep is InstallerStep.VersionSelect or InstallerStep.Changelog;

    /// <summary>
    /// Entry point and retry path: the wizard returns to Detection with no error shown, then
    /// detection runs again with the caller's token.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        CurrentStep = InstallerStep.Detection;
        ErrorMessage = null;
        await RunDetectionAsync(ct).ConfigureAwait(true);
    }

    /// <summary>
    /// Every protocol switch discards releases and selection from the other protocol and starts
    /// detection without awaiting it. RunDetectionAsync catches its own exceptions, so the
    /// discarded task cannot surface a fault.
    /// </summary>
    partial void OnSelectedProtocolChanged(VpnProtocol value)
    {
        CurrentStep = InstallerStep.Detection;
        DetectionResult = null;
        Releases = new ObservableCollection<ReleaseInfo>();
        SelectedRelease = null;
        _ = RunDetectionAsync(CancellationToken.None);
    }

    /// <summary>
    /// Advances the wizard by one click. From Changelog a single click chains download and install,
    /// and lands on ServiceSetup if both succeed. From ServiceSetup the click finishes and returns
    /// to Detection.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteNext))]
    private async Task NextStepAsync()
    {
        ErrorMessage = null;
        // A fresh source for each run, published in _runCts so the Cancel command can cancel the
        // awaits below.
        var cts = new CancellationTokenSource();
        _runCts = cts;

        try
        {
            IsBusy = true;

            switch (CurrentStep)
            {
                case InstallerStep.Detection:
                    await LoadReleasesAsync(cts.Token).ConfigureAwait(true);
                    // LoadReleasesAsync reports failure only through ErrorMessage, so this check
                    // keeps the wizard on Detection after a failed fetch.
                    if (ErrorMessage == null)
                        CurrentStep = InstallerStep.VersionSelect;
                    break;

                case InstallerStep.VersionSelect:
                    CurrentStep = InstallerStep.Changelog;
                    break;

                case InstallerStep.Changelog:
                    // The step is set before the download starts, so the progress view is shown
                    // while it runs. On failure the step stays at Downloading or Installing.
                    CurrentStep = InstallerStep.Downloading;
                    await RunDownloadAsync(cts.Token).ConfigureAwait(true);
                    if (ErrorMessage == null)
                    {
                        CurrentStep = InstallerStep.Installing;
                        await RunInstallAsync(cts.Token).ConfigureAwait(true);
                        if (ErrorMessage == null)
                            CurrentStep = InstallerStep.ServiceSetup;
                    }
                    break;

                case InstallerStep.ServiceSetup:
                    await RunServiceSetupAsync(cts.Token).ConfigureAwait(true);
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Installer step cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Installer step {Step} failed", CurrentStep);
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
            // Clears the shared field only if it still holds this run's source, so a newer run's
            // source is never dropped. The local source is disposed either way.
            if (ReferenceEquals(_runCts, cts)) _runCts = null;
            cts.Dispose();
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteBack))]
    private void BackStep()
    {
        ErrorMessage = null;
        // Moves one step back from VersionSelect or Changelog. Other steps are left unchanged,
        // which matches CanGoBack.
        CurrentStep = CurrentStep switch
        {
            InstallerStep.VersionSelect => InstallerStep.Detection,
            InstallerStep.Changelog => InstallerStep.VersionSelect,
            _ => CurrentStep
        };
    }

    [RelayCommand(CanExecute = nameof(CanExecuteCancel))]
    private void Cancel()
    {
        // Cancel can throw ObjectDisposedException if the source has already been disposed, so any
        // exception is swallowed.
        try { _runCts?.Cancel(); } catch { /* ignore */ }
    }

    [RelayCommand]
    private async Task RetryDetectionAsync()
    {
        await InitializeAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task FinishAsync()
    {
        // Re-detects without a cancellation token. The path is stored only when a binary is found
        // with a non-blank path. Otherwise DetectionResult keeps its earlier value.
        var result = await ActiveInstaller.DetectAsync().ConfigureAwait(true);
        if (result.Found && !string.IsNullOrWhiteSpace(result.Path))
        {
            await SaveBinaryPathAsync(result.Path, CancellationToken.None).ConfigureAwait(true);
            DetectionResult = result;
        }

        // Returns to the first step and clears per-run state. Releases is kept.
        CurrentStep = InstallerStep.Detection;
        SelectedRelease = null;
        DownloadedArchivePath = null;
        InstallLog = string.Empty;
        Progress = null;
    }

    /// <summary>
    /// Downloading and Installing fall under the default arm, so Next stays disabled there even
    /// when the wizard is idle.
    /// </summary>
    private bool CanExecuteNext() => !IsBusy && CurrentStep switch
    {
        InstallerStep.Detection => true,
        InstallerStep.VersionSelect => SelectedRelease is not null,
        InstallerStep.Changelog => SelectedRelease is not null,
        InstallerStep.ServiceSetup => true,
        _ => false
    };

    private bool CanExecuteBack() => CanGoBack && !IsBusy;
    private bool CanExecuteCancel() => IsBusy;

    /// <summary>
    /// Holds IsBusy for the whole detection, so Next and Back cannot start a run meanwhile.
    /// </summary>
    private async Task RunDetectionAsync(CancellationToken ct)
    {
        IsBusy = true;
        // The protocol is captured before the await so the result can be compared against the
        // current selection afterwards.
        var protocol = SelectedProtocol;
        try
        {
            DetectionResult result = await ActiveInstaller.DetectAsync(ct).ConfigureAwait(true);
            // A detection started for the previous protocol is dropped, so its path never lands in
            // the other protocol's setting.
            if (protocol != SelectedProtocol) return;
            DetectionResult = result;
            if (DetectionResult.Found && !string.IsNullOrWhiteSpace(DetectionResult.Path))
            {
                // The path is saved only when detection found a binary with a non-blank path. A
                // miss leaves the stored path unchanged.
                await SaveBinaryPathAsync(DetectionResult.Path!, ct).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Detection failed");
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Runs inside NextStepAsync, which already holds IsBusy and the token source, so this method
    /// does not set either.
    /// </summary>
    private async Task LoadReleasesAsync(CancellationToken ct)
    {
        try
        {
            var list = await ActiveInstaller.GetReleasesAsync(ct).ConfigureAwait(true);
            Releases = new ObservableCollection<ReleaseInfo>(list);
            // Prefers the release flagged IsLatest, otherwise the first one. With an empty list
            // the selection is null, so Next stays disabled on VersionSelect.
            SelectedRelease = Releases.FirstOrDefault(r => r.IsLatest) ?? Releases.FirstOrDefault();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fetch releases");
            // A failed fetch is turned into a localized message. The exception is not rethrown.
            ErrorMessage = Loc.Get("installer_releases_failed") + ": " + ex.Message;
        }
    }

    private async Task RunDownloadAsync(CancellationToken ct)
    {
        if (SelectedRelease is null)
        {
            ErrorMessage = Loc.Get("installer_no_release_selected");
            return;
        }

        // Resets the progress display before the first report arrives.
        Progress = new DownloadProgress(0, null, 0);
        // Progress<T> may invoke its callback off the UI thread, so each report is posted to the
        // Avalonia UI dispatcher before the bound property is set.
        var progress = new Progress<DownloadProgress>(p =>
            Dispatcher.UIThread.Post(() => Progress = p));

        // The returned archive path feeds RunInstallAsync. A blank result stops the install step
        // with an error.
        DownloadedArchivePath = await ActiveInstaller.DownloadAsync(SelectedRelease, progress, ct).ConfigureAwait(true);
        _logger.LogInformation("Release downloaded to {Path}", DownloadedArchivePath);
    }

    private async Task RunInstallAsync(CancellationToken ct)
    {
        // Guards against a blank archive path; the step then fails with a localized message and no
        // install call.
        if (string.IsNullOrWhiteSpace(DownloadedArchivePath))
        {
            ErrorMessage = Loc.Get("installer_no_archive");
            return;
        }

        AppendInstallLog(Loc.Get("installer_log_start"));
        // The localized template is filled with the archive path using string.Format.
        AppendInstallLog(string.Format(Loc.Get("installer_log_archive"), DownloadedArchivePath));
        await ActiveInstaller.InstallAsync(DownloadedArchivePath, ct).ConfigureAwait(true);
        AppendInstallLog(Loc.Get("installer_log_done"));

        // Detection runs again after install, so the displayed result and the saved binary path
        // reflect the newly installed files.
        DetectionResult = await ActiveInstaller.DetectAsync(ct).ConfigureAwait(true);
        if (DetectionResult.Found && !string.IsNullOrWhiteSpace(DetectionResult.Path))
        {
            await SaveBinaryPathAsync(DetectionResult.Path!, ct).ConfigureAwait(true);
            AppendInstallLog(string.Format(Loc.Get("installer_log_binary"), DetectionResult.Path));
            // The version line is logged only when detection reported a non-blank version.
            if (!string.IsNullOrWhiteSpace(DetectionResult.Version))
            {
                AppendInstallLog(string.Format(Loc.Get("installer_log_version"), DetectionResult.Version));
            }
        }
    }

    private async Task RunServiceSetupAsync(CancellationToken ct)
    {
        // Startup options are saved before any service work, so they persist even if service
        // installation fails or returns early.
        await SaveStartupOptionsAsync(ct).ConfigureAwait(true);

        // Service registration is done only for TrustTunnel. AmneziaWG skips straight to
        // finishing.
        if (InstallAsService && IsTrustTunnelMode)
        {
            if (OperatingSystem.IsWindows())
            {
                await _installerService.InstallVpnHelperAsync(ct).ConfigureAwait(true);
            }
            else
            {
                // Off Windows, the service needs the active config path. Without one the method
                // returns before FinishAsync, so the wizard stays on ServiceSetup and shows an
                // error.
                var configPath = _settingsService.Current.ActiveConfigPath;
                if (string.IsNullOrWhiteSpace(configPath))
                {
                    ErrorMessage = Loc.Get("installer_service_no_config");
                    return;
                }

                await _installerService.InstallServiceAsync(configPath, ct).ConfigureAwait(true);
            }
        }

        // Re-detects, stores the path and resets the wizard to Detection.
        await FinishAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Edits the shared settings object in place and saves it once. The selected protocol is added
    /// to InstalledProtocols only if it is not already listed, so repeated runs add no duplicates.
    /// </summary>
    private async Task SaveStartupOptionsAsync(CancellationToken ct)
    {
        var settings = _settingsService.Current;
        settings.AutoStart = AutoStart;
        settings.AutoConnectOnStartup = AutoConnectOnStartup;
        if (!settings.InstalledProtocols.Contains(SelectedProtocol))
            settings.InstalledProtocols.Add(SelectedProtocol);
        // The OS auto-start setting is applied before saving. If that call throws, nothing is
        // saved.
        await _startupService.SetAutoStartEnabledAsync(AutoStart, ct).ConfigureAwait(true);
        await _settingsService.SaveAsync(settings, ct).ConfigureAwait(true);
    }

    /// <summary>
    /// Writes to settings only when the path actually changed, avoiding a save on every detection.
    /// The service's BinaryPath is still set every time.
    /// </summary>
    private async Task SaveBinaryPathAsync(string path, CancellationToken ct)
    {
        var settings = _settingsService.Current;
        if (IsAmneziaWgMode)
        {
            // WHY: AmneziaWG keeps its own binary path separate from TrustTunnel — persisting
            // its location through BinaryPath would point the TrustTunnel service at it.
            if (settings.AmneziaWgBinaryPath != path)
            {
                settings.AmneziaWgBinaryPath = path;
                await _settingsService.SaveAsync(settings, ct).ConfigureAwait(true);
            }
            _amneziaWgService.BinaryPath = path;
            return;
        }

        if (settings.BinaryPath != path)
        {
            settings.BinaryPath = path;
            await _settingsService.SaveAsync(settings, ct).ConfigureAwait(true);
        }
        _vpnService.BinaryPath = path;
    }

    /// <summary>
    /// Appends one line to the log with a newline separator. The first line goes in without a
    /// separator; for example, appending "A" and then "B" gives "A", Environment.NewLine, "B".
    /// </summary>
    private void AppendInstallLog(string line)
    {
        if (InstallLog.Length == 0)
        {
            InstallLog = line;
            return;
        }
        // A new string is assigned each time, rather than the old one being changed, so the
        // property raises a change notification.
        InstallLog = new StringBuilder(InstallLog).AppendLine().Append(line).ToString();
    }

    /// <summary>
    /// The labels are computed from Loc on every read and are not stored. Raising a change for each
    /// name makes bound views read them again in the new language.
    /// </summary>
    private void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(NextLabel));
        OnPropertyChanged(nameof(BackLabel));
        OnPropertyChanged(nameof(CancelLabel));
        OnPropertyChanged(nameof(FinishLabel));
        OnPropertyChanged(nameof(RetryLabel));
        OnPropertyChanged(nameof(DetectionFoundLabel));
        OnPropertyChanged(nameof(DetectionNotFoundLabel));
        OnPropertyChanged(nameof(DetectionVersionLabel));
        OnPropertyChanged(nameof(DetectionPathLabel));
        OnPropertyChanged(nameof(DetectionHintFound));
        OnPropertyChanged(nameof(DetectionHintMissing));
        OnPropertyChanged(nameof(VersionSelectLabel));
        OnPropertyChanged(nameof(VersionSelectHelp));
        OnPropertyChanged(nameof(LatestBadge));
        OnPropertyChanged(nameof(DownloadTotalLabel));
        OnPropertyChanged(nameof(DownloadSpeedLabel));
        OnPropertyChanged(nameof(ChangelogLabel));
        OnPropertyChanged(nameof(DownloadingLabel));
        OnPropertyChanged(nameof(InstallingLabel));
        OnPropertyChanged(nameof(ServiceSetupLabel));
        OnPropertyChanged(nameof(ServiceSetupHint));
        OnPropertyChanged(nameof(InstallAsServiceLabel));
        OnPropertyChanged(nameof(AutoStartLabel));
        OnPropertyChanged(nameof(AutoStartHintLabel));
        OnPropertyChanged(nameof(AutoConnectOnStartupLabel));
        OnPropertyChanged(nameof(AutoConnectOnStartupHintLabel));
        OnPropertyChanged(nameof(SuccessLabel));
        OnPropertyChanged(nameof(StepLabel));
    }
}
