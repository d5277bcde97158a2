/*
 * Builds TrustTunnelService from real repositories on a new database, as Program.cs joins them,
 * with the client from Stub("trusttunnel_client"). One test connects to a listening loopback port
 * and expects Connecting then Connected, one recorded session, and Success after disconnect. The
 * other expects Error with "Connection refused" for a closed port, and Error as well for a client
 * file that cannot be run.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using TalleTia.Core.Enums;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Common;
using TalleTia.Infrastructure.GeoData;
using TalleTia.Infrastructure.Repositories;
using TalleTia.Infrastructure.Services;

namespace TalleTia.Tests;

public class TrustTunnelServiceTests
{
    /// <summary>The service with its repositories as Program.cs joins them, the client set to the stand-in.</summary>
    private static async Task<(TrustTunnelService Service, ConfigRepository Configs, SessionRepository Sessions)> CreateAsync()
    {
        // Each call gets its own database file, so the session counts below start from zero.
        var db = await TestEnvironment.NewDatabaseAsync();
        var configs = new ConfigRepository(NullLogger<ConfigRepository>.Instance);
        var sessions = new SessionRepository(db);
        var service = new TrustTunnelService(
            NullLogger<TrustTunnelService>.Instance,
            new LogRepository(db),
            new EventRepository(db),
            sessions,
            configs,
            new ConnectionActivityRepository(db),
            new GeoDataRepository(configs, NullLogger<GeoDataRepository>.Instance),
            new GeoDataMerger(new GeoIpReader(), new GeoSiteReader(), NullLogger<GeoDataMerger>.Instance),
            new SettingsService(NullLogger<SettingsService>.Instance));
        service.BinaryPath = TestEnvironment.Stub("trusttunnel_client");
        return (service, configs, sessions);
    }

    private static async Task<VpnConfig> SaveProfileAsync(ConfigRepository configs, int port)
    {
        var name = "p" + Guid.NewGuid().ToString("N")[..8];
        // The profile is saved as raw TOML and loaded back as a VpnConfig. The `!` assumes the
        // load just after the save finds it.
        await configs.SaveRawAsync(name,
            $"""
            [endpoint]
            hostname = "127.0.0.1"
            addresses = ["127.0.0.1:{port}"]

            [listener.socks]
            address = "127.0.0.1:1080"
            """);
        return (await configs.LoadAsync(name))!;
    }

    [Fact]
    public async Task Connect_ReachableEndpoint_ConnectsRecordsSessionAndDisconnects()
    {
        var (service, configs, sessions) = await CreateAsync();
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        try
        {
            var profile = await SaveProfileAsync(configs, ((IPEndPoint)server.LocalEndpoint).Port);
            var states = new List<VpnStatus>();
            // States are pushed from another thread, so the list is locked on both sides.
            using var sub = service.StateStream.Subscribe(s => { lock (states) states.Add(s.Status); });

            await service.ConnectAsync(profile);
            await TestEnvironment.WaitUntilAsync(() => service.CurrentState.Status == VpnStatus.Connected);
            // The session row is written asynchronously, so its appearance is polled.
            await TestEnvironment.WaitUntilAsync(() => sessions.GetAllAsync(profile.Name).Result.Count == 1);

            await service.DisconnectAsync();
            Assert.Equal(VpnStatus.Disconnected, service.CurrentState.Status);
            // Only the first two states are checked; what follows the disconnect is left out.
            lock (states) Assert.Equal(new[] { VpnStatus.Connecting, VpnStatus.Connected }, states.Take(2));
            // The session's final status is updated after the disconnect, hence the poll.
            await TestEnvironment.WaitUntilAsync(() => sessions.GetAllAsync(profile.Name).Result.Single().Status == SessionStatus.Success);
        }
        finally
        {
            server.Stop();
            service.Dispose();
        }
    }

    [Fact]
    public async Task Connect_UnreachableEndpoint_EndsInError()
    {
        var (service, configs, _) = await CreateAsync();
        // The port is reserved and then released, so nothing listens on it and the client's
        // connect is refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        try
        {
            var profile = await SaveProfileAsync(configs, port);
            VpnState? error = null;
            // `??=` keeps the first Error state if more arrive.
            using var sub = service.StateStream.Subscribe(s => { if (s.Status == VpnStatus.Error) error ??= s; });
            await service.ConnectAsync(profile);
            await TestEnvironment.WaitUntilAsync(() => error is not null);
            Assert.Contains("Connection refused", error!.ErrorMessage);

            // A client that cannot be started ends in Error as well, not in Connecting.
            var notExecutable = Path.Combine(TestEnvironment.Root, $"client-{Guid.NewGuid():N}");
            // An empty file without execute permission cannot be started as a process.
            await File.WriteAllTextAsync(notExecutable, "");
            service.BinaryPath = notExecutable;
            // Any exception type passes; the point is that the state still ends in Error.
            await Assert.ThrowsAnyAsync<Exception>(() => service.ConnectAsync(profile));
            Assert.Equal(VpnStatus.Error, service.CurrentState.Status);
        }
        finally
        {
            service.Dispose();
        }
    }
}
