using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Repositories;
using TalleTia.Infrastructure.Services;

namespace TalleTia.Tests;

public class UpdateServiceTests
{
    [Fact]
    public async Task Check_FindsNewerPackageInFeed_AndStaysQuietWhenSkipped()
    {
        // Version 999.0.0 is newer than any installed build.
        var (server, url) = TestEnvironment.StartServer("update-feed", "--dir", Path.Combine(TestEnvironment.Root, "feed"), "--version", "999.0.0");
        var settings = new SettingsService(NullLogger<SettingsService>.Instance);
        // Settings persist across tests, so a leftover skip or applied version would hide the
        // update.
        settings.Current.SkippedUpdateVersion = settings.Current.LastAppliedUpdateVersion = null;
        // Nothing is expected on loopback port 9, so the check must fall back to the feed URL.
        var service = new LinuxPackageUpdateService(settings, new EventRepository(await TestEnvironment.NewDatabaseAsync()),
            Options.Create(new UpdatesOptions { FeedBaseUrl = "http://127.0.0.1:9/unreachable", FeedBaseUrlFallback = url }),
            NullLogger<LinuxPackageUpdateService>.Instance);
        try
        {
            UpdateInfo? raised = null;
            service.UpdateAvailable += (_, info) => raised = info;

            var found = await service.CheckForUpdateAsync();
            Assert.NotNull(found);
            Assert.Equal(new Version(999, 0, 0), found.Version);
            Assert.Contains("/stable/linux-", found.DownloadUrl);
            Assert.EndsWith("/talletia_999.0.0_all.deb", found.DownloadUrl);
            Assert.Contains("Stand-in release notes", found.ChangelogMarkdown);
            Assert.Same(found, raised);
            Assert.NotNull(settings.Current.LastUpdateCheck);

            settings.Current.SkippedUpdateVersion = "999.0.0";
            Assert.Null(await service.CheckForUpdateAsync());

            // Release notes that outlast the request timeout give empty notes, not an exception.
            var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // The listener accepts but never answers, so the 300 ms client timeout fires.
            silent.Start();
            using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(300) };
            Assert.Equal("", await UpdateService.TryDownloadVersionedReleaseNotesAsync(http, $"http://{silent.LocalEndpoint}",
                new Version(1, 0), new Version(2, 0), NullLogger.Instance, CancellationToken.None));
            silent.Stop();
        }
        finally
        {
            // Restores and saves the skip because the settings file is shared with later tests.
            settings.Current.SkippedUpdateVersion = null;
            await settings.SaveAsync(settings.Current);
            server.Kill();
        }
    }
}
