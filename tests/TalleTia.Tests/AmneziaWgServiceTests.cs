using Microsoft.Extensions.Logging.Abstractions;
using TalleTia.Core.Enums;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Common;
using TalleTia.Infrastructure.Repositories;
using TalleTia.Infrastructure.Services;

namespace TalleTia.Tests;

public class AmneziaWgServiceTests
{
    /// <summary>
    /// Shared base profile; each test copies it with its own unique name so saved configs do not
    /// collide.
    /// </summary>
    private static readonly AmneziaWgConfig Profile = new()
    {
        PrivateKey = "cHJpdmF0ZQ==",
        Address = "10.66.0.2/32",
        Dns = "10.66.0.1",
        PeerPublicKey = "cHVibGlj",
        Endpoint = "127.0.0.1:51820",
    };

    private static async Task<(AmneziaWgService Service, AmneziaWgConfigRepository Configs, SessionRepository Sessions)> CreateAsync()
    {
        var db = await TestEnvironment.NewDatabaseAsync();
        var sessions = new SessionRepository(db);
        var service = new AmneziaWgService(NullLogger<AmneziaWgService>.Instance, new LogRepository(db),
            new EventRepository(db), sessions, new SettingsService(NullLogger<SettingsService>.Instance));
        // Points the service at the test stub for awg-quick.
        service.BinaryPath = TestEnvironment.Stub("awg-quick");
        return (service, new AmneziaWgConfigRepository(NullLogger<AmneziaWgConfigRepository>.Instance), sessions);
    }

    [Fact]
    public async Task ConnectAndDisconnect_ThroughAwgQuick_RecordSession()
    {
        var (service, configs, sessions) = await CreateAsync();
        // An imported name longer than a Linux interface name may be.
        var name = "amnezia-20250101-120000-" + Guid.NewGuid().ToString("N")[..6];
        // The bound interface's route needs the server's IP, also when the endpoint is a host name.
        await configs.SaveAsync(Profile with { Name = name, Endpoint = "localhost:51820", BoundInterface = "lo" });
        var states = new List<VpnStatus>();
        var logs = new List<string>();
        using var s1 = service.StateStream.Subscribe(s => states.Add(s.Status));
        using var s2 = service.LogStream.Subscribe(e => logs.Add(e.Message));

        await service.ConnectAsync(new VpnConfig { Name = name, Endpoint = Profile.Endpoint, Protocol = VpnProtocol.AmneziaWG });
        Assert.Equal(VpnStatus.Connected, service.CurrentState.Status);
        // Linux interface names hold at most 15 characters, so the long profile name has to be
        // shortened.
        Assert.True(service.InterfaceName!.Length <= 15);
        Assert.True(Directory.Exists("/sys/class/net/" + service.InterfaceName));
        var staged = await File.ReadAllTextAsync(service.ActiveInterfaceConfigPath!);
        Assert.Contains("resolvectl dns %i", staged);
        Assert.Matches(@"PostUp = ip route replace (127\.0\.0\.1|::1) dev lo\n", staged);
        Assert.Contains(logs, l => l.Contains("ip tuntap add dev " + service.InterfaceName));
        var iface = service.InterfaceName;

        await service.DisconnectAsync();
        // Distinct drops repeated notifications of the same status but keeps the order in which
        // they first appeared.
        Assert.Equal(new[] { VpnStatus.Connecting, VpnStatus.Connected, VpnStatus.Disconnected }, states.Distinct());
        Assert.False(Directory.Exists("/sys/class/net/" + iface));
        // The session may not be saved yet when DisconnectAsync returns, so the test polls for it.
        await TestEnvironment.WaitUntilAsync(() => sessions.GetAllAsync(name).Result.SingleOrDefault()?.Status == SessionStatus.Success);
    }

    [Fact]
    public async Task Connect_Failure_EndsInErrorWithToolOutput_AndValidationNamesMissingKey()
    {
        var (service, configs, _) = await CreateAsync();
        var name = "broken-" + Guid.NewGuid().ToString("N")[..6];
        await configs.SaveAsync(Profile with { Name = name, PrivateKey = "" });

        var validation = await service.ValidateConfigAsync(configs.GetConfigFilePath(name));
        Assert.False(validation.IsValid);
        Assert.Contains(validation.Errors, e => e.Contains("PrivateKey"));

        // ConnectAsync reports the failure through its state rather than by throwing.
        await service.ConnectAsync(new VpnConfig { Name = name, Protocol = VpnProtocol.AmneziaWG });
        Assert.Equal(VpnStatus.Error, service.CurrentState.Status);
        Assert.Contains("PrivateKey", service.CurrentState.ErrorMessage);
    }
}
