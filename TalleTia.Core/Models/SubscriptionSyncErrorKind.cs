/*
 * Reasons a subscription sync can fail; Network is zero, so it is the default value.
 */
namespace TalleTia.Core.Models;

public enum SubscriptionSyncErrorKind
{
    Network,
    InvalidTlsPrefix,
    ServerError,
    Unauthorized,
    NotFound,
    ServerUnavailable,
    EmptyResponse,
    Unknown
}
