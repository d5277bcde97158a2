/*
 * Refreshes one subscription or all of them, pairing each refreshed subscription with its sync
 * result, and deletes by id.
 */
using TalleTia.Core.Models;

namespace TalleTia.Core.Interfaces;

public interface ISubscriptionService
{
    Task<SubscriptionSyncResult> RefreshAsync(Subscription subscription, CancellationToken ct = default);
    Task<IReadOnlyList<(Subscription Subscription, SubscriptionSyncResult Result)>> RefreshAllAsync(
        CancellationToken cancellationToken = default);
    Task DeleteAsync(string subscriptionId, CancellationToken ct = default);
}
