using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalleTia.App.ViewModels.Settings;
using TalleTia.Core.Enums;
using TalleTia.Infrastructure;
using Microsoft.Extensions.Options;

namespace TalleTia.App.Views.Settings;

public sealed partial class SettingsView : UserControl
{
    /// <summary>
    /// Sets no DataContext; the host supplies the view model.
    /// </summary>
    public SettingsView()
    {
        InitializeComponent();
    }

    /// <summary>A tap anywhere on the path row puts the caret in its text box.</summary>
    private void FocusBinaryPath(object? sender, TappedEventArgs e) => BinaryPathTextBox.Focus();

    private void FocusAmneziaWgBinaryPath(object? sender, TappedEventArgs e) => AmneziaWgBinaryPathTextBox.Focus();
}
