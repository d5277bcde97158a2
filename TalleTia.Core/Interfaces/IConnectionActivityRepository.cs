/*
 * Storage contract for connection activity records: single and batch inserts, reads for one
 * session or across all sessions, counting, and deletion per session or of everything.
 */
using TalleTia.Core.Models;

namespace TalleTia.Core.Interfaces;

public interface IConnectionActivityRepository
{
    Task InsertAsync(ConnectionActivity activity, CancellationToken ct = default);
    Task InsertBatchAsync(IEnumerable<ConnectionActivity> activities, CancellationToken ct = default);
    /// <summary>
    /// Reads one session's records, capped at 5000 by default.
    /// </summary>
    Task<IReadOnlyList<ConnectionActivity>> GetBySessionAsync(
        string sessionId,
        int limit = 5000,
        CancellationToken ct = default);
    /// <summary>
    /// Paged query with optional search, protocol, action and start-time filters; limit defaults to
    /// 200 and offset to 0, and timestampFrom is a string rather than a DateTime.
    /// </summary>
    Task<IReadOnlyList<ConnectionActivity>> GetAllAsync(
        string? search = null,
        string? protocolFilter = null,
        string? actionFilter = null,
        string? timestampFrom = null,
        int limit = 200,
        int offset = 0,
        CancellationToken ct = default);
    /// <summary>
    /// Takes the same four filters as GetAllAsync but no limit or offset, so it can give the total
    /// matching count for paging.
    /// </summary>
    Task<long> CountAsync(
        string? search = null,
        string? protocolFilter = null,
        string? actionFilter = null,
        string? timestampFrom = null,
        CancellationToken ct = default);
    Task DeleteBySessionAsync(string sessionId, CancellationToken ct = default);
    Task DeleteAllAsync(CancellationToken ct = default);
}
