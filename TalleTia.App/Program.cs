/*
 * Picks one run mode from the command-line arguments, then either runs a helper to completion or
 * starts the desktop app. The helper modes (Windows VPN service host, Windows VPN helper, the
 * process-kill command and the Linux/macOS privileged helper) return an exit code before any UI,
 * logging or container exists. For the desktop app, Main checks elevation, tries to hand a start
 * link to an already running copy, and takes the single-instance guard. It then builds the shared
 * `Services` container, prepares the database, opens the link pipe server and blocks inside the
 * Avalonia desktop lifetime. Logging goes through Serilog to an in-memory sink and a rolling file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.X11;
using TalleTia.Infrastructure.Platform;
using TalleTia.Infrastructure.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.File;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using TalleTia.App.ViewModels;
using TalleTia.App.ViewModels.Dashboard;
using TalleTia.App.ViewModels.Configs;
using TalleTia.App.ViewModels.Logs;
using TalleTia.App.ViewModels.History;
using TalleTia.App.ViewModels.Diagnostics;
using TalleTia.App.ViewModels.Installer;
using TalleTia.App.ViewModels.Settings;
using TalleTia.App.ViewModels.About;
using TalleTia.App.ViewModels.Onboarding;
using TalleTia.App.ViewModels.Tutorial;
using TalleTia.App.ViewModels.Updater;
using TalleTia.App.Services;
using TalleTia.Infrastructure.Database;
using TalleTia.Infrastructure.GeoData;
using TalleTia.Infrastructure.Repositories;

namespace TalleTia.App;

internal static class Program
{
    /// <summary>
    /// Stays null until Main assigns it, just before Avalonia starts, so anything that reads it
    /// earlier gets null.
    /// </summary>
    public static IServiceProvider Services { get; internal set; } = null!;

    /// <summary>The link given at start when no running copy took it; App raises it.</summary>
    internal static string? StartDeeplinkUri { get; private set; }

    /// <summary>
    /// Runs the main thread as a single-threaded COM apartment, which the Windows desktop UI needs.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // The service host check comes before the Velopack hook, so a service launch never reaches
        // it. Each helper mode returns 2 when run on an OS it does not support.
        if (Array.Exists(args, a => a == WindowsVpnServiceHost.Argument))
        {
            if (!OperatingSystem.IsWindows())
                return 2;

            return WindowsVpnServiceHost.Run();
        }

        if (OperatingSystem.IsWindows())
        {
            // Velopack's startup hook runs on Windows only, ahead of the other helper modes and
            // the UI.
            Velopack.VelopackApp.Build().Run();
        }

        if (Array.Exists(args, a => a == WindowsVpnHelper.Argument))
        {
            if (!OperatingSystem.IsWindows())
                return 2;

            return WindowsVpnHelper.RunAsync(args).GetAwaiter().GetResult();
        }

        if (Array.Exists(args, a => a == WindowsVpnHelper.KillArgument))
        {
            if (!OperatingSystem.IsWindows())
                return 2;

            return WindowsVpnHelper.KillTrustTunnelProcesses();
        }

        // This mode is accepted on macOS as well as Linux. The socket path is null when `--socket`
        // is missing or has no value after it.
        if (Array.Exists(args, a => a == "--privileged-helper"))
        {
            if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
                return 2;

            var socket = ExtractSocketPath(args);
            return LinuxPrivilegedHelperHost.RunAsync(socket).GetAwaiter().GetResult();
        }

        // A false result ends this process with exit code 0 before any link handling or guard.
        if (!TalleTia.App.Services.ElevationBootstrap.EnsureElevated(args))
            return 0;

        // A link is forwarded first, with a 2-second limit. If a running copy accepts it, this
        // process exits. Otherwise this process keeps the link for its own UI.
        string? deeplinkUri = ExtractDeeplinkUri(args);
        if (deeplinkUri != null)
        {
            bool forwarded = DeeplinkService.SendDeeplinkToRunningInstanceAsync(
                    deeplinkUri,
                    TimeSpan.FromSeconds(2))
                .GetAwaiter()
                .GetResult();
            if (forwarded)
                return 0;
        }

        // The guard is taken only after forwarding is tried, so a second launch carrying a link
        // can still reach the first copy. If the guard is not acquired, the error is shown and the
        // exit code is 1.
        var guard = DesktopSingleInstanceGuard.TryAcquire(out string? instanceError);
        if (guard is null)
        {
            DesktopSingleInstanceGuard.ShowStartupError(instanceError);
            return 1;
        }

        try
        {
            Services = BuildServiceProvider();
            var dbInitializer = Services.GetRequiredService<DatabaseInitializer>();
            // Initialization is blocking and finishes before the logs are cleared or retention
            // runs. TrustTunnel logs are cleared on every desktop start.
            dbInitializer.InitializeAsync().GetAwaiter().GetResult();

            dbInitializer.ClearTrustTunnelLogsAsync().GetAwaiter().GetResult();
            // Retention runs on the thread pool and is not awaited, so startup does not wait for
            // it and its exceptions are not observed here.
            _ = Task.Run(() => dbInitializer.RunRetentionAsync());
            // The cast holds because IDeeplinkService is registered as DeeplinkService below.
            // Changing that registration would make this line throw.
            var deeplink = (DeeplinkService)Services.GetRequiredService<IDeeplinkService>();
            deeplink.StartPipeServer();

            // The link is raised once by App, after the main window's view model (and so the
            // Dashboard that listens for links) exists.
            StartDeeplinkUri = deeplinkUri;
            // Blocks until the desktop app shuts down and returns its exit code. The finally block
            // then releases the guard.
            return BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            guard.Dispose();
        }
    }

    /// <summary>
    /// Returns the argument that follows the first `--socket` (case-sensitive). For example,
    /// `--privileged-helper --socket /tmp/h` gives "/tmp/h". A trailing `--socket` with nothing
    /// after it gives null.
    /// </summary>
    private static string? ExtractSocketPath(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], "--socket", StringComparison.Ordinal) && i + 1 < args.Length)
                return args[i + 1];
        }
        return null;
    }

    /// <summary>
    /// Scans left to right and the first match wins. `--deeplink` (any case) takes the next
    /// argument as-is, even if it has no known scheme. A bare argument that starts with one of the
    /// three schemes is returned unchanged. A trailing `--deeplink` is skipped and the scan ends
    /// with null.
    /// </summary>
    private static string? ExtractDeeplinkUri(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], "--deeplink", StringComparison.OrdinalIgnoreCase)
                && i + 1 < args.Length)
                return args[i + 1];

            if (args[i].StartsWith("tt://", StringComparison.OrdinalIgnoreCase))
                return args[i];

            if (args[i].StartsWith("awg://", StringComparison.OrdinalIgnoreCase))
                return args[i];

            if (args[i].StartsWith("jalriren://", StringComparison.OrdinalIgnoreCase))
                return args[i];
        }
        return null;
    }

    /// <summary>
    /// Sets the X11 window class to "TalleTia" and sends Avalonia's own log events to trace at
    /// Warning and above.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new X11PlatformOptions
            {
                WmClass = "TalleTia",
            })
            .LogToTrace(Avalonia.Logging.LogEventLevel.Warning);

    /// <summary>
    /// The in-memory sink is created first and registered as an instance, so the Serilog pipeline
    /// and any consumer resolving it share one object. The logger also becomes the global
    /// `Log.Logger`, and `dispose: false` leaves its lifetime out of the provider's hands.
    /// </summary>
    internal static IServiceProvider BuildServiceProvider()
    {
        var services = new ServiceCollection();

        var inMemoryLogSink = new InMemoryLogSink();
        services.AddSingleton(inMemoryLogSink);

        var serilogLogger = BuildSerilogLogger(inMemoryLogSink);
        Log.Logger = serilogLogger;
        services.AddSingleton(serilogLogger);

        services.AddLogging(builder =>
        {
            builder.ClearProviders();
            builder.AddSerilog(serilogLogger, dispose: false);
        });

        // The JSON file is optional, so when it is missing every options section binds to its
        // defaults.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
            .Build();

        services.AddSingleton<IConfiguration>(configuration);
        services.Configure<SubscriptionsOptions>(configuration.GetSection("Subscriptions"));
        services.Configure<UpdatesOptions>(configuration.GetSection("Updates"));
        services.Configure<InstallerOptions>(configuration.GetSection("Installer"));
        services.Configure<ConnectivityOptions>(configuration.GetSection("Connectivity"));
        // Read once here because the installer factories below need GitHubApiBaseUrl and
        // AmneziaWgRepository. A later reload of the file does not change these values. If the
        // section is missing, defaults are used.
        var installerOptions = configuration.GetSection("Installer").Get<InstallerOptions>() ?? new InstallerOptions();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IStartupService, StartupService>();
        services.AddSingleton<ThemeConfigLoader>();
        services.AddSingleton<ThemeService>();
        services.AddSingleton<LocalizationService>();
        services.AddSingleton<TrayIconService>();

        var dbPath = Path.Combine(SettingsService.GetAppDataDirectory(), "app.db");
        services.AddSingleton(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<DatabaseInitializer>>();
            return new DatabaseInitializer(dbPath, logger);
        });
        services.AddSingleton<ILogRepository, LogRepository>();
        services.AddSingleton<ISessionRepository, SessionRepository>();
        services.AddSingleton<IEventRepository, EventRepository>();
        services.AddSingleton<IConfigRepository, ConfigRepository>();
        services.AddSingleton<IConnectionActivityRepository, ConnectionActivityRepository>();
        services.AddSingleton<IGeoDataRepository, GeoDataRepository>();
        services.AddSingleton<ISubscriptionRepository, SubscriptionRepository>();

        services.AddSingleton<IGeoIpReader, GeoIpReader>();
        services.AddSingleton<IGeoSiteReader, GeoSiteReader>();
        services.AddSingleton<IGeoDataMerger, GeoDataMerger>();

        // Registration order does not matter, because each factory resolves its dependencies only
        // on first use. `GetService` returns null for LinuxPrivilegedHelper on Windows, where it
        // is not registered.
        services.AddSingleton<ITrustTunnelService>(sp =>
            new TrustTunnelService(
                sp.GetRequiredService<ILogger<TrustTunnelService>>(),
                sp.GetRequiredService<ILogRepository>(),
                sp.GetRequiredService<IEventRepository>(),
                sp.GetRequiredService<ISessionRepository>(),
                sp.GetRequiredService<IConfigRepository>(),
                sp.GetRequiredService<IConnectionActivityRepository>(),
                sp.GetRequiredService<IGeoDataRepository>(),
                sp.GetRequiredService<IGeoDataMerger>(),
                sp.GetRequiredService<ISettingsService>(),
                sp.GetService<LinuxPrivilegedHelper>()));

        services.AddSingleton<IAmneziaWgService>(sp =>
            new AmneziaWgService(
                sp.GetRequiredService<ILogger<AmneziaWgService>>(),
                sp.GetRequiredService<ILogRepository>(),
                sp.GetRequiredService<IEventRepository>(),
                sp.GetRequiredService<ISessionRepository>(),
                sp.GetRequiredService<ISettingsService>(),
                sp.GetService<LinuxPrivilegedHelper>()));
        services.AddSingleton<IAmneziaWgConfigRepository, AmneziaWgConfigRepository>();

        // GetServices yields the two IVpnProtocolService registrations below in registration
        // order: TrustTunnel, then AmneziaWG. Both forward to the same singletons that direct
        // resolution returns.
        services.AddSingleton<IVpnProtocolRegistry>(sp =>
            new VpnProtocolRegistry(
                sp.GetServices<IVpnProtocolService>(),
                sp.GetRequiredService<ISettingsService>(),
                sp.GetRequiredService<ILogger<VpnProtocolRegistry>>()));

        // On an OS outside these three, no IUpdateService is registered and any required
        // resolution of it throws.
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            services.AddSingleton<IUpdateService, UpdateService>();
        else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            services.AddSingleton<IUpdateService, LinuxPackageUpdateService>();
        else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            services.AddSingleton<IUpdateService, MacUpdateService>();
        // Each installer service gets its own GitHub client, both built from the same base URL.
        services.AddSingleton<IInstallerService>(sp =>
            new InstallerService(
                sp.GetRequiredService<IPlatformService>(),
                sp.GetRequiredService<ILogger<InstallerService>>(),
                sp.GetService<LinuxPrivilegedHelper>(),
                gitHub: GitHubClientFactory.Create(installerOptions.GitHubApiBaseUrl)));
        services.AddSingleton<IAmneziaWgInstallerService>(sp =>
            new AmneziaWgInstallerService(
                sp.GetRequiredService<IPlatformService>(),
                sp.GetRequiredService<ILogger<AmneziaWgInstallerService>>(),
                sp.GetService<LinuxPrivilegedHelper>(),
                gitHub: GitHubClientFactory.Create(installerOptions.GitHubApiBaseUrl),
                repository: installerOptions.AmneziaWgRepository,
                settings: sp.GetRequiredService<ISettingsService>()));

        services.AddSingleton<IVpnProtocolService>(sp =>
            sp.GetRequiredService<ITrustTunnelService>());
        services.AddSingleton<IVpnProtocolService>(sp =>
            sp.GetRequiredService<IAmneziaWgService>());
        services.AddSingleton<IDeeplinkService, DeeplinkService>();
        services.AddSingleton<ISubscriptionService, SubscriptionService>();
        services.AddSingleton<UpdateCheckWorker>();

        // LinuxPrivilegedHelper is registered on macOS too, so both Unix platforms give it to the
        // VPN and installer services.
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            services.AddSingleton<IPlatformService, WindowsPlatformService>();
        else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
        {
            services.AddSingleton<LinuxPrivilegedHelper>();
            services.AddSingleton<IPlatformService, LinuxPlatformService>();
        }
        else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
        {
            services.AddSingleton<LinuxPrivilegedHelper>();
            services.AddSingleton<IPlatformService, MacPlatformService>();
        }

        // These view models are created fresh on each resolve. The onboarding, tutorial and
        // updater view models are singletons, so their state lasts for the app's lifetime.
        services.AddTransient<MainWindowViewModel>();
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<ConfigsListViewModel>();
        services.AddTransient<LogsViewModel>();
        services.AddTransient<HistoryViewModel>();
        services.AddTransient<DiagnosticsViewModel>();
        services.AddTransient<InstallerViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<AboutViewModel>();
        services.AddSingleton<OnboardingWizardViewModel>();
        services.AddSingleton<TutorialViewModel>();
        services.AddSingleton<UpdaterViewModel>();

        return services.BuildServiceProvider();
    }

    public static string GetAppDataDirectory() => SettingsService.GetAppDataDirectory();

    /// <summary>
    /// Creates the logs folder before the sink opens it. With daily rolling, the date is inserted
    /// before the extension of "app-.log".
    /// </summary>
    private static Serilog.ILogger BuildSerilogLogger(InMemoryLogSink inMemorySink)
    {
        var appDataDir = SettingsService.GetAppDataDirectory();
        var logsDir = Path.Combine(appDataDir, "logs");
        Directory.CreateDirectory(logsDir);
        var logFilePath = Path.Combine(logsDir, "app-.log");

        // Debug is the base level, while sources under Microsoft and System log only Warning and
        // above. Each file rolls at 1 GiB (1 × 1024 × 1024 × 1024 = 1,073,741,824 bytes) into a
        // numbered file, and at most 14 files are kept.
        return new LoggerConfiguration()
            .MinimumLevel.Debug()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.Sink(inMemorySink)
            .WriteTo.File(
                logFilePath,
                rollingInterval: RollingInterval.Day,
                outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1L * 1024 * 1024 * 1024,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 14)
            .CreateLogger();
    }
}
