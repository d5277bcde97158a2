/*
 * Avalonia user control whose code-behind only loads its XAML markup.
 */
using Avalonia.Controls;

namespace TalleTia.App.Views.Onboarding;

public partial class OnboardingWizardView : UserControl
{
    public OnboardingWizardView()
    {
        // Must run first; the named controls exist only after this call.
        InitializeComponent();
    }
}
