using Avalonia.Controls;
using Avalonia.Interactivity;
using TalleTia.App.Services;
using TalleTia.App.ViewModels;
using TalleTia.App.ViewModels.Tutorial;
using Avalonia.Threading;

namespace TalleTia.App.Views.Tutorial;

public sealed partial class TutorialView : UserControl
{
    /// <summary>
    /// Sets no DataContext; the host supplies it.
    /// </summary>
    public TutorialView()
    {
        InitializeComponent();
    }
}
