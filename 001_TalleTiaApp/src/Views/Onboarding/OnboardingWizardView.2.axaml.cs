using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TalleTia.App.Views.Onboarding;

/// <summary>
/// First-run setup wizard.
/// 4 steps: language, theme, system check, finish.
/// Accent gradient is theme driven via DynamicResource.
/// </summary>
public partial class OnboardingWizardView : UserControl
{
    public OnboardingWizardView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loads the paired .axaml, whose compiled bindings expect an OnboardingWizardViewModel
    /// DataContext.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
