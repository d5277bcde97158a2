using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;

namespace TalleTia.App.Views.Dialogs;

/// <summary>
/// Plain message dialog behind <see cref="TalleTia.App.Services.MessageBox"/>: a title, a
/// selectable message and one or two buttons. No view model; the constructor fills the named
/// controls.
///
/// <para>
/// The primary button closes with <c>true</c>; the secondary button, <see cref="Key.Escape"/> and
/// the title bar close with <c>false</c>. <see cref="Key.Enter"/> acts as the primary button.
/// </para>
/// </summary>
public partial class MessageBoxWindow : Window
{
    private const string AppIconUri = "avares://TalleTia.App/Assets/AppIcon/icon-512.png";

    public MessageBoxWindow()
    {
        InitializeComponent();
    }

    public MessageBoxWindow(string title, string message, string primaryText, string? secondaryText) : this()
    {
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        PrimaryButton.Content = primaryText;
        // A one-button dialog (ShowInfoAsync) hides the secondary button.
        SecondaryButton.Content = secondaryText;
        SecondaryButton.IsVisible = secondaryText is not null;

        try
        {
            using var stream = AssetLoader.Open(new Uri(AppIconUri));
            Icon = new WindowIcon(stream);
        }
        catch (Exception)
        {
            // A missing or unreadable icon leaves the platform default; the dialog still shows.
        }
    }

    /// <summary>
    /// The answer for callers that show the window without <c>ShowDialog</c> (no visible owner)
    /// and wait for <see cref="Window.Closed"/>. Stays false unless the primary button was used.
    /// </summary>
    public bool Result { get; private set; }

    private void OnPrimaryClick(object? sender, RoutedEventArgs e)
    {
        CloseWith(true);
    }

    private void OnSecondaryClick(object? sender, RoutedEventArgs e)
    {
        CloseWith(false);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CloseWith(false);
            return;
        }

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            CloseWith(true);
            return;
        }

        base.OnKeyDown(e);
    }

    private void CloseWith(bool result)
    {
        Result = result;
        Close(result);
    }
}
