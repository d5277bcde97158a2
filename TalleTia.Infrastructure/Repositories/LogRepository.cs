using System.Globalization;
using System.Text;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Database;
using Dapper;
using LogLevel = TalleTia.Core.Enums.LogLevel;

namespace TalleTia.Infrastructure.Repositories;

/// <summary>
/// Dapper-реализация ILogRepository над таблицей <c>LogEntries</c> (см. DatabaseInitializer).
/// </summary>
public sealed class LogRepository : ILogRepository
{
    private readonly DatabaseInitializer _db;

    private const string InsertSql =
        """
        INSERT INTO LogEntries (Timestamp, Level, Message, Source, SessionId)
        VALUES (@Timestamp, @Level, @Message, @Source, @SessionId)
        """;

    private const string BaseSelectSql =
        """
        SELECT Id, Timestamp, Level, Message, Source, SessionId
        FROM LogEntries
        WHERE Source = @Source
          AND (@From IS NULL OR Timestamp >= @From)
          AND (@To IS NULL OR Timestamp <= @To)
          AND (@Search IS NULL OR Message LIKE '%' || @Search || '%')
        """;

    public LogRepository(DatabaseInitializer db)
    {
        _db = db;
    }

    /// <summary>
    /// A single entry goes through the batch path, so it gets its own transaction.
    /// </summary>
    public Task InsertAsync(LogEntry entry, CancellationToken ct = default)
        => InsertBatchAsync(new[] { entry }, ct);

    public async Task InsertBatchAsync(IEnumerable<LogEntry> entries, CancellationToken ct = default)
    {
        // A null sequence throws. An empty one opens a transaction and commits nothing.
        ArgumentNullException.ThrowIfNull(entries);

        await using var conn = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);
        // Вся пачка — одна транзакция, как в ConnectionActivityRepository.
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

        foreach (var e in entries)
        {
            ct.ThrowIfCancellationRequested();
            // Timestamp в UTC "O": удаление по сроку и очистка сравнивают строки.
            await conn.ExecuteAsync(InsertSql, new
            {
                Timestamp = e.Timestamp.ToUniversalTime().ToString("O"),
                Level = e.Level.ToString(),
                e.Message,
                e.Source,
                e.SessionId,
            }, tx).ConfigureAwait(false);
        }

        // If the loop throws or is cancelled, the transaction is disposed without a commit and no
        // entry of the batch is kept.
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<LogEntry>> GetBySourceAsync(
        string source,
        DateTime? from = null,
        DateTime? to = null,
        LogLevel? minimumLevel = null,
        string? searchText = null,
        int limit = 5000,
        CancellationToken ct = default)
    {
        // A zero or negative limit falls back to the default of 5000 rows.
        if (limit <= 0) limit = 5000;

        await using var conn = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);

        var parameters = new DynamicParameters();
        parameters.Add("Source", source);
        parameters.Add("From", from?.ToUniversalTime().ToString("O"));
        parameters.Add("To", to?.ToUniversalTime().ToString("O"));
        // An empty search string means no text filter, not a match on everything containing "".
        parameters.Add("Search", string.IsNullOrEmpty(searchText) ? null : searchText);
        parameters.Add("Limit", limit);

        var sql = new StringBuilder(BaseSelectSql);
        // "Не ниже уровня": уровни хранятся именами, поэтому перечисляем подходящие имена.
        if (minimumLevel is { } min)
        {
            sql.Append(" AND Level IN @Levels");
            // This relies on the enum's numeric order following severity. Dapper expands the array
            // into a parameter list for IN.
            parameters.Add("Levels", Enum.GetValues<LogLevel>().Where(l => l >= min).Select(l => l.ToString()).ToArray());
        }
        // Appended last because the optional level filter must still sit inside the WHERE clause.
        sql.Append(" ORDER BY Timestamp DESC LIMIT @Limit");

        var rows = await conn.QueryAsync<LogRow>(sql.ToString(), parameters).ConfigureAwait(false);
        return rows.Select(ToModel).ToList();
    }

    public async Task DeleteOlderThanAsync(DateTime cutoff, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);
        await conn.ExecuteAsync(
            "DELETE FROM LogEntries WHERE Timestamp < @Cutoff",
            new { Cutoff = cutoff.ToUniversalTime().ToString("O") }).ConfigureAwait(false);
    }

    public async Task DeleteAllAsync(string source, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);
        // Removes every entry for this source, with no time bound.
        await conn.ExecuteAsync(
            "DELETE FROM LogEntries WHERE Source = @Source",
            new { Source = source }).ConfigureAwait(false);
    }

    private static LogEntry ToModel(LogRow row) => new()
    {
        Id = row.Id,
        Timestamp = DateTime.TryParse(row.Timestamp, null, DateTimeStyles.RoundtripKind, out var dt)
            ? dt
            : DateTime.UtcNow,
        Level = Enum.TryParse<LogLevel>(row.Level, ignoreCase: true, out var l) ? l : LogLevel.Info,
        Message = row.Message,
        Source = row.Source,
        SessionId = row.SessionId,
        // Колонки протокола нет: он следует из источника.
        Protocol = row.Source == "AmneziaWG" ? VpnProtocol.AmneziaWG : VpnProtocol.TrustTunnel,
    };

    private sealed class LogRow
    {
        public long Id { get; set; }
        public string Timestamp { get; set; } = "";
        public string Level { get; set; } = "";
        public string Message { get; set; } = "";
        public string Source { get; set; } = "";
        public string? SessionId { get; set; }
    }
}
