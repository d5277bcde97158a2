/*
 * Subscription storage keyed by string id: load all, get one (the return may be null), save, and
 * delete.
 */
using TalleTia.Core.Models;

namespace TalleTia.Core.Interfaces;

public interface ISubscriptionRepository
{
    Task<IReadOnlyList<Subscription>> LoadAllAsync(CancellationToken ct = default);
    Task<Subscription?> GetAsync(string id, CancellationToken ct = default);
    Task SaveAsync(Subscription subscription, CancellationToken ct = default);
    Task DeleteAsync(string id, CancellationToken ct = default);
}
