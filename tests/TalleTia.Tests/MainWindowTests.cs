using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.VisualTree;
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
    private static readonly Lazy<HeadlessUnitTestSession> LazySession = new(() =>
    {
        Program.Services = Program.BuildServiceProvider();
        Program.Services.GetRequiredService<TalleTia.Infrastructure.Database.DatabaseInitializer>().InitializeAsync().GetAwaiter().GetResult();
        return HeadlessUnitTestSession.StartNew(typeof(HeadlessApp));
    });

    public static HeadlessUnitTestSession Session => LazySession.Value;

    public static IServiceProvider Services => Program.Services;

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static Task RunAsync(Func<Task> action) => Session.Dispatch(action, CancellationToken.None);
}

public class MainWindowTests
{
    [Fact]
    public async Task MainWindow_ShowsOnboardingFirst_ThenLicenceGateOverDashboard()
    {
        await HeadlessApp.RunAsync(async () =>
        {
            var settings = HeadlessApp.Services.GetRequiredService<ISettingsService>();
            var fresh = HeadlessApp.Services.GetRequiredService<MainWindowViewModel>();
            Assert.True(fresh.IsOnboarding);
            Assert.NotEqual("nav_dashboard", fresh.NavDashboardLabel);
            var window = new MainWindow { DataContext = fresh };
            window.Show();
            Assert.Contains(window.GetVisualDescendants(), v => v is TalleTia.App.Views.Onboarding.OnboardingWizardView);

            settings.Current.OnboardingCompleted = true;
            settings.Current.TutorialCompleted = true;
            var vm = HeadlessApp.Services.GetRequiredService<MainWindowViewModel>();
            Assert.False(vm.IsOnboarding);
            Assert.False(vm.IsTutorialActive);
            window = new MainWindow { DataContext = vm };
            window.Show();

            var systemNav = window.FindControl<ListBox>("SystemNav")!;
            var mainNav = window.FindControl<ListBox>("MainNav")!;
            await TestEnvironment.WaitUntilAsync(() => mainNav.Items.Count == 0);
            var only = Assert.IsType<ListBoxItem>(Assert.Single(systemNav.Items));
            Assert.Equal(NavigationItem.License, only.Tag);
            Assert.IsType<DashboardViewModel>(vm.CurrentView);
        });
    }
}
