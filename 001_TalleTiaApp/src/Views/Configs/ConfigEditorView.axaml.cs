using Avalonia.Controls;

namespace TalleTia.App.Views.Configs;

public partial class ConfigEditorView : UserControl
{
    /// <summary>
    /// Only loads the paired layout; editing, saving and cancelling belong to the data model.
    /// </summary>
    public ConfigEditorView()
    {
        InitializeComponent();
    }
}
