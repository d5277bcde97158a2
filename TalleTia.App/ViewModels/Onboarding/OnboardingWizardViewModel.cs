/*
 * Drives a four-step first-run wizard (welcome, theme, CLI, finish) whose view binds to the
 * observable properties and relay commands declared here. CurrentStep is the central state: Next,
 * Back and SkipCli move it, and Next is gated by SelectedTheme on the theme step and by
 * CliDetected on the CLI step. Language and theme picks are written at once into the shared
 * settings object from _settingsService.Current and saved. Entering the CLI step runs CLI
 * detection and then AmneziaWG detection, which push found paths into settings and into the
 * matching services. Leaving Finish saves OnboardingCompleted and the installed-protocol list,
 * then raises Completed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalleTia.App.Services;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace TalleTia.App.ViewModels.Onboarding;

/// <summary>
/// 4-step first-launch wizard: welcome, theme selection, CLI detection/install, finish.
/// Exposes a <see cref="Completed"/> event that fires once the wizard is done.
/// </summary>
public sealed partial class OnboardingWizardViewModel : ViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly ThemeService _themeService;
    private readonly LocalizationService _localizationService;
    private readonly IInstallerService _installerService;
    private readonly ITrustTunnelService _vpnService;
    private readonly IAmneziaWgInstallerService _amneziaWgInstaller;
    private readonly IAmneziaWgService _amneziaWgService;
    private readonly ILogger<OnboardingWizardViewModel> _logger;

    /// <summary>Fires once the wizard finishes and its settings have been saved.</summary>
    public event Action? Completed;

    /// <summary>
    /// Derived flags for the language toggle; the NotifyPropertyChangedFor on _language refreshes
    /// them whenever Language changes.
    /// </summary>
    public bool IsLangRu => Language == "ru";
    public bool IsLangEn => Language == "en";

    /// <summary>Currently selected language during onboarding ("ru" or "en").</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLangRu), nameof(IsLangEn))]
    private string _language = "ru";

    public OnboardingWizardViewModel(
        ISettingsService settingsService,
        ThemeService themeService,
        LocalizationService localizationService,
        IInstallerService installerService,
        ITrustTunnelService vpnService,
        IAmneziaWgInstallerService amneziaWgInstaller,
        IAmneziaWgService amneziaWgService,
        ILogger<OnboardingWizardViewModel> logger)
    {
        _settingsService = settingsService;
        _themeService = themeService;
        _localizationService = localizationService;
        _installerService = installerService;
        _vpnService = vpnService;
        _amneziaWgInstaller = amneziaWgInstaller;
        _amneziaWgService = amneziaWgService;
        _logger = logger;

        // Assigns the backing field directly, so no change notification is raised during
        // construction; a null saved language falls back to "ru".
        _language = _settingsService.Current.Language ?? "ru";

        HeaderKey = "onboarding_header";
        // Lets the Loc-backed string properties refresh through OnLanguageChanged when the active
        // language switches.
        Loc.LanguageChanged += OnLanguageChanged;
    }

    /// <summary>
    /// Changing the step refreshes the visibility, progress and BackVisible flags and re-queries
    /// both command guards. StepOfLabel is not in this list, so each step change raises it by hand.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStepWelcome), nameof(IsStepTheme), nameof(IsStepCli), nameof(IsStepFinish))]
    [NotifyPropertyChangedFor(nameof(ProgressStep1Active), nameof(ProgressStep2Active), nameof(ProgressStep3Active), nameof(ProgressStep4Active))]
    [NotifyPropertyChangedFor(nameof(BackVisible))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand), nameof(BackCommand))]
    private OnboardingStep _currentStep = OnboardingStep.Welcome;

    /// <summary>
    /// Stays null until PickThemeAsync parses a theme name; while null, Next is disabled on the
    /// theme step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPrincessSelected), nameof(IsDemonessSelected))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private AppTheme? _selectedTheme;

    [ObservableProperty]
    private DetectionResult? _detection;

    /// <summary>
    /// Set only by DetectCliAsync; true requires both a found result and a non-blank path, and it
    /// is what enables Next on the CLI step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCliReady))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private bool _cliDetected;

    [ObservableProperty]
    private bool _isCliBusy;

    [ObservableProperty]
    private string? _cliStatusMessage;

    [ObservableProperty]
    private double _cliProgress;

    [ObservableProperty]
    private string? _cliError;

    [ObservableProperty]
    private bool _amneziaWgDetected;

    [ObservableProperty]
    private string? _amneziaWgStatusMessage;

    [ObservableProperty]
    private bool _isAmneziaWgBusy;

    /// <summary>
    /// Defaults to true, so CompleteAsync lists AmneziaWG as installed even when it was not
    /// detected unless the user clears this.
    /// </summary>
    [ObservableProperty]
    private bool _installAmneziaWg = true;

    /// <summary>
    /// Holds the token source of the latest install run; within this class it is cancelled only
    /// when another install starts.
    /// </summary>
    private CancellationTokenSource? _cliCts;

    // ==================== Step visibility ====================
    public bool IsStepWelcome => CurrentStep == OnboardingStep.Welcome;
    public bool IsStepTheme => CurrentStep == OnboardingStep.ThemeSelect;
    public bool IsStepCli => CurrentStep == OnboardingStep.CliInstall;
    public bool IsStepFinish => CurrentStep == OnboardingStep.Finish;
    public bool IsPrincessSelected => SelectedTheme == AppTheme.SleepyPrincess;
    public bool IsDemonessSelected => SelectedTheme == AppTheme.DemonesEngineer;
    public bool IsCliReady => CliDetected;
    public bool BackVisible => CurrentStep != OnboardingStep.Welcome && CurrentStep != OnboardingStep.Finish;

    /// <summary>
    /// These comparisons depend on the enum ordering Welcome &lt; ThemeSelect &lt; CliInstall &lt;
    /// Finish; at CliInstall, steps 1 to 3 are active and step 4 is not.
    /// </summary>
    public bool ProgressStep1Active => CurrentStep >= OnboardingStep.Welcome;
    public bool ProgressStep2Active => CurrentStep >= OnboardingStep.ThemeSelect;
    public bool ProgressStep3Active => CurrentStep >= OnboardingStep.CliInstall;
    public bool ProgressStep4Active => CurrentStep >= OnboardingStep.Finish;

    // ==================== Localized strings ====================
    public string WelcomeTitle => Loc.Get("onboarding_welcome_title");
    public string WelcomeSubtitle => Loc.Get("onboarding_welcome_subtitle");
    public string WelcomeBody => Loc.Get("onboarding_welcome_body");

    public string ThemeTitle => Loc.Get("onboarding_theme_title");
    public string ThemeSubtitle => Loc.Get("onboarding_theme_subtitle");
    public string ThemePrincessName => Loc.Get("onboarding_theme_princess");
    public string ThemePrincessDesc => Loc.Get("onboarding_theme_princess_desc");
    public string ThemeDemonessName => Loc.Get("onboarding_theme_demoness");
    public string ThemeDemonessDesc => Loc.Get("onboarding_theme_demoness_desc");

    public string CliTitle => Loc.Get("onboarding_cli_title");
    public string CliSubtitle => Loc.Get("onboarding_cli_subtitle");
    public string CliDetectedLabel => Loc.Get("onboarding_cli_detected");
    public string CliMissingLabel => Loc.Get("onboarding_cli_missing");
    public string CliInstallLabel => Loc.Get("onboarding_cli_install");
    public string CliRedetectLabel => Loc.Get("onboarding_cli_redetect");
    public string CliSkipLabel => Loc.Get("onboarding_cli_skip");

    public string FinishTitle => Loc.Get("onboarding_finish_title");
    public string FinishBody => Loc.Get("onboarding_finish_body");
    public string FinishActionLabel => Loc.Get("onboarding_finish_action");

    public string NextLabel => Loc.Get("onboarding_next");
    public string BackLabel => Loc.Get("onboarding_back");
    /// <summary>
    /// Formats the localized template with a 1-based step and a fixed total of 4; if ThemeSelect
    /// has the value 1, the arguments are 2 and 4.
    /// </summary>
    public string StepOfLabel => string.Format(Loc.Get("onboarding_step_of"), (int)CurrentStep + 1, 4);
    public string LanguageLabel => Loc.Get("onboarding_language");

    // ==================== Navigation ====================

    [RelayCommand(CanExecute = nameof(CanExecuteNext))]
    private async Task NextAsync()
    {
        // Entering the CLI step starts detection right away, and the Finish step completes the
        // wizard without changing CurrentStep.
        switch (CurrentStep)
        {
            case OnboardingStep.Welcome:
                CurrentStep = OnboardingStep.ThemeSelect;
                break;
            case OnboardingStep.ThemeSelect:
                CurrentStep = OnboardingStep.CliInstall;
                // The step is switched before awaiting detection, so the CLI page is already shown
                // with its busy state while detection runs.
                await DetectCliAsync().ConfigureAwait(true);
                break;
            case OnboardingStep.CliInstall:
                CurrentStep = OnboardingStep.Finish;
                break;
            case OnboardingStep.Finish:
                await CompleteAsync().ConfigureAwait(true);
                break;
        }
        // Raised here because StepOfLabel is computed from CurrentStep but is not among its
        // generated notifications.
        OnPropertyChanged(nameof(StepOfLabel));
    }

    [RelayCommand(CanExecute = nameof(CanExecuteBack))]
    private void Back()
    {
        // Welcome and Finish map to themselves; the Back guard already disables the command on
        // those steps.
        CurrentStep = CurrentStep switch
        {
            OnboardingStep.ThemeSelect => OnboardingStep.Welcome,
            OnboardingStep.CliInstall => OnboardingStep.ThemeSelect,
            _ => CurrentStep,
        };
        OnPropertyChanged(nameof(StepOfLabel));
    }

    [RelayCommand]
    private async Task PickLanguageAsync(string? code)
    {
        // Only "ru" and "en" are accepted; blank, unknown or unchanged codes return before
        // anything is applied or saved.
        if (string.IsNullOrWhiteSpace(code)) return;
        if (code != "ru" && code != "en") return;
        if (Language == code) return;
        Language = code;
        // Language updates the IsLang flags, while the localization service switches the strings
        // the Loc-backed properties read.
        _localizationService.SetLanguage(code);
        var s = _settingsService.Current;
        s.Language = code;
        // A failed save is only logged; the chosen language stays applied for this session.
        try { await _settingsService.SaveAsync(s).ConfigureAwait(true); }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to save language choice during onboarding"); }
    }

    [RelayCommand]
    private async Task PickThemeAsync(string? themeName)
    {
        // Enum.TryParse is case-sensitive here, so the command parameter must match a member name
        // exactly; null or unknown names change nothing.
        if (!Enum.TryParse<AppTheme>(themeName, out var theme)) return;
        SelectedTheme = theme;

        // Apply immediately so the preview shows the chosen flavour.
        var mode = theme == AppTheme.SleepyPrincess ? AppThemeMode.Light : AppThemeMode.Dark;
        _themeService.Apply(mode, theme);

        // Persist as we go — the wizard's completion flag is the last write,
        // but showing theme selection live should survive a mid-wizard crash.
        var s = _settingsService.Current;
        s.Theme = theme;
        s.ThemeMode = mode;
        try { await _settingsService.SaveAsync(s).ConfigureAwait(true); }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to save selected theme during onboarding"); }
    }

    // ==================== CLI detection + install ====================

    [RelayCommand]
    private async Task DetectCliAsync()
    {
        // Clears any earlier error and shows the busy status before the detector is awaited.
        CliError = null;
        IsCliBusy = true;
        CliStatusMessage = Loc.Get("onboarding_cli_detecting");

        try
        {
            var detection = await _installerService.DetectAsync().ConfigureAwait(true);
            Detection = detection;
            CliDetected = detection.Found && !string.IsNullOrWhiteSpace(detection.Path);

            if (CliDetected)
            {
                var s = _settingsService.Current;
                // Settings are saved only when the detected path differs from the stored one,
                // which avoids a write on every re-detection.
                if (s.BinaryPath != detection.Path)
                {
                    s.BinaryPath = detection.Path;
                    await _settingsService.SaveAsync(s).ConfigureAwait(true);
                }
                // The VPN service gets the path on every successful detection, even when settings
                // were unchanged.
                _vpnService.BinaryPath = Detection.Path!;
                // A missing version is shown as "?", followed by the detected path.
                CliStatusMessage = string.Format(Loc.Get("onboarding_cli_detected_fmt"), Detection.Version ?? "?", Detection.Path);
            }
            else
            {
                CliStatusMessage = Loc.Get("onboarding_cli_missing");
            }

            // Also detect AmneziaWG during the CLI step
            await DetectAmneziaWgAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Reached when CLI detection or the settings save throws, in which case the AmneziaWG
            // detection is skipped. Errors inside AmneziaWG detection are caught there and never
            // reach this handler.
            _logger.LogError(ex, "CLI detection failed");
            CliError = ex.Message;
        }
        finally
        {
            // Also runs when InstallCliAsync awaits this method, so the busy flag drops before
            // that install's own finally block.
            IsCliBusy = false;
        }
    }

    [RelayCommand]
    private async Task InstallCliAsync()
    {
        CliError = null;
        IsCliBusy = true;
        CliProgress = 0;
        // Cancels the token of any earlier install still running before a fresh source replaces
        // it.
        _cliCts?.Cancel();
        _cliCts = new CancellationTokenSource();
        var ct = _cliCts.Token;

        try
        {
            CliStatusMessage = Loc.Get("onboarding_cli_fetch_releases");
            var releases = await _installerService.GetReleasesAsync(ct).ConfigureAwait(true);
            // Prefers the release flagged IsLatest and otherwise takes the first one; an empty
            // list sets an error, and finally still clears the busy flag.
            var release = releases.FirstOrDefault(r => r.IsLatest) ?? releases.FirstOrDefault();
            if (release is null)
            {
                CliError = Loc.Get("onboarding_cli_no_releases");
                return;
            }

            CliStatusMessage = string.Format(Loc.Get("onboarding_cli_downloading_fmt"), release.TagName);
            // Progress<T> posts callbacks to the context it was created on, so CliProgress is set
            // from the UI context. Reports without a percentage leave the last value in place.
            var progress = new Progress<DownloadProgress>(p =>
            {
                if (p.ProgressPercent is { } percent)
                    CliProgress = percent;
            });

            var filePath = await _installerService.DownloadAsync(release, progress, ct).ConfigureAwait(true);

            CliStatusMessage = Loc.Get("onboarding_cli_installing");
            // Forced to 100 because the install step reports no progress of its own.
            CliProgress = 100;
            // After installing, DetectCliAsync is awaited to find the new binary and store its
            // path.
            await _installerService.InstallAsync(filePath, ct).ConfigureAwait(true);

            // Re-detect to pick up the freshly installed binary
            await DetectCliAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is shown as a status message rather than as CliError.
            CliStatusMessage = Loc.Get("onboarding_cli_cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CLI install failed during onboarding");
            CliError = ex.Message;
        }
        finally
        {
            IsCliBusy = false;
        }
    }

    [RelayCommand]
    private void SkipCli()
    {
        // Only the CLI step can be skipped; Next stays disabled there until the CLI is detected.
        if (CurrentStep != OnboardingStep.CliInstall) return;
        // CliDetected is left untouched, so CompleteAsync decides the protocol list from the
        // AmneziaWG flags.
        CurrentStep = OnboardingStep.Finish;
        OnPropertyChanged(nameof(StepOfLabel));
    }

    // ==================== Guards ====================

    /// <summary>
    /// Theme selection needs a picked theme and the CLI step a detected CLI (SkipCli leaves it
    /// otherwise). Every other step, Finish included, can always go on.
    /// </summary>
    private bool CanExecuteNext() => CurrentStep switch
    {
        OnboardingStep.ThemeSelect => SelectedTheme is not null,
        OnboardingStep.CliInstall => CliDetected,
        _ => true,
    };

    /// <summary>
    /// Mirrors BackVisible, so Back is disabled on the welcome and finish steps.
    /// </summary>
    private bool CanExecuteBack() => BackVisible;

    // ==================== Completion ====================

    private async Task CompleteAsync()
    {
        var s = _settingsService.Current;
        s.OnboardingCompleted = true;

        // Mark which protocols are installed based on user choices
        s.InstalledProtocols = [];
        if (CliDetected)
            s.InstalledProtocols.Add(VpnProtocol.TrustTunnel);
        // Worked cases: CLI skipped, AmneziaWG not found and InstallAmneziaWg true gives
        // [AmneziaWG]; all three false gives [TrustTunnel] through the fallback below.
        if (AmneziaWgDetected || InstallAmneziaWg)
            s.InstalledProtocols.Add(VpnProtocol.AmneziaWG);
        if (s.InstalledProtocols.Count == 0)
            s.InstalledProtocols.Add(VpnProtocol.TrustTunnel);

        try
        {
            await _settingsService.SaveAsync(s).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A failed save is only logged; the OnboardingCompleted flag set above stays only in
            // memory.
            _logger.LogWarning(ex, "Failed to persist OnboardingCompleted flag — tour will reshow on next launch");
        }

        // Raised whether or not the save succeeded, so the wizard closes either way.
        Completed?.Invoke();
    }

    // ==================== AmneziaWG detection ====================

    [RelayCommand]
    private async Task DetectAmneziaWgAsync()
    {
        // Uses literal status texts rather than Loc keys, so these messages do not follow Language
        // changes. Failures only reach the status text, never CliError, so they cannot block Next.
        IsAmneziaWgBusy = true;
        AmneziaWgStatusMessage = "Поиск awg-quick…";
        try
        {
            var detection = await _amneziaWgInstaller.DetectAsync().ConfigureAwait(true);
            AmneziaWgDetected = detection.Found && !string.IsNullOrWhiteSpace(detection.Path);
            if (AmneziaWgDetected)
            {
                var s = _settingsService.Current;
                // Saves only when the stored AmneziaWG path differs, mirroring the CLI branch.
                if (s.AmneziaWgBinaryPath != detection.Path)
                {
                    s.AmneziaWgBinaryPath = detection.Path;
                    await _settingsService.SaveAsync(s).ConfigureAwait(true);
                }
                // Keeps the AmneziaWG service on the detected path, whether or not settings needed
                // a write.
                _amneziaWgService.BinaryPath = detection.Path!;
                AmneziaWgStatusMessage = $"Найден: {detection.Version ?? "?"} ({detection.Path})";
            }
            else
            {
                AmneziaWgStatusMessage = "AmneziaWG не найден — можно установить позже";
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AmneziaWG detection failed");
            AmneziaWgStatusMessage = "Ошибка: " + ex.Message;
        }
        finally
        {
            IsAmneziaWgBusy = false;
        }
    }

    /// <summary>
    /// Raises a change for each Loc-backed property; a new localized property must be added here or
    /// it will keep its old text. Stored messages such as CliStatusMessage are not rebuilt.
    /// </summary>
    private void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(WelcomeTitle));
        OnPropertyChanged(nameof(WelcomeSubtitle));
        OnPropertyChanged(nameof(WelcomeBody));
        OnPropertyChanged(nameof(ThemeTitle));
        OnPropertyChanged(nameof(ThemeSubtitle));
        OnPropertyChanged(nameof(ThemePrincessName));
        OnPropertyChanged(nameof(ThemePrincessDesc));
        OnPropertyChanged(nameof(ThemeDemonessName));
        OnPropertyChanged(nameof(ThemeDemonessDesc));
        OnPropertyChanged(nameof(CliTitle));
        OnPropertyChanged(nameof(CliSubtitle));
        OnPropertyChanged(nameof(CliDetectedLabel));
        OnPropertyChanged(nameof(CliMissingLabel));
        OnPropertyChanged(nameof(CliInstallLabel));
        OnPropertyChanged(nameof(CliRedetectLabel));
        OnPropertyChanged(nameof(CliSkipLabel));
        OnPropertyChanged(nameof(FinishTitle));
        OnPropertyChanged(nameof(FinishBody));
        OnPropertyChanged(nameof(FinishActionLabel));
        OnPropertyChanged(nameof(NextLabel));
        OnPropertyChanged(nameof(BackLabel));
        OnPropertyChanged(nameof(StepOfLabel));
        OnPropertyChanged(nameof(LanguageLabel));
    }
}
