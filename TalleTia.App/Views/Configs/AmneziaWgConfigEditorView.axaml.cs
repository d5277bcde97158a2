using Avalonia.Controls;

namespace TalleTia.App.Views.Configs;

public partial class AmneziaWgConfigEditorView : UserControl
{
    /// <summary>
    /// Sets no DataContext, so the host must supply one.
    /// </summary>
    public AmneziaWgConfigEditorView() => InitializeComponent();
}
