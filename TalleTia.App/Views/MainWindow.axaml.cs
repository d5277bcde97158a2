/*
 * Code-behind for a custom-drawn main window whose platform chrome, navigation and close behaviour
 * are wired up in the constructor. On macOS the Mac caption buttons are swapped in, and closing
 * only hides the window. On other platforms it may hide to the tray, depending on settings. The
 * title bar and edge borders start native move and resize drags. Opening, moving and resizing the
 * window all reshape the shell border so that it is square and borderless when maximized, full
 * screen or snapped to a screen edge, and rounded otherwise.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalleTia.App.Services;
using TalleTia.App.ViewModels;
using TalleTia.Core.Enums;
using Microsoft.Extensions.DependencyInjection;
namespace TalleTia.App.Views;
public partial class MainWindow : Window
{
    private static readonly CornerRadius RestoredWindowCornerRadius = new(12);
    private static readonly Avalonia.Thickness RestoredWindowBorderThickness = new(1);
    private const int EdgeSnapTolerancePx = 2;
    /// <summary>
    /// Stays null when Program.Services is null or has no settings service, and
    /// ShouldMinimizeToTray then returns false.
    /// </summary>
    private readonly TalleTia.Core.Interfaces.ISettingsService? _settingsService;
    /// <summary>
    /// Set while a tray-driven exit is running, so a second shutdown request during that exit falls
    /// through to the normal close path.
    /// </summary>
    private bool _isExiting;
    /// <summary>
    /// Position and size saved just before a macOS maximize, and put back by the next restore in
    /// ToggleMaximizeRestore.
    /// </summary>
    private PixelPoint? _macRestoredPosition;
    private Size? _macRestoredSize;
    public MainWindow()
    {
        InitializeComponent();
        _settingsService = Program.Services?.GetService<TalleTia.Core.Interfaces.ISettingsService>();
        // Runs before the shell is first shaped, so macOS padding is already in place.
        ApplyPlatformChrome();
        Opened += (_, _) =>
        {
            UpdateWindowShellShape();
        };
        PositionChanged += (_, _) =>
        {
            UpdateWindowShellShape();
        };
        Resized += (_, _) =>
        {
            UpdateWindowShellShape();
        };

        PointerPressed += OnPointerPressed;

        // On Linux the header bar is given the same handler directly, in addition to the
        // window-level subscription above.
        if (OperatingSystem.IsOSPlatform("linux"))
        {
            HeaderBar.PointerPressed += OnPointerPressed;
        }

        UpdateTheme();

        // The Mac maximize button is disabled whenever it is found in the loaded markup.
        if (TryFindControl<Button>("MacMaximizeButton", out var macMaximize))
        {
            macMaximize.IsEnabled = false;
        }

        // The constructor does not wait for navigation setup to finish.
        _ = InitNavAsync();
    }
    private void ApplyPlatformChrome()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }
        WindowsChromeButtons.IsVisible = false;
        MacChromeButtons.IsVisible = true;
        HeaderBar.Padding = new Avalonia.Thickness(150, 16, 24, 16);
        NavHeader.Padding = new Avalonia.Thickness(16, 40, 16, 20);
    }
    private void MainNav_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Either list can raise SelectionChanged before the other list's field is assigned; such
        // events are ignored.
        if (SystemNav is null)
            return;
        HandleNavSelection(sender, SystemNav);
    }
    private void SystemNav_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (MainNav is null)
            return;
        HandleNavSelection(sender, MainNav);
    }
    private void HandleNavSelection(object? sender, ListBox clearOther)
    {
        if (DataContext is not MainWindowViewModel vm)
            return;
        if (sender is not ListBox lb)
            return;
        if (lb.SelectedItem is not ListBoxItem item)
            return;
        if (item.Tag is not NavigationItem navItem)
            return;
        // Clearing the other list raises its SelectionChanged, but that call stops at the
        // SelectedItem check because nothing is selected, so the two handlers do not loop.
        clearOther.SelectedIndex = -1;
        vm.NavigateTo(navItem);
    }
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (OperatingSystem.IsMacOS())
        {
            // On macOS the red close button only hides the window.
            if (e.CloseReason == WindowCloseReason.WindowClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            // A shutdown is cancelled once and handed to the tray service; _isExiting lets the
            // next shutdown request that arrives during that exit close normally.
            if ((e.CloseReason == WindowCloseReason.OSShutdown
                 || e.CloseReason == WindowCloseReason.ApplicationShutdown)
                && !_isExiting
                && App.IsTrayInitialized)
            {
                _isExiting = true;
                e.Cancel = true;
                _ = ExitViaTrayAsync();
                return;
            }
        }
        // A shutdown of the app or the system is never turned into hiding.
        if (e.CloseReason is not (WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown)
            && ShouldMinimizeToTray())
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }
    private bool ShouldMinimizeToTray()
    {
        if (_settingsService is null)
            return false;
        if (!_settingsService.Current.MinimizeToTrayOnClose)
            return false;
        if (!App.IsTrayInitialized)
            return false;
        // During onboarding, closing always closes instead of hiding.
        if (DataContext is MainWindowViewModel mvm && mvm.IsOnboarding)
            return false;
        return true;
    }
    private void TitleBar_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
            // Handled, so the window-level handler does not start a second drag for this press.
            e.Handled = true;
        }
    }
    private void TitleBar_OnDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        ToggleMaximizeRestore();
    }
    private void OnMinimize(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }
    private void OnMaximizeRestore(object? sender, RoutedEventArgs e)
    {
        ToggleMaximizeRestore();
    }
    private void ToggleMaximizeRestore()
    {
        if (OperatingSystem.IsMacOS())
        {
            // Restoring sets the size before the position, and each is applied only if it was
            // saved by an earlier maximize.
            if (WindowState is WindowState.Maximized or WindowState.FullScreen)
            {
                WindowState = WindowState.Normal;
                if (_macRestoredSize is { } restoredSize)
                {
                    Width = restoredSize.Width;
                    Height = restoredSize.Height;
                }
                if (_macRestoredPosition is { } restoredPosition)
                {
                    Position = restoredPosition;
                }
                return;
            }
            _macRestoredPosition = Position;
            _macRestoredSize = new Size(Width, Height);
            WindowState = WindowState.Maximized;
            return;
        }
        // Off macOS any state other than Maximized, FullScreen included, becomes Maximized.
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }
    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }
    private async Task ExitViaTrayAsync()
    {
        try
        {
            var tray = Program.Services?.GetService<TrayIconService>();
            if (tray is not null)
                await tray.ExitApplicationAsync();
        }
        finally
        {
            // Reset even if the exit throws, so a later shutdown is not stuck bypassing the tray
            // path.
            _isExiting = false;
        }
    }
    private void UpdateWindowShellShape()
    {
        // Maximized or full screen counts as snapped without checking geometry;
        // IsSnappedToScreenEdge only tests Normal windows.
        var snapped = WindowState is WindowState.Maximized or WindowState.FullScreen || IsSnappedToScreenEdge();

        WindowShell.CornerRadius = snapped
            ? new CornerRadius(0)
            : RestoredWindowCornerRadius;
        WindowShell.BorderThickness = snapped
            ? new Avalonia.Thickness(0)
            : RestoredWindowBorderThickness;
    }
    private bool IsSnappedToScreenEdge()
    {
        if (WindowState != WindowState.Normal)
        {
            return false;
        }
        var screen = Screens.ScreenFromWindow(this);
        if (screen is null)
        {
            return false;
        }
        var workingArea = screen.WorkingArea;
        // Client size is converted to device pixels with the screen scaling so it can be compared
        // with Position and WorkingArea, which are in pixels.
        var clientSize = PixelSize.FromSize(ClientSize, screen.Scaling);
        if (clientSize.Width <= 0 || clientSize.Height <= 0)
        {
            return false;
        }
        var left = Position.X;
        var top = Position.Y;
        var right = left + clientSize.Width;
        var bottom = top + clientSize.Height;
        var horizontalMatches = IsCloseTo(left, workingArea.X) || IsCloseTo(right, workingArea.Right);
        var verticalMatches = IsCloseTo(top, workingArea.Y) || IsCloseTo(bottom, workingArea.Bottom);
        var verticalFitsWorkingArea = IsCloseTo(top, workingArea.Y) && IsCloseTo(bottom, workingArea.Bottom);
        var horizontalFitsWorkingArea = IsCloseTo(left, workingArea.X) && IsCloseTo(right, workingArea.Right);
        // && binds tighter than ||: the window must span the full height and touch the left or
        // right edge, or span the full width and touch the top or bottom. For example, with a
        // working area of 0,0 to 1920,1040 at scaling 1, a 960x1040 window at (0,0) gives right
        // 960 and bottom 1040, so it fits vertically, touches the left edge, and returns true.
        return verticalFitsWorkingArea && horizontalMatches || horizontalFitsWorkingArea && verticalMatches;
    }
    private static bool IsCloseTo(int value, int expected)
    {
        // With a tolerance of 2, a left edge at x=2 still matches a working-area X of 0, but x=3
        // does not.
        return Math.Abs(value - expected) <= EdgeSnapTolerancePx;
    }
    private void OnResizePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only Maximized is excluded, so a full-screen window still starts a resize drag.
        if (WindowState == WindowState.Maximized)
        {
            return;
        }
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed is false)
        {
            return;
        }
        // Each resize border carries its edge name in Tag. Unknown names map to null and start no
        // drag.
        if (sender is not Border { Tag: string edge })
        {
            return;
        }
        var windowEdge = edge switch
        {
            "North" => WindowEdge.North,
            "South" => WindowEdge.South,
            "West" => WindowEdge.West,
            "East" => WindowEdge.East,
            "NorthWest" => WindowEdge.NorthWest,
            "NorthEast" => WindowEdge.NorthEast,
            "SouthWest" => WindowEdge.SouthWest,
            "SouthEast" => WindowEdge.SouthEast,
            _ => (WindowEdge?)null
        };
        if (windowEdge is not null)
        {
            BeginResizeDrag(windowEdge.Value, e);
        }
    }
}
