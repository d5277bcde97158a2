/*
 * Starts the Avalonia application by applying the saved theme and language, then building the main
 * window around its view model. It forwards any start link, sets up the tray icon, launches
 * background chores, starts the update worker and connects the update dialog. The first time the
 * window opens, it runs the startup warnings (local DPI tools, then stray tunnel processes) and
 * afterwards tries auto-connect. Every background task and startup step catches and logs its own
 * failure, so none of them stops the launch.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using TalleTia.App.Services;
using TalleTia.App.ViewModels;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UpdateDialog = TalleTia.App.Views.Updater.UpdateDialog;
using TalleTia.App.Views;
using System.Diagnostics;

namespace TalleTia.App;

public class App : Avalonia.Application
{
    public static bool IsTrayInitialized { get; internal set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        var services = Program.Services;
        var settingsSvc = services.GetRequiredService<ISettingsService>();

        // Apply theme & language before window shows
        services.GetRequiredService<ThemeService>()
            .Apply(settingsSvc.Current.ThemeMode, settingsSvc.Current.Theme);

        var l10n = services.GetRequiredService<LocalizationService>();
        // Loc is given the service before the saved language is set, so it is already bound when
        // that language takes effect.
        Loc.Initialize(l10n);
        l10n.SetLanguage(settingsSvc.Current.Language);

        // Only the classic desktop lifetime gets a window, tray, workers and startup tasks; any
        // other lifetime goes straight to the base call.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var viewModel   = services.GetRequiredService<MainWindowViewModel>();
            var mainWindow  = new MainWindow { DataContext = viewModel };
            desktop.MainWindow = mainWindow;

            // The Dashboard subscribed to links when the view model was built, so the start link
            // reaches it; it handles the link on the UI thread once the window shows.
            if (Program.StartDeeplinkUri is { } startLink)
                ((DeeplinkService)services.GetRequiredService<IDeeplinkService>()).RaiseDeeplinkReceived(startLink);

            // A tray failure is logged and swallowed, so the app keeps running without a tray
            // icon.
            try
            {
                services.GetRequiredService<TrayIconService>().Initialize();
            }
            catch (Exception ex)
            {
                services.GetRequiredService<ILogger<App>>()
                    .LogError(ex, "Failed to initialize tray icon — continuing without it");
            }

            // Both helpers return at once and their database work runs on the thread pool, so the
            // window is not held up waiting on storage.
            WriteAppStartedEvent(services);
            ClearConnectionActivityOnStartup(services);

            // Start failures are caught and logged inside the helper.
            StartUpdateCheckWorker(services, settingsSvc);

            SyncAutoStartRegistration(services, settingsSvc);

            // The dialog is attached to the main window, so updates found later are shown over it
            // when it is visible.
            WireUpdateDialog(services, viewModel.Updater, mainWindow);

            // On macOS, reopening from the dock brings the main window back through the tray
            // service.
            if (OperatingSystem.IsMacOS())
            {
                Platform.MacOSDockReopen.Install(() =>
                    services.GetRequiredService<TrayIconService>().ShowMainWindow());
            }

            // Startup tasks wait for the window to open so the warning dialogs have a visible
            // owner. Opened is raised on every Show (a restore from the tray too), so they run at
            // the first open only. The returned task is discarded, so anything it throws is not
            // observed here.
            void OnFirstOpened(object? sender, EventArgs e)
            {
                // The handler removes itself first, so later Opened events from tray restores
                // never start the tasks again.
                mainWindow.Opened -= OnFirstOpened;
                _ = RunStartupTasksAsync(mainWindow, services);
            }
            mainWindow.Opened += OnFirstOpened;
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The warnings are awaited before auto-connect, so a connection starts only after the user has
    /// closed the dialogs. If the user chose to kill old tunnel processes, they are gone by then.
    /// ConfigureAwait(true) keeps the dialogs on the UI thread.
    /// </summary>
    private static async Task RunStartupTasksAsync(Window owner, IServiceProvider services)
    {
        await CheckStartupWarningsAsync(owner, services).ConfigureAwait(true);
        await TryAutoConnectAsync(services).ConfigureAwait(true);
    }

    private static async Task CheckStartupWarningsAsync(Window owner, IServiceProvider services)
    {
        // Small delay so the window is fully rendered before a blocking dialog appears.
        await Task.Delay(800).ConfigureAwait(true);
        // The 800 ms delay above already ran, so the tunnel check is told to skip its own delay
        // and the user waits only once.
        await CheckLocalDpiToolsAsync(owner, services).ConfigureAwait(true);
        await CheckRunningTunnelsAsync(owner, services, delayBeforeCheck: false).ConfigureAwait(true);
    }

    private static async Task CheckLocalDpiToolsAsync(Window owner, IServiceProvider services)
    {
        IReadOnlyList<LocalDpiToolProcess> tools;
        try
        {
            // Scanning processes runs on the thread pool so the UI stays responsive; the
            // continuation returns to the UI thread to show the dialog.
            tools = await Task.Run(LocalDpiToolDetector.Detect).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            services.GetRequiredService<ILogger<App>>()
                .LogWarning(ex, "Failed to detect local DPI tools");
            return;
        }

        // No detected tools means no dialog at all.
        if (tools.Count == 0)
        {
            return;
        }

        try
        {
            var labels = LocalDpiToolDetector.FormatLabels(tools);
            // The detail text lists at most eight tools, one bullet each with label, process name
            // and pid; a ninth tool is left out of this list.
            var details = string.Join("\n", tools.Take(8).Select(tool => $"• {tool.Label}: {tool.ProcessName} (pid {tool.ProcessId})"));
            await MessageBox.ShowInfoAsync(
                "Возможен конфликт с TrustTunnel",
                $"Обнаружены локальные DPI/anti-DPI инструменты: {labels}.\n\n{details}\n\n" +
                "ByeDPI, Zapret и GoodbyeDPI могут вмешиваться в TLS/HTTP2, DNS или маршруты и ломать подключение TrustTunnel. " +
                "Если VPN подключается, но сайты/приложения не открываются, выключите эти инструменты и попробуйте снова.",
                "Понятно",
                owner).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            services.GetRequiredService<ILogger<App>>()
                .LogWarning(ex, "Failed to show local DPI tools warning");
        }
    }

    /// <summary>
    /// Fire-and-forget: all stored connection activity is deleted at every launch, and a failure is
    /// only logged.
    /// </summary>
    private static void ClearConnectionActivityOnStartup(IServiceProvider services)
    {
        var repo = services.GetRequiredService<IConnectionActivityRepository>();
        _ = Task.Run(async () =>
        {
            try { await repo.DeleteAllAsync(); }
            catch (Exception ex)
            {
                services.GetRequiredService<ILogger<App>>()
                    .LogWarning(ex, "Failed to clear connection activity on startup");
            }
        });
    }

    /// <summary>
    /// Fire-and-forget: records one AppStarted event per launch; a failed insert is logged and does
    /// not affect startup.
    /// </summary>
    private static void WriteAppStartedEvent(IServiceProvider services)
    {
        var eventRepo = services.GetRequiredService<IEventRepository>();
        _ = Task.Run(async () =>
        {
            try
            {
                await eventRepo.InsertAsync(new AppEvent
                {
                    Type    = AppEventType.AppStarted,
                    Summary = "Приложение запущено",
                });
            }
            catch (Exception ex)
            {
                services.GetRequiredService<ILogger<App>>()
                    .LogWarning(ex, "Failed to record AppStarted event");
            }
        });
    }

    private static void StartUpdateCheckWorker(
        IServiceProvider services,
        ISettingsService settingsService)
    {
        try
        {
            services.GetRequiredService<UpdateCheckWorker>().Start();
        }
        catch (Exception ex)
        {
            services.GetRequiredService<ILogger<App>>()
                .LogError(ex, "Failed to start UpdateCheckWorker");
        }
    }

    /// <summary>
    /// Reconcile OS-level autostart registration with the persisted
    /// <see cref="AppSettings.AutoStart"/> flag on every launch.
    /// </summary>
    private static void SyncAutoStartRegistration(
        IServiceProvider services,
        ISettingsService settingsService)
    {
        // The AutoStart flag is read when the background task runs, and the OS registration is set
        // to match it whether it is on or off.
        var startup = services.GetRequiredService<IStartupService>();
        _ = Task.Run(async () =>
        {
            try
            {
                await startup.SetAutoStartEnabledAsync(settingsService.Current.AutoStart).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                services.GetRequiredService<ILogger<App>>()
                    .LogWarning(ex, "Failed to sync OS autostart registration");
            }
        });
    }

    private static async Task TryAutoConnectAsync(IServiceProvider services)
    {
        var settings = services.GetRequiredService<ISettingsService>().Current;
        // Auto-connect needs both the setting and finished onboarding, plus a non-blank active
        // config name below.
        if (!settings.AutoConnectOnStartup || !settings.OnboardingCompleted) return;

        var activeName = settings.ActiveConfigPath;
        if (string.IsNullOrWhiteSpace(activeName)) return;

        try
        {
            // Small delay to let the UI fully settle before heavy work
            await Task.Delay(500).ConfigureAwait(true);

            var vpn = services.GetRequiredService<ITrustTunnelService>();
            // Nothing is done if a connection is already up or in progress, for example one
            // started by a start link.
            if (vpn.CurrentState.Status is VpnStatus.Connected or VpnStatus.Connecting) return;

            // After this ConfigureAwait(false), the rest of the method may run off the UI thread,
            // so ConnectAsync can be called from the thread pool. A config that fails to load
            // (null) ends the attempt quietly.
            var config = await services.GetRequiredService<IConfigRepository>()
                .LoadAsync(activeName).ConfigureAwait(false);
            if (config is null) return;

            await vpn.ConnectAsync(config).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            services.GetRequiredService<ILogger<App>>()
                .LogWarning(ex, "Auto-connect on startup failed");
        }
    }

    private static async Task CheckRunningTunnelsAsync(Window owner, IServiceProvider services, bool delayBeforeCheck = true)
    {
        if (delayBeforeCheck)
        {
            // Give the window time to fully render before showing a modal dialog.
            await Task.Delay(800).ConfigureAwait(true);
        }

        System.Diagnostics.Process[] procs;
        // If the process list cannot be read, the check ends silently with no dialog.
        try { procs = System.Diagnostics.Process.GetProcessesByName("trusttunnel_client"); }
        catch { return; }

        if (procs.Length == 0)
        {
            foreach (var p in procs) p.Dispose();
            return;
        }

        try
        {
            // Chooses the Russian plural form for the count: 1 gives "экземпляр", 2 to 4 give
            // "экземпляра", and anything else gives "экземпляров". For example, 3 gives
            // "экземпляра" and 7 gives "экземпляров".
            var suffix = procs.Length == 1 ? "экземпляр" : procs.Length < 5 ? "экземпляра" : "экземпляров";
            var killAll = await MessageBox.ShowWithButtonsAsync(
                "Обнаружен активный туннель",
                $"Найдено {procs.Length} {suffix} trusttunnel_client.\n\n" +
                "Рекомендуется закрыть их перед подключением через это приложение, чтобы избежать конфликта сетевых интерфейсов.",
                "Закрыть процессы", "Игнорировать", owner).ConfigureAwait(true);

            // When the dialog returns true, each found process is killed with its whole process
            // tree. Each kill is caught on its own, so one process that has already exited does
            // not stop the others.
            if (killAll)
            {
                foreach (var p in procs)
                {
                    try { p.Kill(entireProcessTree: true); }
                    catch { /* process may have already exited */ }
                }
            }
        }
        catch (Exception ex)
        {
            services.GetRequiredService<ILogger<App>>()
                .LogWarning(ex, "Failed to show tunnel detection dialog");
        }
        finally
        {
            // Process handles are disposed on every path, whether the user declined, the dialog
            // failed or the processes were killed.
            foreach (var p in procs) p.Dispose();
        }
    }

    private static void WireUpdateDialog(
        IServiceProvider services,
        TalleTia.App.ViewModels.Updater.UpdaterViewModel updater,
        Window owner)
    {
        var settingsService = services.GetRequiredService<ISettingsService>();

        // The handler posts its work to the UI thread, because the dialog window has to be created
        // there.
        updater.PendingUpdateChanged += (_, _) =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                // A change that clears the pending update shows nothing.
                if (updater.PendingUpdate is null)
                {
                    return;
                }

                // Silent policy: skip the modal entirely and install right away.
                if (settingsService.Current.UpdatePolicy == UpdatePolicy.AutoInstall)
                {
                    // The install command runs only if it can execute now; either way, no dialog
                    // is shown under this policy.
                    if (updater.InstallUpdateCommand.CanExecute(null))
                    {
                        updater.InstallUpdateCommand.Execute(null);
                    }
                    return;
                }

                try
                {
                    var dlg = new TalleTia.App.Views.Updater.UpdateDialog(updater);
                    // The dialog is modal over the main window when that window is visible. When
                    // it is hidden, for example in the tray, the dialog opens as its own window
                    // instead.
                    if (owner.IsVisible)
                    {
                        await dlg.ShowDialog(owner);
                    }
                    else
                    {
                        dlg.Show();
                    }
                }
                catch (Exception ex)
                {
                    services.GetRequiredService<ILogger<App>>()
                        .LogWarning(ex, "Failed to show UpdateDialog");
                }
            });
        };
    }
}
