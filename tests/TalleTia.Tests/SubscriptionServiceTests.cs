using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Repositories;
using TalleTia.Infrastructure.Services;

namespace TalleTia.Tests;

public class SubscriptionServiceTests
{
    private static string Link(string name, string host)
    {
        // The TOML is encoded as base64url without padding: '+' becomes '-', '/' becomes '_' and
        // trailing '=' is trimmed.
        var toml = $"[endpoint]\nhostname = \"{host}\"\naddresses = [\"{host}:443\"]\n";
        var config = Convert.ToBase64String(Encoding.UTF8.GetBytes(toml)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return $"tt://import?name={name}&config={config}";
    }

    /// <summary>A feed on a loopback HttpListener that answers each request with the next (status, body).</summary>
    private static (string Url, HttpListener Listener) StartFeed(Queue<(int Status, string Body)> answers, List<string?> authHeaders)
    {
        // A TcpListener on port 0 finds a free port and is stopped so that HttpListener can take
        // it.
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/feed/";
        port.Stop();
        var listener = new HttpListener();
        // HttpListener prefixes must end with '/', which the feed URL does.
        listener.Prefixes.Add(url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener stops, and returning here ends the
                // loop.
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                authHeaders.Add(ctx.Request.Headers["Authorization"]);
                // Answers go out in request order, one per request; a fourth request would find
                // the queue empty and throw.
                var (status, body) = answers.Dequeue();
                ctx.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
        return (url, listener);
    }

    [Fact]
    public async Task Refresh_ImportsLinks_DropsVanishedProfiles_AndRecordsHttpErrors()
    {
        var configs = new ConfigRepository(NullLogger<ConfigRepository>.Instance);
        var repository = new SubscriptionRepository(NullLogger<SubscriptionRepository>.Instance);
        var service = new SubscriptionService(repository, configs,
            new DeeplinkService(NullLogger<DeeplinkService>.Instance),
            new GeoDataRepository(configs, NullLogger<GeoDataRepository>.Instance),
            Options.Create(new SubscriptionsOptions { DefaultTlsPrefix = "abcd" }),
            NullLogger<SubscriptionService>.Instance);

        var tag = Guid.NewGuid().ToString("N")[..6];
        var answers = new Queue<(int, string)>();
        answers.Enqueue((200, $"{Link("a" + tag, "10.0.0.1")}\nvless://unsupported\n{Link("b" + tag, "10.0.0.2")}\n"));
        answers.Enqueue((200, Link("a" + tag, "10.0.0.1")));
        answers.Enqueue((401, "no"));
        var auth = new List<string?>();
        var (url, listener) = StartFeed(answers, auth);
        try
        {
            var sub = new Subscription { Name = "feed", Url = url, Login = "user", Password = "pw" };

            var first = await service.RefreshAsync(sub);
            Assert.True(first.Success);
            Assert.Equal(new[] { "a" + tag, "b" + tag }, sub.ImportedProfileNames);
            Assert.Equal(1, sub.UnsupportedProfileCount);
            Assert.Null(sub.LastError);
            // Login and password go as Basic auth, which is base64 of "user:pw".
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:pw")), auth[0]);
            // The imported profile is expected to carry the DefaultTlsPrefix "abcd" as its
            // ClientRandom.
            Assert.Equal("abcd", ConfigRepository.ExtractExtras((await configs.LoadRawAsync("a" + tag))!).ClientRandom);

            // The second answer lists only the first link, so the b profile is removed.
            await service.RefreshAsync(sub);
            Assert.Equal(new[] { "a" + tag }, sub.ImportedProfileNames);
            Assert.Null(await configs.LoadAsync("b" + tag));

            // The 401 is recorded as "Unauthorized|HTTP 401" on the stored subscription, and the
            // profile imported earlier stays.
            var denied = await service.RefreshAsync(sub);
            Assert.False(denied.Success);
            Assert.Equal("Unauthorized|HTTP 401", (await repository.GetAsync(sub.Id))!.LastError);
            Assert.NotNull(await configs.LoadAsync("a" + tag));
        }
        finally
        {
            listener.Stop();
        }
    }
}
