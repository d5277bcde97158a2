/*
 * Puts an application icon with Open and Exit menu items into the system tray and runs the exit
 * path. Initialize must be called once the Avalonia application exists. On Linux without a
 * StatusNotifier watcher it returns without an icon. Otherwise it builds localized menu items,
 * registers the icon and sets App.IsTrayInitialized. ExitApplicationAsync disconnects a live VPN
 * session with a 5-second cap, unregisters and disposes the icon, clears that flag, and then shuts
 * the desktop lifetime down.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace TalleTia.App.Services;

/// <summary>
/// Иконка в трее: открыть окно и выйти. App.IsTrayInitialized истинно только пока иконка
/// действительно показана — иначе закрытие окна прятало бы его туда, откуда не вернуть.
/// </summary>
public sealed class TrayIconService
{
    private readonly ITrustTunnelService _vpnService;
    private readonly ILogger<TrayIconService> _logger;
    /// <summary>
    /// Null until Initialize registers an icon, null again after exit, and never set when
    /// Initialize returns early.
    /// </summary>
    private TrayIcon? _trayIcon;

    public TrayIconService(ITrustTunnelService vpnService, ILogger<TrayIconService> logger)
    {
        _vpnService = vpnService;
        _logger = logger;
    }

    public void Initialize()
    {
        // Icons are registered against the application object, so there is nothing to attach to
        // before it exists.
        var app = Application.Current ?? throw new InvalidOperationException("Application is not running.");

        // На Linux значок показывает хост StatusNotifier на сессионной шине; без него значка нет.
        if (OperatingSystem.IsLinux() && !HasStatusNotifierHost())
        {
            _logger.LogInformation("No StatusNotifier host on the session D-Bus: tray icon is not available");
            return;
        }

        var open = new NativeMenuItem(Loc.Get("tray_open"));
        open.Click += (_, _) => ShowMainWindow();
        var exit = new NativeMenuItem(Loc.Get("tray_exit"));
        exit.Click += async (_, _) => await ExitApplicationAsync();
        // The handler captures both items, so headers are renamed in place without rebuilding the
        // menu.
        Loc.LanguageChanged += () =>
        {
            open.Header = Loc.Get("tray_open");
            exit.Header = Loc.Get("tray_exit");
        };

        _trayIcon = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://TalleTia.App/Assets/AppIcon/icon-512.png"))),
            ToolTipText = "AlvaVik VPN",
            Menu = new NativeMenu { Items = { open, new NativeMenuItemSeparator(), exit } },
            IsVisible = true,
        };
        _trayIcon.Clicked += (_, _) => ShowMainWindow();
        // Replaces the application's tray icon collection with this single icon.
        TrayIcon.SetIcons(app, new TrayIcons { _trayIcon });
        // Set last, so any early return above leaves the flag false.
        App.IsTrayInitialized = true;
    }

    /// <summary>Есть ли на сессионной шине org.kde.StatusNotifierWatcher (спрашиваем через dbus-send).</summary>
    private static bool HasStatusNotifierHost()
    {
        // Without a session bus address dbus-send has no bus to reach, so the answer is no without
        // starting a process.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS")))
            return false;
        try
        {
            var psi = new ProcessStartInfo("dbus-send")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            // ArgumentList passes each argument verbatim. NameHasOwner replies "boolean true" only
            // when some client owns the watcher name.
            foreach (var arg in new[] { "--session", "--print-reply", "--dest=org.freedesktop.DBus", "/org/freedesktop/DBus",
                         "org.freedesktop.DBus.NameHasOwner", "string:org.kde.StatusNotifierWatcher" })
                psi.ArgumentList.Add(arg);
            using var process = Process.Start(psi);
            if (process is null) return false;
            // Standard output is read to its end before waiting on the process.
            var output = process.StandardOutput.ReadToEnd();
            // All three must hold: exit within 3000 ms, exit code 0 and a "boolean true" reply. A
            // reply of "boolean false" gives false.
            return process.WaitForExit(3000) && process.ExitCode == 0 && output.Contains("boolean true", StringComparison.Ordinal);
        }
        catch (Exception)
        {
            // A missing dbus-send makes Process.Start throw. That case and any other error count
            // as no host.
            return false;
        }
    }

    public void ShowMainWindow()
    {
        // Needs the classic desktop lifetime and a non-null MainWindow; otherwise nothing happens.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
            return;
        window.Show();
        // A minimized window is restored before Activate so that it actually comes to the front.
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
    }

    public async Task ExitApplicationAsync()
    {
        // Only Connected or Connecting sessions are disconnected.
        if (_vpnService.CurrentState.Status is VpnStatus.Connected or VpnStatus.Connecting)
        {
            try
            {
                // WaitAsync stops waiting after 5 s and throws TimeoutException, which is caught
                // below. The disconnect itself is not cancelled.
                await _vpnService.DisconnectAsync().WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                // Logged only, so a failed disconnect never blocks the exit.
                _logger.LogWarning(ex, "Disconnect before exit failed");
            }
        }

        // The icon is unregistered from the application before it is disposed.
        if (Application.Current is { } app)
            TrayIcon.SetIcons(app, null!);
        _trayIcon?.Dispose();
        _trayIcon = null;
        // Без этого ShouldMinimizeToTray отменил бы закрытие окна при выходе.
        App.IsTrayInitialized = false;

        // Without a classic desktop lifetime the method returns without shutting down.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
    }
}
