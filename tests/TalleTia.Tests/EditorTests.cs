/*
 * Drives the profile editors the way the Dashboard opens them, in the shared headless app, and
 * checks what ends up on disk. OpenAsync subscribes to the Dashboard's editor event, runs either
 * the new-profile or the edit command, and waits for the editor to arrive. WriteDat and its
 * helpers hand-build small protobuf geo files so that the TrustTunnel test can load categories
 * from them. Both tests end with a rename to a 300-character name, which must fail and leave the
 * saved profile under its old name.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using TalleTia.App.Services;
using TalleTia.App.ViewModels.Configs;
using TalleTia.App.ViewModels.Dashboard;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Infrastructure.Repositories;

namespace TalleTia.Tests;

/// <summary>The profile editors as the Dashboard opens them.</summary>
[Collection("App")]
public class EditorTests
{
    /// <summary>
    /// Resolves from the headless app's container; GetRequiredService throws when the type is not
    /// registered, so a missing registration fails the test at this call.
    /// </summary>
    private static T Get<T>() where T : notnull => HeadlessApp.Services.GetRequiredService<T>();

    /// <summary>
    /// With no item it opens a blank editor through the new-profile command; with an item it opens
    /// that profile through the edit command, and both hand back the editor the Dashboard raises.
    /// </summary>
    private static async Task<ConfigEditorViewModel> OpenAsync(DashboardViewModel dashboard, ProfileItem? item = null)
    {
        ConfigEditorViewModel? editor = null;
        // Subscribes before the command runs so an event raised during the command is not missed;
        // the handler stays attached but only writes to this call's local.
        dashboard.EditProfileRequested += (_, e) => editor = e;
        if (item is null)
            await dashboard.OpenNewProfileEditorCommand.ExecuteAsync(null);
        else
            await dashboard.OpenEditorCommand.ExecuteAsync(item);
        // Waits on the captured value rather than assuming the event fired before the command's
        // task completed.
        await TestEnvironment.WaitUntilAsync(() => editor is not null);
        return editor!;
    }

    // V2Fly's protobuf: a list of entries (field 1), each a code (1) and CIDRs or domains (2).
    private static byte[] Field(int number, byte[] body) => [(byte)(number << 3 | 2), (byte)body.Length, .. body];
    /// <summary>
    /// Length-delimited string field: the UTF-8 bytes of text under the given field number.
    /// </summary>
    private static byte[] Str(int number, string text) => Field(number, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Writes one entry, wrapped as field 1 of the top-level list, to a file under the test root
    /// and returns its full path for the editor's dat-path fields.
    /// </summary>
    private static string WriteDat(string name, byte[] entry)
    {
        var path = Path.Combine(TestEnvironment.Root, name);
        File.WriteAllBytes(path, Field(1, entry));
        return path;
    }

    [Fact]
    public async Task TrustTunnelEditor_NewProfileWithRulesAndGeoData_SavesReopensAndMergesIntoStagedToml()
    {
        var geoIp = WriteDat("geoip.dat", [.. Str(1, "XX"), .. Field(2, [.. Field(1, [10, 9, 0, 0]), 0x10, 16])]);
        // One GeoSite entry "ADS" whose domain (field 2) holds a varint field 1 and the domain
        // text as field 2; only the text is checked later.
        var geoSite = WriteDat("geosite.dat", [.. Str(1, "ADS"), .. Field(2, [0x08, 2, .. Str(2, "ads.example")])]);

        // Port 0 makes the OS pick a free loopback port, so the profile points at a real listening
        // endpoint without a fixed port.
        var endpoint = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        endpoint.Start();
        var address = endpoint.LocalEndpoint.ToString()!;

        await HeadlessApp.RunAsync(async () =>
        {
            var dashboard = Get<DashboardViewModel>();
            var editor = await OpenAsync(dashboard);
            Assert.True(editor.IsNew);
            // A random six-hex-character suffix keeps the name unique in the shared app, so the
            // duplicate-name check further down is the only clash.
            var name = "edited-" + Guid.NewGuid().ToString("N")[..6];
            editor.Name = name;
            editor.Hostname = "127.0.0.1";
            editor.AddressesText = address;
            editor.NewRuleCidr = "192.168.0.0/16";
            editor.NewRuleAction = RuleAction.Deny;
            editor.AddRuleCommand.Execute(null);
            editor.GeoIpDatPath = geoIp;
            await editor.LoadGeoIpCategoriesCommand.ExecuteAsync(null);
            // Category matching is exact for GeoIP here but case-insensitive for GeoSite below, so
            // the test does not depend on how the loader cases site codes.
            editor.GeoIpCategories.Single(c => c.Category == "XX").IsChecked = true;
            editor.NewGeoIpTarget = GeoRouteTarget.ExcludedRoutes;
            editor.AddGeoIpCategoriesCommand.Execute(null);
            editor.GeoSiteDatPath = geoSite;
            await editor.LoadGeoSiteCategoriesCommand.ExecuteAsync(null);
            editor.GeoSiteCategories.Single(c => c.Category.Equals("ADS", StringComparison.OrdinalIgnoreCase)).IsChecked = true;
            editor.AddGeoSiteCategoriesCommand.Execute(null);
            await editor.SaveCommand.ExecuteAsync(null);
            // Passes the status message as the failure text so a failed save shows its reason.
            Assert.False(editor.HasError, editor.StatusMessage);

            // Reads the saved TOML text as stored; ExtractExtras then pulls out the app's own
            // additions, here expected to be exactly the one CIDR rule.
            var toml = (await Get<IConfigRepository>().LoadRawAsync(name))!;
            var extras = ConfigRepository.ExtractExtras(toml);
            Assert.Equal("192.168.0.0/16", Assert.Single(extras.RoutingRules!).Cidr);

            // Reopens through the edit path and checks that the address, the Deny rule and one
            // entry each of GeoIP and GeoSite come back from storage.
            var reopened = await OpenAsync(dashboard, new ProfileItem(name, address, false, VpnProtocol.TrustTunnel));
            Assert.Equal(address, reopened.AddressesText.Trim());
            Assert.Equal(RuleAction.Deny, Assert.Single(reopened.Rules).Action);
            Assert.Single(reopened.GeoIpRules);
            Assert.Single(reopened.GeoSites);

            // A rename whose save fails keeps the profile under its old name.
            reopened.Name = new string('r', 300);
            // A 300-character name is expected to make the save fail; the next assertion checks
            // the file under the old name still loads.
            await reopened.SaveCommand.ExecuteAsync(null);
            Assert.True(reopened.HasError);
            Assert.NotNull(await Get<IConfigRepository>().LoadRawAsync(name));

            // A name another profile already has is refused.
            var other = await OpenAsync(dashboard);
            other.Name = name;
            await other.SaveCommand.ExecuteAsync(null);
            // The error is compared with the localized text, so it follows whatever language Loc
            // resolves.
            Assert.Equal(Loc.Get("config_editor_error_name_exists"), other.StatusMessage);

            // Connecting stages the profile with the geo data merged in.
            var vpn = Get<ITrustTunnelService>();
            // Points the service at a stub client so Connected can be reached without a real
            // tunnel binary.
            vpn.BinaryPath = TestEnvironment.Stub("trusttunnel_client");
            await vpn.ConnectAsync((await Get<IConfigRepository>().LoadAsync(name))!);
            await TestEnvironment.WaitUntilAsync(() => vpn.CurrentState.Status == VpnStatus.Connected);
            // The staged copy is read from the temp directory under TalleTia/staged, named after
            // the profile; it must carry the GeoIP CIDR and the GeoSite domain merged in.
            var staged = await File.ReadAllTextAsync(Path.Combine(Path.GetTempPath(), "TalleTia", "staged", name + ".toml"));
            Assert.Contains("10.9.0.0/16", staged);
            Assert.Contains("ads.example", staged);
            await vpn.DisconnectAsync();
        });
        // Stopped only after the app run, because the profile, the reopen and the connect all use
        // this address.
        endpoint.Stop();
    }

    /// <summary>
    /// An AmneziaWG profile is seeded through its repository, then edited on the form tab and on
    /// the raw tab before saving.
    /// </summary>
    [Fact]
    public async Task AmneziaWgEditor_BothTabs_ValidateNamesMissingKey_ThenSaves()
    {
        await HeadlessApp.RunAsync(async () =>
        {
            var name = "awg-edit-" + Guid.NewGuid().ToString("N")[..6];
            // The key fields are placeholder base64 strings; they only need to be present so the
            // profile loads into the editor.
            await Get<IAmneziaWgConfigRepository>().SaveAsync(new TalleTia.Core.Models.AmneziaWgConfig
            {
                Name = name, PrivateKey = "cHJpdmF0ZQ==", Address = "10.66.0.2/32", PeerPublicKey = "cHVibGlj", Endpoint = "127.0.0.1:51820",
            });
            var dashboard = Get<DashboardViewModel>();
            AmneziaWgConfigEditorViewModel? editor = null;
            dashboard.EditAmneziaProfileRequested += (_, e) => editor = e;
            await dashboard.OpenEditorCommand.ExecuteAsync(new ProfileItem(name, "127.0.0.1:51820", false, VpnProtocol.AmneziaWG));
            await TestEnvironment.WaitUntilAsync(() => editor is not null);

            // An empty private key must fail validation with a message naming the PrivateKey
            // field.
            editor!.PrivateKey = "";
            await editor.ValidateCommand.ExecuteAsync(null);
            Assert.True(editor.HasError);
            Assert.Contains("PrivateKey", editor.StatusMessage);

            editor.PrivateKey = "bmV3a2V5";
            editor.Jc = 7;
            // Tab 1 holds the raw text; the assertions below expect the key and Jc set on the form
            // before the switch to appear in the saved file alongside the raw MTU edit.
            editor.SelectedTabIndex = 1;
            // Relies on the raw text holding "MTU = 1280"; if it does not, Replace changes nothing
            // and the MTU assertion fails.
            editor.RawConf = editor.RawConf.Replace("MTU = 1280", "MTU = 1300");
            await editor.SaveCommand.ExecuteAsync(null);
            Assert.False(editor.HasError, editor.StatusMessage);

            // The saved file is located through the repository's own path, so the check does not
            // assume where configs live.
            var conf = await File.ReadAllTextAsync(Get<IAmneziaWgConfigRepository>().GetConfigFilePath(name));
            Assert.Contains("PrivateKey = bmV3a2V5", conf);
            Assert.Contains("Jc = 7", conf);
            Assert.Contains("MTU = 1300", conf);

            // A rename whose save fails keeps the profile under its old name.
            editor.SelectedTabIndex = 0;
            editor.Name = new string('r', 300);
            await editor.SaveCommand.ExecuteAsync(null);
            Assert.True(editor.HasError);
            Assert.True(File.Exists(Get<IAmneziaWgConfigRepository>().GetConfigFilePath(name)));
        });
    }
}
