namespace TalleTia.Core.Models;

/// <summary>
/// appsettings.json section <c>Subscriptions</c>.
/// </summary>
public sealed class SubscriptionsOptions
{
    /// <summary>
    /// TLS prefix applied when a subscription leaves its own blank.
    /// </summary>
    public string? DefaultTlsPrefix { get; set; }
}

/// <summary>
/// appsettings.json section <c>Updates</c>; an empty FeedBaseUrl turns update checks off.
/// </summary>
public sealed class UpdatesOptions
{
    public string FeedBaseUrl { get; set; } = "";
    public string? FeedBaseUrlFallback { get; set; }
    /// <summary>
    /// Blank means <c>stable</c>.
    /// </summary>
    public string? Channel { get; set; }
}

/// <summary>
/// appsettings.json section <c>Installer</c>: where both installers look for releases.
/// </summary>
public sealed class InstallerOptions
{
    /// <summary>
    /// github.com, or another host that answers GitHub's API under /api/v3/.
    /// </summary>
    public string GitHubApiBaseUrl { get; set; } = "https://github.com";
    /// <summary>
    /// <c>owner/repo</c> of the AmneziaWG tools' releases; empty lists none.
    /// </summary>
    public string AmneziaWgRepository { get; set; } = "";
}

/// <summary>
/// appsettings.json section <c>Connectivity</c>: the probes that tell "no internet" from "server
/// unreachable". TCP probes are <c>host:port</c>; two plain strings rather than an array, because
/// the binder appends to array defaults instead of replacing them.
/// </summary>
public sealed class ConnectivityOptions
{
    public string TcpProbePrimary { get; set; } = "1.1.1.1:53";
    public string TcpProbeSecondary { get; set; } = "8.8.8.8:53";
    /// <summary>
    /// Any HTTP status from this address counts as reachable.
    /// </summary>
    public string HttpProbeUrl { get; set; } = "http://1.1.1.1/";
    /// <summary>
    /// The body is either a bare IP address or has a line <c>ip=&lt;address&gt;</c>.
    /// </summary>
    public string PublicIpUrl { get; set; } = "https://1.1.1.1/cdn-cgi/trace";
}
