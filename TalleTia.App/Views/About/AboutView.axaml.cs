using Avalonia.Controls;

namespace TalleTia.App.Views.About;

public partial class AboutView : UserControl
{
    /// <summary>
    /// Sets no DataContext; the host supplies the view model.
    /// </summary>
    public AboutView() => InitializeComponent();
}
