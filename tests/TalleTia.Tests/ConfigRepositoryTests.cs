using TalleTia.Core.Enums;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Repositories;
using Tomlyn;

namespace TalleTia.Tests;

public class ConfigRepositoryTests
{
    private const string Profile =
        """
        vpn_mode = "selective"
        killswitch_enabled = true

        [endpoint]
        hostname = "vpn.example.org"
        addresses = ["203.0.113.7:443"]
        username = "alice"
        password = "secret"
        upstream_protocol = "http3"
        certificate = '''
        -----BEGIN CERTIFICATE-----
        MIIBszCCAVmgAwIBAgIUb2xk
        -----END CERTIFICATE-----
        '''

        [listener.tun]
        included_routes = ["10.0.0.0/8"]

        [[rule]]
        cidr = "192.168.0.0/16"
        action = "deny"
        """;

    [Fact]
    public void ParsedProfile_SurvivesApplyVisualToRawAndSerializer()
    {
        var parsed = ConfigRepository.ParseToml(Profile, "office")!;
        Assert.Equal("203.0.113.7:443", parsed.Endpoint);
        Assert.Equal(TransportProtocol.Quic, parsed.Transport);

        var written = ConfigRepository.ApplyVisualToRaw(Profile, parsed, ConfigRepository.ExtractExtras(Profile));

        Assert.False(Toml.Parse(written).HasErrors);
        Assert.Equal(parsed, ConfigRepository.ParseToml(written, "office"));
        var extras = ConfigRepository.ExtractExtras(written);
        Assert.Equal("alice", extras.Username);
        Assert.Contains("MIIBszCCAVmgAwIBAgIUb2xk", extras.Certificate);
        Assert.Equal(VpnMode.Selective, extras.VpnMode);
        var rule = Assert.Single(extras.RoutingRules!);
        Assert.Equal(new RoutingRule { Cidr = "192.168.0.0/16", Action = RuleAction.Deny }, rule);
    }
}
