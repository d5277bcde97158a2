using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using TalleTia.App.Views.Dialogs;

namespace TalleTia.App.Services;

/// <summary>
/// Small modal message boxes on top of <see cref="MessageBoxWindow"/>. Safe to call from any
/// thread: the window is created and shown on the UI thread.
///
/// <para>
/// Without an owner the main window is used. A visible owner gets a modal dialog; a hidden or
/// missing one (app in the tray) gets a free-standing window whose closing completes the call.
/// Closing by the title bar or <c>Esc</c> counts as "no".
/// </para>
/// </summary>
public static class MessageBox
{
    /// <summary>One-button information dialog.</summary>
    public static Task ShowInfoAsync(string title, string message, string buttonText, Window? owner = null)
        => ShowAsync(title, message, buttonText, null, owner);

    /// <summary>Two-button dialog; true when <paramref name="confirmText"/> was chosen.</summary>
    public static Task<bool> ShowWithButtonsAsync(string title, string message, string confirmText, string cancelText, Window? owner = null)
        => ShowAsync(title, message, confirmText, cancelText, owner);

    /// <summary>Yes / Cancel confirmation; true on "yes".</summary>
    public static Task<bool> ShowConfirmAsync(string title, string message, Window? owner = null)
        => ShowAsync(title, message, Loc.Get("yes"), Loc.Get("cancel"), owner);

    private static Task<bool> ShowAsync(string title, string message, string primaryText, string? secondaryText, Window? owner)
        => Dispatcher.UIThread.InvokeAsync(() => ShowOnUiThreadAsync(title, message, primaryText, secondaryText, owner));

    private static async Task<bool> ShowOnUiThreadAsync(string title, string message, string primaryText, string? secondaryText, Window? owner)
    {
        owner ??= (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

        var window = new MessageBoxWindow(title, message, primaryText, secondaryText);

        // A modal dialog needs a visible owner (same rule as the update dialog in App).
        if (owner is { IsVisible: true })
        {
            return await window.ShowDialog<bool>(owner).ConfigureAwait(true);
        }

        var closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        window.Closed += (_, _) => closed.TrySetResult(window.Result);
        window.Show();
        return await closed.Task.ConfigureAwait(true);
    }
}
