/*
 * Drives a helper host and WindowsVpnServiceClient over a Unix socket that carries one JSON object
 * per line. The first test starts the host on a fresh socket path and gives it a TOML config whose
 * endpoint is a loopback TCP listener. It then sends vpn-start, once with a bad log level and once
 * with a good one, and reads the client's log and exit events. The second test puts its own
 * service on the socket. That service closes the first connection after one reply and answers one
 * command with a non-boolean ok, so the client must reconnect and keep reading.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using TalleTia.Infrastructure.Platform;

namespace TalleTia.Tests;

public class LinuxPrivilegedHelperHostTests
{
    [Fact]
    public async Task Host_StartsClientThroughVpnStart_AndReportsLinesAndExit()
    {
        var socket = Path.Combine(TestEnvironment.Root, $"helper-{Guid.NewGuid():N}.sock");
        var host = LinuxPrivilegedHelperHost.RunAsync(socket);
        // RunAsync is not awaited here; the socket file appearing is the signal that the host is
        // listening, polled for up to 10 s.
        await TestEnvironment.WaitUntilAsync(() => File.Exists(socket));

        // Port 0 lets the OS choose a free port; the listener only has to exist so the client
        // process has an address to reach.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var config = Path.Combine(TestEnvironment.Root, $"helper-{Guid.NewGuid():N}.toml");
        await File.WriteAllTextAsync(config, $"[endpoint]\naddresses = [\"127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}\"]\n");

        var lines = new List<string>();
        var exited = new TaskCompletionSource<int>();
        var client = new WindowsVpnServiceClient(NullLogger.Instance, socket);
        // The events fire on another thread, so the list is locked here and in the wait below.
        client.VpnLogReceived += (_, line) => { lock (lines) lines.Add(line); };
        // TrySetResult keeps a second exit event from throwing on an already completed source.
        client.VpnExited += code => exited.TrySetResult(code);
        try
        {
            // "verbose" is expected to be refused with an InvalidOperationException whose message
            // names the logLevel field.
            var badLevel = await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendAsync("vpn-start",
                new { binary = TestEnvironment.Stub("trusttunnel_client"), configPath = config, logLevel = "verbose" }));
            Assert.Contains("logLevel", badLevel.Message);

            await client.SendAsync("vpn-start",
                new { binary = TestEnvironment.Stub("trusttunnel_client"), configPath = config, logLevel = "debug" });
            await TestEnvironment.WaitUntilAsync(() => { lock (lines) return lines.Any(l => l.Contains("Successfully connected")); });

            await client.SendAsync("vpn-stop");
            // After vpn-stop the reported exit code is expected to be nonzero, and it must arrive
            // within 10 s.
            Assert.NotEqual(0, await exited.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            await client.DisposeAsync();
            server.Stop();
        }
        // The host task is expected to finish with 0 within 10 s once the client is disposed.
        Assert.Equal(0, await host.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Client_SendsAgainOnANewConnectionAfterTheServiceDropsIt_AndKeepsReadingAfterABadReply()
    {
        var path = Path.Combine(TestEnvironment.Root, $"service-{Guid.NewGuid():N}.sock");
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen();
        // A service that answers each request; it drops the first connection after one reply and
        // answers "bad" with a non-boolean ok.
        var service = Task.Run(async () =>
        {
            // Exactly two connections are accepted; the loop then ends, which completes the
            // service task.
            for (var n = 0; n < 2; n++)
            {
                using var connection = await listener.AcceptAsync();
                await using var stream = new NetworkStream(connection);
                using var reader = new StreamReader(stream);
                await using var writer = new StreamWriter(stream) { AutoFlush = true };
                while (await reader.ReadLineAsync() is { } line)
                {
                    using var request = JsonDocument.Parse(line);
                    // For "bad" the ok field is the JSON string "yes" rather than true.
                    var ok = request.RootElement.GetProperty("cmd").GetString() == "bad" ? "\"yes\"" : "true";
                    // The reply echoes the request's id so the client can match it to the pending
                    // send.
                    await writer.WriteLineAsync($"{{\"id\":\"{request.RootElement.GetProperty("id").GetString()}\",\"ok\":{ok}}}");
                    // On the first connection the service stops reading after one reply, and
                    // disposing the connection closes it.
                    if (n == 0) break;
                }
            }
        });

        var client = new WindowsVpnServiceClient(NullLogger.Instance, path);
        await client.SendAsync("vpn-stop");
        // The pause gives the service time to close the first connection before the next send.
        await Task.Delay(300);
        // This send has to go out on a new connection; WaitAsync turns a hang into a failure.
        await client.SendAsync("vpn-stop").WaitAsync(TimeSpan.FromSeconds(10));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendAsync("bad").WaitAsync(TimeSpan.FromSeconds(10)));
        // The connection must still work after the bad reply.
        await client.SendAsync("vpn-stop").WaitAsync(TimeSpan.FromSeconds(10));
        await client.DisposeAsync();
        await service.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
