/*
 * Contract for storing app events, reading them filtered by a set of types and a time range with a
 * default cap of 5000, and removing those older than a cutoff.
 */
using TalleTia.Core.Enums;
using TalleTia.Core.Models;

namespace TalleTia.Core.Interfaces;

public interface IEventRepository
{
    Task InsertAsync(AppEvent appEvent, CancellationToken ct = default);

    Task<IReadOnlyList<AppEvent>> GetAllAsync(
        IReadOnlyCollection<AppEventType>? types = null,
        DateTime? from = null,
        DateTime? to = null,
        int limit = 5000,
        CancellationToken ct = default);

    Task DeleteOlderThanAsync(DateTime cutoff, CancellationToken ct = default);
}
