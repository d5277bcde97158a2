using TalleTia.Core.Models;

namespace TalleTia.Core.Interfaces;

/// <summary>
/// Parses incoming deep link URIs and surfaces them to the app as they arrive.
/// </summary>
public interface IDeeplinkService
{
    /// <summary>Parses a deep link URI. Throws FormatException or InvalidOperationException when it cannot be parsed.</summary>
    Task<DeeplinkImportResult?> ParseDeeplinkAsync(string uri, CancellationToken ct = default);
    /// <summary>Fires on every URI that arrives from the registered scheme handler.</summary>
    event EventHandler<string>? DeeplinkReceived;
    /// <summary>
    /// Parses a subscription link; returns null when the URI is not one.
    /// </summary>
    SubscriptionDeeplinkResult? ParseSubscriptionDeeplink(string uri);
    /// <summary>
    /// Parses an AmneziaWG link into a profile; returns null when it cannot.
    /// </summary>
    AmneziaWgConfig? ParseAmneziaWgDeeplink(string uri);
}
