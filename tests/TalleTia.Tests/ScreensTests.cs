/*
 * Drives the Logs, History, About and Settings view models inside the shared headless app,
 * reaching each through MainWindowViewModel.NavigateTo with services taken from the same provider.
 * The tests share the database, settings.json under XDG_CONFIG_HOME and the service instances, so
 * each test uses unique names. The onboarding test returns settings to a first run before it ends.
 * The first test connects the TrustTunnel client to a local listener, then checks that the session
 * appears in the logs, the history and the client version. The others cover settings changes, a
 * save after onboarding, and log date ranges with the app-log cap.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using TalleTia.App.Services;
using TalleTia.App.ViewModels;
using TalleTia.App.ViewModels.About;
using TalleTia.App.ViewModels.History;
using TalleTia.App.ViewModels.Logs;
using TalleTia.App.ViewModels.Onboarding;
using TalleTia.App.ViewModels.Settings;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Common;

namespace TalleTia.Tests;

/// <summary>Logs, History, About and Settings, reached by navigating MainWindowViewModel (the licence gate hides the nav).</summary>
[Collection("App")]
public class ScreensTests
{
    /// <summary>
    /// Resolves from the shared provider, so repeated calls see the same state that earlier tests
    /// left.
    /// </summary>
    private static T Get<T>() where T : notnull => HeadlessApp.Services.GetRequiredService<T>();

    /// <summary>
    /// Navigates and asserts the resulting view type; any other CurrentView fails the test.
    /// </summary>
    private static T Open<T>(NavigationItem item) where T : ViewModelBase
    {
        var main = Get<MainWindowViewModel>();
        main.NavigateTo(item);
        return Assert.IsType<T>(main.CurrentView);
    }

    [Fact]
    public async Task AfterASession_LogsShowFilterAndClear_HistoryListsIt_AboutShowsClientVersion()
    {
        // This loopback listener serves as the tunnel endpoint. It is stopped only after the
        // dispatcher work ends.
        var endpoint = new TcpListener(IPAddress.Loopback, 0);
        endpoint.Start();
        await HeadlessApp.RunAsync(async () =>
        {
            // A random suffix keeps the profile name unique in the config store shared across
            // tests.
            var name = "logged-" + Guid.NewGuid().ToString("N")[..6];
            // The endpoint's address and port appear in the log lines, which lets the search below
            // pick out this run's entries.
            await Get<IConfigRepository>().SaveRawAsync(name, $"[endpoint]\nhostname = \"127.0.0.1\"\naddresses = [\"{endpoint.LocalEndpoint}\"]\n\n[listener.socks]\naddress = \"127.0.0.1:1080\"\n");
            var vpn = Get<ITrustTunnelService>();
            vpn.BinaryPath = TestEnvironment.Stub("trusttunnel_client");
            await vpn.ConnectAsync((await Get<IConfigRepository>().LoadAsync(name))!);
            await TestEnvironment.WaitUntilAsync(() => vpn.CurrentState.Status == VpnStatus.Connected);
            await vpn.DisconnectAsync();
            // Log rows reach the database in 500 ms batches.
            await TestEnvironment.WaitUntilAsync(() => Get<ILogRepository>().GetBySourceAsync("TrustTunnel", searchText: endpoint.LocalEndpoint!.ToString()).Result.Count > 0);

            var logs = Open<LogsViewModel>(NavigationItem.Logs);
            logs.TunnelProtocolFilter = VpnProtocol.TrustTunnel;
            await logs.RefreshCommand.ExecuteAsync(null);
            Assert.Contains(logs.TrustTunnelLogs, e => e.Message.Contains("Using endpoint " + endpoint.LocalEndpoint));
            // Setting the search text is expected to refilter on its own, without Refresh, so the
            // result is polled.
            logs.TunnelSearchText = "Successfully connected";
            await TestEnvironment.WaitUntilAsync(() => logs.TrustTunnelLogs.Count > 0 && logs.TrustTunnelLogs.All(e => e.Message.Contains("Successfully connected")));
            await logs.ClearTunnelLogsCommand.ExecuteAsync(null);
            Assert.Empty(logs.TrustTunnelLogs);
            // Clearing affects the database as well as the list shown.
            Assert.Empty(await Get<ILogRepository>().GetBySourceAsync("TrustTunnel"));

            var history = Open<HistoryViewModel>(NavigationItem.History);
            await history.RefreshCommand.ExecuteAsync(null);
            var row = history.Sessions.First(s => s.ConfigName == name);
            Assert.Equal(SessionStatus.Success, row.Status);
            Assert.Contains(history.Events, e => e.Type == AppEventType.VpnConnected);

            var about = Open<AboutViewModel>(NavigationItem.About);
            await about.RefreshCommand.ExecuteAsync(null);
            Assert.Equal("1.0.0", about.TrustTunnelVersionText);
        });
        endpoint.Stop();
    }

    [Fact]
    public async Task Settings_ThemeAndLanguageApplyAtOnce_SaveWritesPathsAndAutostartEntry()
    {
        await HeadlessApp.RunAsync(async () =>
        {
            var settings = Open<SettingsViewModel>(NavigationItem.Settings);
            var theme = Get<ThemeService>();
            // The autostart entry lives under XDG_CONFIG_HOME, which points inside the test root.
            var autostart = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "autostart", "alvavik-vpn.desktop");

            settings.Language = "en";
            // Language applies at once: the same key resolves to different text right after each
            // switch.
            Assert.Equal("Settings", Loc.Get("nav_settings"));
            settings.Language = "ru";
            Assert.NotEqual("Settings", Loc.Get("nav_settings"));
            settings.Theme = AppTheme.SleepyPrincess;
            Assert.Equal(AppTheme.SleepyPrincess, theme.CurrentTheme);

            // The path is padded with spaces; the saved BinaryPath is expected to be trimmed.
            settings.BinaryPath = " " + TestEnvironment.Stub("trusttunnel_client") + " ";
            settings.AutoStart = true;
            await settings.SaveCommand.ExecuteAsync(null);
            // StatusMessage is passed as the failure text, so a failed save shows its reason.
            Assert.False(settings.HasError, settings.StatusMessage);
            Assert.True(File.Exists(autostart));
            Assert.Equal(TestEnvironment.Stub("trusttunnel_client"), Get<ITrustTunnelService>().BinaryPath);
            var json = await File.ReadAllTextAsync(Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "TalleTia", "settings.json"));
            Assert.Contains("\"Theme\": \"SleepyPrincess\"", json);
            Assert.Contains("\"AutoStart\": true", json);

            // Turning autostart off and saving again is expected to delete the entry.
            settings.AutoStart = false;
            await settings.SaveCommand.ExecuteAsync(null);
            Assert.False(File.Exists(autostart));
        });
    }
    [Fact]
    public async Task SettingsSavedAfterOnboarding_KeepsTheOnboardingsLanguageThemeAndClientPath()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // The folder holding trusttunnel_client goes first on PATH, so the wizard can find a
        // client there; the old PATH is put back afterwards.
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(TestEnvironment.Stub("trusttunnel_client")) + ":" + path);
        await HeadlessApp.RunAsync(async () =>
        {
            var settings = Get<ISettingsService>();
            var wizard = Get<OnboardingWizardViewModel>();
            // The Russian pick plus the flag resets leave a first run with a known language to
            // switch away from.
            await wizard.PickLanguageCommand.ExecuteAsync("ru");
            settings.Current.OnboardingCompleted = false;
            settings.Current.BinaryPath = null;
            // As at start, the Settings page is built before the wizard runs.
            var main = Get<MainWindowViewModel>();

            // The Settings page now exists, built from Russian settings; the English pick below
            // must still reach settings.json.
            await wizard.PickLanguageCommand.ExecuteAsync("en");
            // The four Next steps walk through the wizard, which then leaves onboarding, as
            // asserted below.
            await wizard.NextCommand.ExecuteAsync(null);
            await wizard.PickThemeCommand.ExecuteAsync(nameof(AppTheme.SleepyPrincess));
            await wizard.NextCommand.ExecuteAsync(null);
            await wizard.NextCommand.ExecuteAsync(null);
            await wizard.NextCommand.ExecuteAsync(null);
            Assert.False(main.IsOnboarding);
            var clientPath = Assert.IsType<string>(settings.Current.BinaryPath);

            main.NavigateTo(NavigationItem.Settings);
            // Saving from the page built before the wizard must keep the wizard's language, theme
            // and found client path.
            await Assert.IsType<SettingsViewModel>(main.CurrentView).SaveCommand.ExecuteAsync(null);
            var json = await File.ReadAllTextAsync(Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "TalleTia", "settings.json"));
            Assert.Contains("\"Language\": \"en\"", json);
            Assert.Contains("\"Theme\": \"SleepyPrincess\"", json);
            Assert.Contains($"\"BinaryPath\": \"{clientPath}\"", json);

            // The other tests expect a first run with no client found.
            settings.Current.OnboardingCompleted = false;
            // Both client paths are cleared and the settings saved, so later tests start with no
            // client found.
            settings.Current.BinaryPath = settings.Current.AmneziaWgBinaryPath = null;
            await settings.SaveAsync(settings.Current);
        });
        Environment.SetEnvironmentVariable("PATH", path);
    }

    [Fact]
    public async Task LogsToDate_IncludesTheWholePickedDay_AndLiveEntriesKeepToTheRangeAndTheCap()
    {
        await HeadlessApp.RunAsync(async () =>
        {
            var message = "today-" + Guid.NewGuid().ToString("N")[..6];
            await Get<ILogRepository>().InsertAsync(new LogEntry { Message = message, Source = "TrustTunnel" });
            var logs = Open<LogsViewModel>(NavigationItem.Logs);
            logs.TunnelProtocolFilter = VpnProtocol.TrustTunnel;
            // Today at local midnight for both ends: the range must cover the whole day to include
            // the entry inserted just now.
            logs.TunnelDateFrom = logs.TunnelDateTo = new DateTimeOffset(DateTime.Today);
            await logs.RefreshCommand.ExecuteAsync(null);
            Assert.Contains(logs.TrustTunnelLogs, e => e.Message == message);

            // A live line from the tunnel stays out of a range that ended yesterday.
            logs.TunnelProtocolFilter = null;
            // A range ending yesterday; live entries arriving after this refresh must stay out of
            // it.
            logs.TunnelDateFrom = logs.TunnelDateTo = new DateTimeOffset(DateTime.Today.AddDays(-1));
            await logs.RefreshCommand.ExecuteAsync(null);
            var awg = Get<IAmneziaWgService>();
            awg.BinaryPath = TestEnvironment.Stub("awg-quick");
            var name = "keyless-" + Guid.NewGuid().ToString("N")[..6];
            // The AmneziaWG profile has only a name and an address, which is enough for the client
            // from Stub("awg-quick") to emit log lines.
            await Get<IAmneziaWgConfigRepository>().SaveAsync(new AmneziaWgConfig { Name = name, Address = "10.66.0.2/32" });
            var live = new List<LogEntry>();
            using (awg.LogStream.Subscribe(e => { lock (live) live.Add(e); }))
                await awg.ConnectAsync(new VpnConfig { Name = name, Protocol = VpnProtocol.AmneziaWG });
            // The pause lets live entries reach the Logs view model before its list is checked.
            await Task.Delay(300);
            lock (live) Assert.NotEmpty(live);
            // live.Contains is used as a method group, testing each shown entry against the
            // collected live ones.
            Assert.DoesNotContain(logs.TrustTunnelLogs, live.Contains);

            // After a long session the shown app log keeps to the cap.
            var logger = Get<Microsoft.Extensions.Logging.ILogger<LogsViewModel>>();
            for (var i = 0; i <= 5_000; i++) Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(logger, "line {Number}", i);
            await TestEnvironment.WaitUntilAsync(() => logs.AppLogs.Any(e => e.Message.Contains("line 5000")));
            Assert.True(logs.AppLogs.Count <= 5_000);
        });
    }
}
