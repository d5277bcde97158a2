/*
 * Log storage contract: single and batch inserts, filtered reads for one source, and deletion
 * either by age or for a whole source.
 */
using TalleTia.Core.Enums;
using TalleTia.Core.Models;

namespace TalleTia.Core.Interfaces;

public interface ILogRepository
{
    Task InsertAsync(LogEntry entry, CancellationToken ct = default);
    Task InsertBatchAsync(IEnumerable<LogEntry> entries, CancellationToken ct = default);
    /// <summary>
    /// Every filter but source is optional, and results are capped at 5000 by default.
    /// </summary>
    Task<IReadOnlyList<LogEntry>> GetBySourceAsync(
        string source,
        DateTime? from = null,
        DateTime? to = null,
        LogLevel? minimumLevel = null,
        string? searchText = null,
        int limit = 5000,
        CancellationToken ct = default);
    Task DeleteOlderThanAsync(DateTime cutoff, CancellationToken ct = default);
    Task DeleteAllAsync(string source, CancellationToken ct = default);
}
