/*
 * Runs the installer services directly, without the headless app, against a release-server process
 * started per test. The TrustTunnel test stands up a privileged helper host on a Unix socket, then
 * lists, downloads and installs a release through it and checks that detection finds the client.
 * The AmneziaWG test corrupts a published checksum and expects the download to be refused.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Platform;
using TalleTia.Infrastructure.Repositories;
using TalleTia.Infrastructure.Services;

namespace TalleTia.Tests;

public class InstallerTests
{
    /// <summary>
    /// A Linux platform service built on a real ConfigRepository, with logging discarded.
    /// </summary>
    private static LinuxPlatformService Platform() => new(
        new ConfigRepository(NullLogger<ConfigRepository>.Instance), NullLogger<LinuxPlatformService>.Instance);

    [Fact]
    public async Task TrustTunnel_ReleasesDownloadInstall_ThenDetectionFindsClient()
    {
        var (server, url) = TestEnvironment.StartServer("release-server", "--dir", Path.Combine(TestEnvironment.Root, "releases-tt"));
        var socket = Path.Combine(TestEnvironment.Root, "installer-helper.sock");
        // The helper host listens on a socket under the test root; the client below connects only
        // once the socket file exists.
        var host = LinuxPrivilegedHelperHost.RunAsync(socket);
        await TestEnvironment.WaitUntilAsync(() => File.Exists(socket));
        var helper = new LinuxPrivilegedHelper(NullLogger<LinuxPrivilegedHelper>.Instance, socket);
        try
        {
            var installer = new InstallerService(Platform(), NullLogger<InstallerService>.Instance, helper,
                GitHubClientFactory.Create(url));

            var release = Assert.Single(await installer.GetReleasesAsync());
            Assert.True(release.IsLatest);
            var reports = new List<DownloadProgress>();
            // Collects progress reports; the test only needs the download to finish and return an
            // archive path.
            var archive = await installer.DownloadAsync(release, new Progress<DownloadProgress>(reports.Add));
            await installer.InstallAsync(archive);

            var detected = await installer.DetectAsync();
            Assert.True(detected.Found);
            Assert.Equal("/opt/trusttunnel/trusttunnel_client", detected.Path);
            Assert.Equal("1.0.0", detected.Version);
        }
        finally
        {
            await helper.DisposeAsync();
            // Disposing the client lets the host finish; the wait caps at ten seconds so a stuck
            // host fails the test instead of hanging it.
            await host.WaitAsync(TimeSpan.FromSeconds(10));
            server.Kill();
            // Removes the installed client so the next run starts with nothing detected.
            if (Directory.Exists("/opt/trusttunnel")) Directory.Delete("/opt/trusttunnel", true);
        }
    }

    [Fact]
    public async Task AmneziaWg_TamperedChecksum_IsRefused()
    {
        var dir = Path.Combine(TestEnvironment.Root, "releases-awg");
        var (server, url) = TestEnvironment.StartServer("release-server", "--dir", dir);
        try
        {
            var sums = Path.Combine(dir, "SHA256SUMS");
            // Overwrites the first 64 characters of each line naming amneziawg, the hex SHA-256
            // digest in a SHA256SUMS line, with zeros, keeping the filename part.
            await File.WriteAllLinesAsync(sums, (await File.ReadAllLinesAsync(sums))
                .Select(l => l.Contains("amneziawg") ? new string('0', 64) + l[64..] : l));
            var installer = new AmneziaWgInstallerService(Platform(), NullLogger<AmneziaWgInstallerService>.Instance,
                gitHub: GitHubClientFactory.Create(url), repository: "amnezia-vpn/amneziawg-tools");

            var release = Assert.Single(await installer.GetReleasesAsync());
            // The mismatch must surface as an InvalidOperationException whose message mentions
            // SHA256.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => installer.DownloadAsync(release, new Progress<DownloadProgress>()));
            Assert.Contains("SHA256", error.Message);
        }
        finally
        {
            server.Kill();
        }
    }
}
