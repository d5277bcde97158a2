using TalleTia.App.Services;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace TalleTia.App.ViewModels.Tutorial;

/// <summary>
/// 4-step guided tour. Each step maps to a control on MainWindow that is
/// highlighted in turn: the Tray icon, profile, Connect button, or Settings gear.
///
/// TutorialViewModel owns only the content (title + body + step state), keeping
/// the highlight layer independent of the view-model graph.
/// </summary>
public sealed partial class TutorialViewModel : ViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly ILogger<TutorialViewModel> _logger;

    /// <summary>0..(TotalSteps-1) — index into the visible step content.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStepTray))]
    [NotifyPropertyChangedFor(nameof(IsStepProfiles))]
    [NotifyPropertyChangedFor(nameof(IsStepConnect))]
    [NotifyPropertyChangedFor(nameof(IsStepSettings))]
    [NotifyPropertyChangedFor(nameof(IsFirstStep))]
    [NotifyPropertyChangedFor(nameof(IsLastStep))]
    [NotifyPropertyChangedFor(nameof(ProgressStep1Active))]
    [NotifyPropertyChangedFor(nameof(ProgressStep2Active))]
    [NotifyPropertyChangedFor(nameof(ProgressStep3Active))]
    [NotifyPropertyChangedFor(nameof(ProgressStep4Active))]
    [NotifyPropertyChangedFor(nameof(StepOfLabel))]
    [NotifyCanExecuteChangedFor(nameof(PreviousCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private int _currentStep;

    /// <summary>
    /// Must stay in step with the four IsStep and ProgressStep properties.
    /// </summary>
    private const int TotalSteps = 4;

    /// <summary>
    /// Fired after the user completes (Finish at step 4) or skips.
    /// </summary>
    public event Action? Completed;

    public TutorialViewModel(
        ISettingsService settingsService,
        ILogger<TutorialViewModel> logger)
    {
        _settingsService = settingsService;
        _logger = logger;
        // Re-raise every Loc-backed property when the language flips so the
        // card text follows the user without a tour restart.
        Loc.LanguageChanged += OnLanguageChanged;
    }

    public bool IsStepTray      => CurrentStep == 0;
    public bool IsStepProfiles  => CurrentStep == 1;
    public bool IsStepConnect   => CurrentStep == 2;
    public bool IsStepSettings  => CurrentStep == 3;
    public bool IsFirstStep     => CurrentStep == 0;
    public bool IsLastStep      => CurrentStep == TotalSteps - 1;

    /// <summary>Four-bar progress indicator at the top of the card.</summary>
    public bool ProgressStep1Active => CurrentStep >= 0;
    public bool ProgressStep2Active => CurrentStep >= 1;
    public bool ProgressStep3Active => CurrentStep >= 2;
    public bool ProgressStep4Active => CurrentStep >= 3;

    /// <summary>
    /// The translated template gets the 1-based step and the total; at index 2 it receives 3 and 4.
    /// </summary>
    public string StepOfLabel  => string.Format(Loc.Get("tutorial_step_of"), CurrentStep + 1, TotalSteps);
    public string NextLabel     => Loc.Get("tutorial_next");
    public string PreviousLabel => Loc.Get("tutorial_previous");
    public string SkipLabel     => Loc.Get("tutorial_skip");
    public string FinishLabel   => Loc.Get("tutorial_finish");
    public string TitleLabel    => Loc.Get("tutorial_title");

    public string TrayTitle      => Loc.Get("tutorial_tray_title");
    public string TrayBody       => Loc.Get("tutorial_tray_body");
    public string ProfilesTitle  => Loc.Get("tutorial_profiles_title");
    public string ProfilesBody   => Loc.Get("tutorial_profiles_body");
    public string ConnectTitle   => Loc.Get("tutorial_connect_title");
    public string ConnectBody    => Loc.Get("tutorial_connect_body");
    public string SettingsTitle  => Loc.Get("tutorial_settings_title");
    public string SettingsBody   => Loc.Get("tutorial_settings_body");

    [RelayCommand(CanExecute = nameof(CanNext))]
    private async Task NextAsync()
    {
        // At index 3 (TotalSteps - 1) Next completes the tour rather than advancing, so
        // CurrentStep never goes past 3.
        if (IsLastStep)
        {
            // ConfigureAwait(true) resumes on the captured context, so Completed handlers run
            // where the command was invoked.
            await CompleteAsync().ConfigureAwait(true);
            return;
        }
        CurrentStep++;
    }

    [RelayCommand(CanExecute = nameof(CanPrevious))]
    private void Previous()
    {
        // Repeats the CanPrevious check so a direct call cannot move CurrentStep below 0.
        if (IsFirstStep) return;
        CurrentStep--;
    }

    [RelayCommand]
    private Task SkipAsync() => CompleteAsync();

    /// <summary>
    /// Always true because on the last step Next acts as Finish instead of being disabled.
    /// </summary>
    private bool CanNext() => true;
    private bool CanPrevious() => !IsFirstStep;

    private async Task CompleteAsync()
    {
        // Persist the dismissed state so the tour doesn't reappear on next launch.
        // Failures are non-fatal.
        var settings = _settingsService.Current;
        // Set before saving so SaveAsync receives the dismissed flag.
        settings.TutorialCompleted = true;
        try
        {
            await _settingsService.SaveAsync(settings).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Any exception is swallowed here so a storage error never stops the tour from
            // closing.
            _logger.LogWarning(ex, "Failed to persist TutorialCompleted flag — tour will reshow on next launch");
        }
        // Raised even when the save failed, so the tour always closes; only persistence across
        // launches is lost.
        Completed?.Invoke();
    }

    private void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(TitleLabel));
        OnPropertyChanged(nameof(NextLabel));
        OnPropertyChanged(nameof(PreviousLabel));
        OnPropertyChanged(nameof(SkipLabel));
        OnPropertyChanged(nameof(FinishLabel));
        // Re-raised here as well because its template text is translated, not only its numbers.
        OnPropertyChanged(nameof(StepOfLabel));
        OnPropertyChanged(nameof(TrayTitle));
        OnPropertyChanged(nameof(TrayBody));
        OnPropertyChanged(nameof(ProfilesTitle));
        OnPropertyChanged(nameof(ProfilesBody));
        OnPropertyChanged(nameof(ConnectTitle));
        OnPropertyChanged(nameof(ConnectBody));
        OnPropertyChanged(nameof(SettingsTitle));
        OnPropertyChanged(nameof(SettingsBody));
    }
}
