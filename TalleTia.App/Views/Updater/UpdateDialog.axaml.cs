using Avalonia.Controls;
using Avalonia.Input;
using TalleTia.App.ViewModels.Updater;

namespace TalleTia.App.Views.Updater;

/// <summary>
/// Update dialog code-behind.
///
/// The window has no system decorations, so the app icon and the title
/// block in the header are registered as a window-drag region.
///
/// <para>
/// Double-tap on those areas is flagged as handled so Avalonia doesn't
/// fall back to its default maximise-on-double-tap behaviour.
/// </para>
///
/// <para>
/// Pressing <see cref="Key.Enter"/> anywhere in the window mirrors the
/// close button. The event is marked handled so it is not processed
/// any further.
/// </para>
/// </summary>
public partial class UpdateDialog : Window
{
    public UpdateDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Binds the dialog to the updater view model and closes it once
    /// the pending update is cleared.
    /// </summary>
    public UpdateDialog(UpdaterViewModel vm) : this()
    {
        // Set after this() has loaded the XAML, so the compiled bindings resolve against vm.
        DataContext = vm;
        // Only PendingUpdate turning null closes the window; replacing it with another update
        // leaves the dialog open and rebinds the new values.
        vm.PropertyChanged += (_, e) =>
        {
            // Clearing PendingUpdate while the dialog is open dismisses it.
            if (e.PropertyName == nameof(UpdaterViewModel.PendingUpdate) &&
                vm.PendingUpdate is null)
            {
                Close();
            }
        };
    }

    private void TitleBar_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a drag; right or middle presses leave the window where it
        // is.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void TitleBar_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        e.Handled = true;
    }

    private void OnClose(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Dismiss();
    }

    /// <summary>
    /// Keyboard shortcut — pressing <c>Enter</c> while the update window
    /// has focus is treated exactly the same as clicking the close button.
    ///
    /// <para>
    /// Only <see cref="Key.Enter"/> is intercepted here; other keys go to
    /// the base handler unchanged.
    /// </para>
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            Dismiss();
            return;
        }

        base.OnKeyDown(e);
    }

    private void Dismiss()
    {
        // While an installation is in progress the dialog stays open.
        // Otherwise the view model's dismiss command runs; if it can't,
        // the window is closed directly so the user is never stuck.
        if (DataContext is UpdaterViewModel { IsInstalling: true })
        {
            return;
        }

        // With the parameterless constructor the DataContext is not an UpdaterViewModel, so the
        // window simply closes instead of running a command.
        if (DataContext is UpdaterViewModel vm && vm.DismissUpdateCommand.CanExecute(null))
        {
            vm.DismissUpdateCommand.Execute(null);
        }
        else
        {
            Close();
        }
    }
}
