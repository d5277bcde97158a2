using System;
using System.Threading.Tasks;
using TalleTia.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TalleTia.App.ViewModels.Tutorial;

public sealed partial class TutorialViewModel : ObservableObject
{
    private readonly ILocalizationService _loc;
    private readonly ITutorialSettingsService _tutorialSettings;
    private readonly Func<Task>? _completeAsync;

    /// <summary>
    /// completeAsync is optional. Labels are read from the localization service on every get.
    /// </summary>
    public TutorialViewModel(
        ILocalizationService loc,
        ITutorialSettingsService tutorialSettings,
        Func<Task>? completeAsync = null)
    {
        _loc = loc;
        _tutorialSettings = tutorialSettings;
        _completeAsync = completeAsync;
    }

    public string TitleLabel => _loc.T("tutorial.title");
    public string SkipLabel => _loc.T("tutorial.btn.skip");
    public IAsyncRelayCommand SkipCommand { get; }
    /// <summary>
    /// Controls the visibility of both tray text blocks.
    /// </summary>
    public bool IsStepTray => CurrentStep == TutorialStep.Tray;
    public string TrayTitle => _loc.T("tutorial.tray.title");
    public string TrayBody => _loc.T("tutorial.tray.body");
}
