/*
 * Session storage contract: insert and update sessions, fetch one by id, list with filters, and
 * delete those older than a cutoff.
 */
using TalleTia.Core.Enums;
using TalleTia.Core.Models;

namespace TalleTia.Core.Interfaces;

public interface ISessionRepository
{
    Task InsertAsync(ConnectionSession session, CancellationToken ct = default);
    Task UpdateAsync(ConnectionSession session, CancellationToken ct = default);
    Task<ConnectionSession?> GetByIdAsync(string id, CancellationToken ct = default);
    /// <summary>
    /// Filters on config name, status and time range are all optional; results are capped at 1000
    /// by default.
    /// </summary>
    Task<IReadOnlyList<ConnectionSession>> GetAllAsync(
        string? configName = null,
        SessionStatus? status = null,
        DateTime? from = null,
        DateTime? to = null,
        int limit = 1000,
        CancellationToken ct = default);
    Task DeleteOlderThanAsync(DateTime cutoff, CancellationToken ct = default);
}
