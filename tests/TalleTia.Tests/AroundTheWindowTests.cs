using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using TalleTia.App.Services;
using TalleTia.App.ViewModels;
using TalleTia.App.ViewModels.Settings;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Infrastructure.Platform;

namespace TalleTia.Tests;

/// <summary>Jobs outside the screens: app updates, startup checks and the program's other modes.</summary>
[Collection("App")]
public class AroundTheWindowTests
{
    private static T Get<T>() where T : notnull => HeadlessApp.Services.GetRequiredService<T>();

    private static Process StartApp(params string[] args)
    {
        // Runs the built app through the dotnet host with both output streams redirected.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TalleTia.App.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }

    [Fact]
    public async Task UpdateCheckFromSettings_OffersTheFeedVersion_InstallsThePackage_AndSkipSilencesIt()
    {
        await HeadlessApp.RunAsync(async () =>
        {
            var main = Get<MainWindowViewModel>();
            main.NavigateTo(NavigationItem.Settings);
            var settings = Assert.IsType<SettingsViewModel>(main.CurrentView);
            await settings.CheckForUpdatesCommand.ExecuteAsync(null);
            // The status text must name 999.0.0, the version the test feed offers.
            Assert.Contains("999.0.0", settings.StatusMessage);
            await TestEnvironment.WaitUntilAsync(() => main.Updater.HasPendingUpdate);
            Assert.Equal("999.0.0", main.Updater.NewVersionText);

            await main.Updater.InstallUpdateCommand.ExecuteAsync(null);
            Assert.Null(main.Updater.ErrorMessage);
            var dpkg = Process.Start(new ProcessStartInfo("dpkg", "-s talletia-standin") { RedirectStandardOutput = true })!;
            var status = await dpkg.StandardOutput.ReadToEndAsync();
            // The package is removed before the assertion, so a failing check does not leave it
            // installed.
            Process.Start("dpkg", "-r talletia-standin")!.WaitForExit();
            Assert.Contains("Version: 999.0.0", status);

            // A skipped version is not offered again.
            Get<ISettingsService>().Current.LastAppliedUpdateVersion = null;
            // LastAppliedUpdateVersion was cleared first: after the install it holds 999.0.0, and
            // with the running version below that, the loop guard would suppress the offer.
            await settings.CheckForUpdatesCommand.ExecuteAsync(null);
            await TestEnvironment.WaitUntilAsync(() => main.Updater.HasPendingUpdate);
            await main.Updater.SkipVersionCommand.ExecuteAsync(null);
            Assert.Equal("999.0.0", Get<ISettingsService>().Current.SkippedUpdateVersion);
            Assert.Null(await Get<IUpdateService>().CheckForUpdateAsync());
            // The skip is reset and saved so that later tests in the same collection see the
            // update again.
            Get<ISettingsService>().Current.SkippedUpdateVersion = null;
            await Get<ISettingsService>().SaveAsync(Get<ISettingsService>().Current);
        });
    }

    [Fact]
    public async Task DpiToolProcess_IsDetectedByName()
    {
        var tool = Path.Combine(TestEnvironment.Root, "byedpi");
        // A copy of sleep named byedpi, so detection can rely only on the process name.
        File.Copy("/usr/bin/sleep", tool, overwrite: true);
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var process = Process.Start(tool, "30");
        try
        {
            await TestEnvironment.WaitUntilAsync(() => LocalDpiToolDetector.Detect().Any(t => t.ProcessId == process.Id));
            Assert.Equal("ByeDPI", LocalDpiToolDetector.Detect().First(t => t.ProcessId == process.Id).Label);
        }
        finally
        {
            // Killed in finally so the 30-second sleep never outlives a failed test.
            process.Kill();
        }
    }

    [Fact]
    public async Task PrivilegedHelperMode_ServesUntilItsClientLeaves_AndWindowsModesExitWith2()
    {
        using (var windowsMode = StartApp("--windows-vpn-helper"))
        {
            await windowsMode.WaitForExitAsync();
            // The Windows-only mode exits with code 2 on this platform.
            Assert.Equal(2, windowsMode.ExitCode);
        }

        var socket = Path.Combine(TestEnvironment.Root, "app-helper.sock");
        using var helper = StartApp("--privileged-helper", "--socket", socket);
        await TestEnvironment.WaitUntilAsync(() => File.Exists(socket), 30000);
        // Port 0 takes any free port; its endpoint goes into the config the tunnel client connects
        // to.
        var server = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        server.Start();
        var config = Path.Combine(TestEnvironment.Root, "app-helper.toml");
        await File.WriteAllTextAsync(config, $"[endpoint]\naddresses = [\"{server.LocalEndpoint}\"]\n");
        var client = new WindowsVpnServiceClient(NullLogger.Instance, socket);
        var lines = new List<string>();
        client.VpnLogReceived += (_, line) => { lock (lines) lines.Add(line); };
        await client.SendAsync("vpn-start", new { binary = TestEnvironment.Stub("trusttunnel_client"), configPath = config, logLevel = "info" });
        await TestEnvironment.WaitUntilAsync(() => { lock (lines) return lines.Any(l => l.Contains("Successfully connected")); });

        await client.DisposeAsync();
        // Disposing the client is what ends the helper, which must then exit within 15 s with code
        // 0.
        await helper.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
        Assert.Equal(0, helper.ExitCode);
        await TestEnvironment.WaitUntilAsync(() => Process.GetProcessesByName("trusttunnel_client").Length == 0);
        server.Stop();
    }
}
