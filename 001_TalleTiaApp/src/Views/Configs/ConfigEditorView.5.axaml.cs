using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalleTia.App.ViewModels.Configs;
using TalleTia.App.Services;
using TalleTia.Core.Enums;
using TalleTia.Infrastructure;
using Microsoft.Extensions.Options;
using Avalonia.Platform.Storage;

namespace TalleTia.App.Views.Configs;

public sealed partial class ConfigEditorView : UserControl
{
    /// <summary>
    /// Used by the XAML loader. No DataContext is set, so the host must supply the view model.
    /// </summary>
    public ConfigEditorView()
    {
        InitializeComponent();
    }

    public ConfigEditorView(ConfigEditorViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// Evens out the tab header widths again on every resize; senders other than a TabControl are
    /// ignored.
    /// </summary>
    private void OnEditorTabHeaderSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (sender is TabControl tabControl)
            TabControlHeaderAlignment.EvenTabHeaders(tabControl);
    }
}
