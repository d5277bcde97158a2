/*
 * Sets up one Avalonia headless session that runs the real App on the service provider Program
 * builds, and lets tests run code on its dispatcher. The first read of Session starts the release
 * and update-feed servers and writes their URLs into appsettings.json. It then builds the
 * services, creates the database, aims the connectivity probes at a local listener and starts the
 * session. Message boxes are then clicked through automatically. MainWindowTests uses this session
 * to check the onboarding screen, the licence gate over the dashboard, and that every screen's
 * view builds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using System.Net;
using System.Net.Sockets;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Microsoft.Extensions.Options;
using TalleTia.App.Views.Dialogs;
using TalleTia.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using TalleTia.App;
using TalleTia.App.ViewModels;
using TalleTia.App.ViewModels.Dashboard;
using TalleTia.App.Views;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;

namespace TalleTia.Tests;

/// <summary>The App on Avalonia's headless platform, with the services Program builds.</summary>
public static class HeadlessApp
{
    /// <summary>
    /// Lazy runs this setup once, on the first read of Session. The servers start first because
    /// their URLs go into appsettings.json.
    /// </summary>
    private static readonly Lazy<HeadlessUnitTestSession> LazySession = new(() =>
    {
        // appsettings.json beside the program points the installers at the release server stand-in.
        ReleaseServer = TestEnvironment.StartServer("release-server", "--dir", Path.Combine(TestEnvironment.Root, "releases-app"));
        UpdateFeed = TestEnvironment.StartServer("update-feed", "--dir", Path.Combine(TestEnvironment.Root, "feed-app"), "--version", "999.0.0");
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
            $$"""
            {
              "Installer": { "GitHubApiBaseUrl": "{{ReleaseServer.Url}}", "AmneziaWgRepository": "amnezia-vpn/amneziawg-tools" },
              "Updates": { "FeedBaseUrl": "{{UpdateFeed.Url}}" }
            }
            """);
        Program.Services = Program.BuildServiceProvider();
        // The Lazy factory is synchronous, so database initialization is blocked on with
        // GetResult.
        Program.Services.GetRequiredService<TalleTia.Infrastructure.Database.DatabaseInitializer>().InitializeAsync().GetAwaiter().GetResult();
        // The "is there internet" probes point at a listener on this machine.
        ProbeListener.Start();
        var connectivity = Program.Services.GetRequiredService<IOptions<ConnectivityOptions>>().Value;
        // Both probes point at the same loopback port. The listener never accepts, but a TCP
        // connect still completes once it is queued in the backlog.
        connectivity.TcpProbePrimary = connectivity.TcpProbeSecondary = $"127.0.0.1:{((IPEndPoint)ProbeListener.LocalEndpoint).Port}";
        // PerAssembly isolation means one App instance serves every test in the assembly, so state
        // left by one test is seen by the next.
        var session = HeadlessUnitTestSession.StartNew(typeof(HeadlessApp), AvaloniaTestIsolationLevel.PerAssembly);
        // Message boxes are answered with their primary button, as a user who confirms.
        session.Dispatch(() => Window.WindowOpenedEvent.AddClassHandler<MessageBoxWindow>(
            (box, _) => box.PrimaryButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent))), CancellationToken.None).Wait();
        return session;
    });

    /// <summary>
    /// Static fields initialize in text order, so this comes after LazySession. The factory runs
    /// only on first access, by which time this listener exists.
    /// </summary>
    private static readonly TcpListener ProbeListener = new(IPAddress.Loopback, 0);

    public static HeadlessUnitTestSession Session => LazySession.Value;

    public static (System.Diagnostics.Process Process, string Url) ReleaseServer { get; private set; }

    public static (System.Diagnostics.Process Process, string Url) UpdateFeed { get; private set; }

    public static IServiceProvider Services => Program.Services;

    /// <summary>
    /// StartNew(typeof(HeadlessApp)) looks up this method by name to build the app.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Runs on the App's dispatcher, which keeps running until the action's task ends.</summary>
    public static Task RunAsync(Func<Task> action)
        => Session.Dispatch(async () => { await action(); return true; }, CancellationToken.None);
}

[Collection("App")]
public class MainWindowTests
{
    [Fact]
    public async Task MainWindow_ShowsOnboardingFirst_ThenLicenceGateOverDashboard()
    {
        await HeadlessApp.RunAsync(async () =>
        {
            var settings = HeadlessApp.Services.GetRequiredService<ISettingsService>();
            var fresh = HeadlessApp.Services.GetRequiredService<MainWindowViewModel>();
            // With fresh settings onboarding is not complete, so the wizard is shown.
            Assert.True(fresh.IsOnboarding);
            // A label different from its key shows that localization resolved it.
            Assert.NotEqual("nav_dashboard", fresh.NavDashboardLabel);
            var window = new MainWindow { DataContext = fresh };
            window.Show();
            Assert.Contains(window.GetVisualDescendants(), v => v is TalleTia.App.Views.Onboarding.OnboardingWizardView);

            settings.Current.OnboardingCompleted = true;
            settings.Current.TutorialCompleted = true;
            // The view model is resolved again after the flags change, and the asserts below
            // expect it to see the new values.
            var vm = HeadlessApp.Services.GetRequiredService<MainWindowViewModel>();
            Assert.False(vm.IsOnboarding);
            Assert.False(vm.IsTutorialActive);
            window = new MainWindow { DataContext = vm };
            window.Show();

            var systemNav = window.FindControl<ListBox>("SystemNav")!;
            var mainNav = window.FindControl<ListBox>("MainNav")!;
            // Behind the licence gate the main nav is emptied, and the wait allows for that to
            // happen after Show.
            await TestEnvironment.WaitUntilAsync(() => mainNav.Items.Count == 0);
            // The License entry is expected to be the only item in the system nav.
            var only = Assert.IsType<ListBoxItem>(Assert.Single(systemNav.Items));
            Assert.Equal(NavigationItem.License, only.Tag);
            Assert.IsType<DashboardViewModel>(vm.CurrentView);

            // Every screen's view builds inside the window (reached by navigating the view model).
            foreach (var (item, view) in new (NavigationItem, Type)[]
                     {
                         (NavigationItem.Logs, typeof(TalleTia.App.Views.Logs.LogsView)),
                         (NavigationItem.History, typeof(TalleTia.App.Views.History.HistoryView)),
                         (NavigationItem.Diagnostics, typeof(TalleTia.App.Views.Diagnostics.DiagnosticsView)),
                         (NavigationItem.Installer, typeof(TalleTia.App.Views.Installer.InstallerView)),
                         (NavigationItem.Settings, typeof(TalleTia.App.Views.Settings.SettingsView)),
                         (NavigationItem.About, typeof(TalleTia.App.Views.About.AboutView)),
                         (NavigationItem.Dashboard, typeof(TalleTia.App.Views.Dashboard.DashboardView)),
                     })
            {
                // The nav is hidden, so screens are reached through the view model. Dashboard
                // comes last, which leaves the window where it started.
                vm.NavigateTo(item);
                await TestEnvironment.WaitUntilAsync(() => window.GetVisualDescendants().Any(v => v.GetType() == view));
            }
        });
    }
}
