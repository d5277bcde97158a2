using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using TalleTia.App.ViewModels;
using TalleTia.App.ViewModels.Diagnostics;
using TalleTia.App.ViewModels.Installer;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;

namespace TalleTia.Tests;

/// <summary>Installer and Diagnostics, reached by navigating MainWindowViewModel (the licence gate hides the nav).</summary>
[Collection("App")]
public class InstallerAndDiagnosticsTests
{
    /// <summary>
    /// Resolves from the shared headless app's container; throws if the type is not registered.
    /// </summary>
    private static T Get<T>() where T : notnull => HeadlessApp.Services.GetRequiredService<T>();

    [Fact]
    public async Task Installer_ListsReleasesFromTheServer_AndShowsAnErrorWhenItIsDown()
    {
        await HeadlessApp.RunAsync(async () =>
        {
            var main = Get<MainWindowViewModel>();
            // Navigating sets CurrentView, which the next line checks is the installer view model.
            main.NavigateTo(NavigationItem.Installer);
            var installer = Assert.IsType<InstallerViewModel>(main.CurrentView);
            // The same detection-to-version flow runs once per protocol on the same view model,
            // with InitializeAsync resetting it each time.
            foreach (var protocol in new[] { VpnProtocol.TrustTunnel, VpnProtocol.AmneziaWG })
            {
                installer.SelectedProtocol = protocol;
                await installer.InitializeAsync();
                // No client is installed in the test environment, so detection must report not
                // found before moving on.
                Assert.False(installer.DetectionResult!.Found);
                await installer.NextStepCommand.ExecuteAsync(null);
                Assert.Null(installer.ErrorMessage);
                Assert.Equal(InstallerStep.VersionSelect, installer.CurrentStep);
                // The release server is expected to list v1.0.0 and mark it as the latest for both
                // protocols.
                Assert.Contains(installer.Releases, r => r.IsLatest && r.TagName == "v1.0.0");
            }

            // Kills the shared release server, so any later test that needs it will find it gone.
            HeadlessApp.ReleaseServer.Process.Kill();
            HeadlessApp.ReleaseServer.Process.WaitForExit();
            await installer.InitializeAsync();
            await installer.NextStepCommand.ExecuteAsync(null);
            Assert.NotNull(installer.ErrorMessage);
            // A failed release fetch leaves the wizard on Detection with an error instead of
            // advancing.
            Assert.Equal(InstallerStep.Detection, installer.CurrentStep);
        });
    }

    /// <summary>
    /// The stub API answers 200 with a JSON body only for the right bearer token and 401 otherwise,
    /// so the same command yields Success and then Failure.
    /// </summary>
    [Fact]
    public async Task Diagnostics_ValidatesServerApiWithTheTypedToken()
    {
        // Binds port 0 to get a free port number, then releases it so HttpListener can claim it
        // for the URL.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        using var api = new HttpListener();
        api.Prefixes.Add(url);
        api.Start();
        _ = Task.Run(async () =>
        {
            // Serves requests until api.Stop ends listening after the app run.
            while (api.IsListening)
            {
                var ctx = await api.GetContextAsync();
                var ok = ctx.Request.Headers["Authorization"] == "Bearer right-token";
                ctx.Response.StatusCode = ok ? 200 : 401;
                // Doubled braces are literal braces in the interpolated string; the "O" format
                // writes checkedAt as a round-trip ISO 8601 UTC time.
                var body = Encoding.UTF8.GetBytes(ok ? $"{{\"product\":\"server\",\"api\":\"v1\",\"checkedAt\":\"{DateTime.UtcNow:O}\"}}" : "{}");
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });

        await HeadlessApp.RunAsync(async () =>
        {
            var main = Get<MainWindowViewModel>();
            main.NavigateTo(NavigationItem.Diagnostics);
            var diagnostics = Assert.IsType<DiagnosticsViewModel>(main.CurrentView);
            diagnostics.ServerDiagnosticsApiUrl = url;

            diagnostics.ServerDiagnosticsToken = "right-token";
            await diagnostics.ValidateServerApiCommand.ExecuteAsync(null);
            // The server API check produces a single test item, whose status is taken straight
            // from the stub's answer.
            Assert.Equal(DiagnosticTestStatus.Success, Assert.Single(diagnostics.Tests).Status);

            diagnostics.ServerDiagnosticsToken = "wrong-token";
            await diagnostics.ValidateServerApiCommand.ExecuteAsync(null);
            Assert.Equal(DiagnosticTestStatus.Failure, Assert.Single(diagnostics.Tests).Status);
            // With its only item failed, the overall verdict is Failure as well.
            Assert.Equal(DiagnosticTestStatus.Failure, diagnostics.OverallVerdict);
        });
        api.Stop();
    }

    /// <summary>
    /// Runs full connection diagnostics on a saved local profile with the stub client and expects
    /// no stage left Pending or Running.
    /// </summary>
    [Fact]
    public async Task Diagnostics_RunOnALocalProfile_GivesEveryStageAVerdict()
    {
        var endpoint = new TcpListener(IPAddress.Loopback, 0);
        endpoint.Start();
        // Accepts and at once drops each connection, enough for a TCP reachability check to
        // succeed.
        _ = Task.Run(async () => { while (true) (await endpoint.AcceptTcpClientAsync()).Dispose(); });
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var web = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add(web);
        http.Start();
        // Answers every path with the same plain-text "ip=" line, so one listener serves both the
        // HTTP probe and the public IP lookup.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                await ctx.Response.OutputStream.WriteAsync("ip=127.0.0.1\n"u8.ToArray());
                ctx.Response.Close();
            }
        });

        await HeadlessApp.RunAsync(async () =>
        {
            // Changes the options object in place, so the diagnostics run reads these URLs instead
            // of the configured ones.
            var connectivity = Get<Microsoft.Extensions.Options.IOptions<TalleTia.Core.Models.ConnectivityOptions>>().Value;
            connectivity.HttpProbeUrl = web;
            connectivity.PublicIpUrl = web + "ip";
            var name = "diag-" + Guid.NewGuid().ToString("N")[..6];
            await Get<IConfigRepository>().SaveRawAsync(name, $"[endpoint]\nhostname = \"127.0.0.1\"\naddresses = [\"{endpoint.LocalEndpoint}\"]\n\n[listener.socks]\naddress = \"127.0.0.1:1080\"\n");
            var settings = Get<ISettingsService>();
            settings.Current.ActiveConfigPath = name;
            settings.Current.ActiveProtocol = VpnProtocol.TrustTunnel;
            // Making the profile active and saving settings is what lets Diagnostics pick it up as
            // the selected profile.
            await settings.SaveAsync(settings.Current);
            Get<ITrustTunnelService>().BinaryPath = TestEnvironment.Stub("trusttunnel_client");

            var main = Get<MainWindowViewModel>();
            main.NavigateTo(NavigationItem.Diagnostics);
            var diagnostics = Assert.IsType<DiagnosticsViewModel>(main.CurrentView);
            // The view model loads the active profile after navigation, so the run waits until a
            // profile is selected.
            await TestEnvironment.WaitUntilAsync(() => diagnostics.HasSelectedProfile);
            await diagnostics.RunConnectionDiagnosticsCommand.ExecuteAsync(null);

            Assert.Equal(diagnostics.TotalCount, diagnostics.CompletedCount);
            Assert.All(diagnostics.Tests, t => Assert.DoesNotContain(t.Status, new[] { DiagnosticTestStatus.Pending, DiagnosticTestStatus.Running }));
            Assert.NotEqual(DiagnosticTestStatus.Pending, diagnostics.OverallVerdict);
            // After the run the TrustTunnel service is expected back in Disconnected.
            Assert.Equal(VpnStatus.Disconnected, Get<ITrustTunnelService>().CurrentState.Status);
        });
        http.Stop();
        endpoint.Stop();
    }

    /// <summary>
    /// Results survive a refresh for the same active profile and are reset to Pending when the
    /// active profile changes, which also disables export.
    /// </summary>
    [Fact]
    public async Task Diagnostics_ResultsStayForTheSameProfile_AndAreClearedWhenTheActiveProfileChanges()
    {
        await HeadlessApp.RunAsync(async () =>
        {
            var settings = Get<ISettingsService>();
            settings.Current.ActiveConfigPath = "alpha";
            var diagnostics = Get<DiagnosticsViewModel>();
            // No API URL is set here, and the test expects this lone check to end as Warning.
            await diagnostics.ValidateServerApiCommand.ExecuteAsync(null);

            // Same profile "alpha", so the Warning result and the enabled export survive the
            // refresh.
            await diagnostics.RefreshActiveConfigAsync();
            Assert.Equal(DiagnosticTestStatus.Warning, Assert.Single(diagnostics.Tests).Status);
            Assert.True(diagnostics.ExportReportCommand.CanExecute(null));

            // The active path is changed in memory only; the refresh picks up the new name and
            // resets every item.
            settings.Current.ActiveConfigPath = "beta";
            await diagnostics.RefreshActiveConfigAsync();
            Assert.Equal("beta", diagnostics.SelectedProfileName);
            Assert.All(diagnostics.Tests, t => Assert.Equal(DiagnosticTestStatus.Pending, t.Status));
            Assert.Equal(DiagnosticTestStatus.Pending, diagnostics.OverallVerdict);
            Assert.False(diagnostics.ExportReportCommand.CanExecute(null));
        });
    }

    /// <summary>
    /// Feeds the parser a ping summary: the counts, the loss percentage and the min/avg/max/mdev
    /// figures map onto the stats, with mdev read as jitter.
    /// </summary>
    [Fact]
    public void PingSummary_IsParsed_AndAMissingSummaryCountsAsTotalLoss()
    {
        var stats = DiagnosticsViewModel.ParsePingOutput(
            "20 packets transmitted, 15 received, 25% packet loss, time 9573ms\nrtt min/avg/max/mdev = 1.234/5.678/9.012/0.345 ms\n", 20);
        Assert.Equal((20, 15, 1.234, 5.678, 9.012, 0.345), (stats.SentCount, stats.ReceivedCount, stats.MinMs, stats.AvgMs, stats.MaxMs, stats.JitterMs));
        Assert.Equal(25, stats.PacketLossPercent);

        // With no summary line the parser reports 100% loss for the 20 expected packets.
        var none = DiagnosticsViewModel.ParsePingOutput("ping: unknown host", 20);
        Assert.Equal(100, none.PacketLossPercent);
    }

    /// <summary>
    /// Skipped items take no part in the verdict, the worst finished status wins, and
    /// recommendations are trimmed and de-duplicated.
    /// </summary>
    [Fact]
    public async Task Verdict_IsTheWorstFinishedStatus_AndRecommendationsAreDistinct()
    {
        await HeadlessApp.RunAsync(() =>
        {
            var diagnostics = Get<DiagnosticsViewModel>();
            DiagnosticTestItem Item(DiagnosticTestStatus status, string? advice)
                => new("diagnostics_test_server_api_name", "diagnostics_test_server_api_desc") { Status = status, Recommendation = advice };

            // Success, Skipped and two Warnings give Warning; "check A" and "check A " collapse to
            // one recommendation after trimming.
            diagnostics.Tests = [Item(DiagnosticTestStatus.Success, null), Item(DiagnosticTestStatus.Skipped, null), Item(DiagnosticTestStatus.Warning, "check A"), Item(DiagnosticTestStatus.Warning, "check A ")];
            diagnostics.RecalculateVerdict();
            Assert.Equal(DiagnosticTestStatus.Warning, diagnostics.OverallVerdict);
            Assert.Equal(["check A"], diagnostics.Recommendations);

            diagnostics.Tests = [Item(DiagnosticTestStatus.Warning, null), Item(DiagnosticTestStatus.Failure, "fix B")];
            diagnostics.RecalculateVerdict();
            Assert.Equal(DiagnosticTestStatus.Failure, diagnostics.OverallVerdict);

            // With only a Skipped item nothing has finished, so the verdict stays Pending.
            diagnostics.Tests = [Item(DiagnosticTestStatus.Skipped, null)];
            diagnostics.RecalculateVerdict();
            Assert.Equal(DiagnosticTestStatus.Pending, diagnostics.OverallVerdict);
            // The delegate is synchronous, so it returns a completed task to fit RunAsync.
            return Task.CompletedTask;
        });
    }
}
