/*
 * Tutorial user control whose constructor only loads its Avalonia markup layout via
 * InitializeComponent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TalleTia.App.Views.Tutorial;

public partial class TutorialView : UserControl
{
    public TutorialView()
    {
        InitializeComponent();
    }
}
