namespace TalleTia.Core.Models;

public sealed record SubscriptionSyncResult(
    bool Success,
    int ImportedCount,
    int UnsupportedCount,
    int InvalidCount,
    SubscriptionSyncErrorKind? ErrorKind = null,
    string? ErrorDetail = null);

/// <summary>
/// The tt:// links of a subscription body and the number of other lines skipped.
/// </summary>
public sealed record SubscriptionLinkParseResult(IReadOnlyList<string> Links, int SkippedCount);

/// <summary>
/// Server management data carried by a jalriren:// link.
/// </summary>
public sealed record SubscriptionDeeplinkResult(
    string ApiUrl,
    string ApiToken,
    string ServiceId,
    string ServiceName,
    string? UserEmail);
