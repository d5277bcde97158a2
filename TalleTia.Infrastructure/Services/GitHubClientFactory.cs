using Octokit;

namespace TalleTia.Infrastructure.Services;

/// <summary>
/// GitHub-клиент установщиков; адрес API берётся из настройки Installer:GitHubApiBaseUrl.
/// </summary>
public static class GitHubClientFactory
{
    public static IGitHubClient Create(string? apiBaseUrl)
        => new GitHubClient(new ProductHeaderValue("TalleTia-Desktop"),
            new Uri(string.IsNullOrWhiteSpace(apiBaseUrl) ? "https://github.com" : apiBaseUrl));
}
