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
