using System.Net;
using System.Net.Sockets;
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
        await TestEnvironment.WaitUntilAsync(() => File.Exists(socket));

        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var config = Path.Combine(TestEnvironment.Root, $"helper-{Guid.NewGuid():N}.toml");
        await File.WriteAllTextAsync(config, $"[endpoint]\naddresses = [\"127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}\"]\n");

        var lines = new List<string>();
        var exited = new TaskCompletionSource<int>();
        var client = new WindowsVpnServiceClient(NullLogger.Instance, socket);
        client.VpnLogReceived += (_, line) => { lock (lines) lines.Add(line); };
        client.VpnExited += code => exited.TrySetResult(code);
        try
        {
            var badLevel = await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendAsync("vpn-start",
                new { binary = TestEnvironment.Stub("trusttunnel_client"), configPath = config, logLevel = "verbose" }));
            Assert.Contains("logLevel", badLevel.Message);

            await client.SendAsync("vpn-start",
                new { binary = TestEnvironment.Stub("trusttunnel_client"), configPath = config, logLevel = "debug" });
            await TestEnvironment.WaitUntilAsync(() => { lock (lines) return lines.Any(l => l.Contains("Successfully connected")); });

            await client.SendAsync("vpn-stop");
            Assert.NotEqual(0, await exited.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            await client.DisposeAsync();
            server.Stop();
        }
        Assert.Equal(0, await host.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
