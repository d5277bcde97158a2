/*
 * Stores VPN connection sessions in the Sessions table through Dapper, converting between
 * ConnectionSession and a flat, string-based row. Writes go through ToRow, which turns times into
 * UTC round-trip strings and the status into its enum name. Reads go through SessionRow and
 * ToModel, which parse those values back. Each call opens its own connection from
 * DatabaseInitializer, so the class holds no other state. InsertAsync and UpdateAsync can be
 * called in either order for the same Id.
 */
using System.Globalization;
using System.Text;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Database;
using Dapper;

namespace TalleTia.Infrastructure.Repositories;

/// <summary>
/// Dapper-реализация ISessionRepository над таблицей <c>Sessions</c> (см. DatabaseInitializer).
/// </summary>
public sealed class SessionRepository : ISessionRepository
{
    private readonly DatabaseInitializer _db;

    /// <summary>
    /// Вставка и обновление идут независимыми задачами и могут прийти в любом порядке:
    /// поздняя вставка не затирает уже записанное обновление.
    /// </summary>
    private const string InsertSql =
        """
        INSERT INTO Sessions (Id, ConfigName, StartedAt, EndedAt, BytesUploaded, BytesDownloaded, Status, ErrorMessage)
        VALUES (@Id, @ConfigName, @StartedAt, @EndedAt, @BytesUploaded, @BytesDownloaded, @Status, @ErrorMessage)
        ON CONFLICT(Id) DO NOTHING
        """;

    /// <summary>
    /// Used by UpdateAsync. If the row is missing, it is created; otherwise every column except Id
    /// is overwritten from the new values, so an update that arrives before its insert still stores
    /// the final data.
    /// </summary>
    private const string UpsertSql =
        """
        INSERT INTO Sessions (Id, ConfigName, StartedAt, EndedAt, BytesUploaded, BytesDownloaded, Status, ErrorMessage)
        VALUES (@Id, @ConfigName, @StartedAt, @EndedAt, @BytesUploaded, @BytesDownloaded, @Status, @ErrorMessage)
        ON CONFLICT(Id) DO UPDATE SET
            ConfigName = excluded.ConfigName,
            StartedAt = excluded.StartedAt,
            EndedAt = excluded.EndedAt,
            BytesUploaded = excluded.BytesUploaded,
            BytesDownloaded = excluded.BytesDownloaded,
            Status = excluded.Status,
            ErrorMessage = excluded.ErrorMessage
        """;

    /// <summary>
    /// Callers append their own clause after this text, starting it with a space.
    /// </summary>
    private const string BaseSelectSql =
        """
        SELECT Id, ConfigName, StartedAt, EndedAt, BytesUploaded, BytesDownloaded, Status, ErrorMessage
        FROM Sessions
        """;

    public SessionRepository(DatabaseInitializer db)
    {
        _db = db;
    }

    public async Task InsertAsync(ConnectionSession session, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);
        await conn.ExecuteAsync(InsertSql, ToRow(session)).ConfigureAwait(false);
    }

    public async Task UpdateAsync(ConnectionSession session, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);
        await conn.ExecuteAsync(UpsertSql, ToRow(session)).ConfigureAwait(false);
    }

    public async Task<ConnectionSession?> GetByIdAsync(string id, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);
        var row = await conn.QuerySingleOrDefaultAsync<SessionRow>(
            BaseSelectSql + " WHERE Id = @Id", new { Id = id }).ConfigureAwait(false);
        // A missing Id gives null; Dapper's QuerySingleOrDefault throws only when more than one
        // row matches.
        return row is null ? null : ToModel(row);
    }

    public async Task<IReadOnlyList<ConnectionSession>> GetAllAsync(
        string? configName = null,
        SessionStatus? status = null,
        DateTime? from = null,
        DateTime? to = null,
        int limit = 1000,
        CancellationToken ct = default)
    {
        // A zero or negative limit falls back to the default, e.g. limit -5 runs the query with
        // LIMIT 1000.
        if (limit <= 0) limit = 1000;

        await using var conn = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);
        var sql = new StringBuilder(BaseSelectSql);
        // Each filter is switched off by passing null for its parameter, so one fixed SQL text
        // covers every combination. From and To compare stored text, which orders correctly
        // because both sides are UTC round-trip strings of the same fixed-width layout.
        sql.Append(
            """
             WHERE (@ConfigName IS NULL OR ConfigName = @ConfigName)
              AND (@Status IS NULL OR Status = @Status)
              AND (@From IS NULL OR StartedAt >= @From)
              AND (@To IS NULL OR StartedAt <= @To)
            ORDER BY StartedAt DESC LIMIT @Limit
            """);

        // Parameters are converted exactly as ToRow writes them: the status as its enum name and
        // times as UTC round-trip strings. A DateTime of Unspecified kind is treated as local time
        // by ToUniversalTime.
        var rows = await conn.QueryAsync<SessionRow>(sql.ToString(), new
        {
            ConfigName = configName,
            Status = status?.ToString(),
            From = from?.ToUniversalTime().ToString("O"),
            To = to?.ToUniversalTime().ToString("O"),
            Limit = limit,
        }).ConfigureAwait(false);
        return rows.Select(ToModel).ToList();
    }

    public async Task DeleteOlderThanAsync(DateTime cutoff, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);
        // Rows are selected by start time only, so a session that started before the cutoff is
        // deleted even if it ended after it.
        await conn.ExecuteAsync(
            "DELETE FROM Sessions WHERE StartedAt < @Cutoff",
            new { Cutoff = cutoff.ToUniversalTime().ToString("O") }).ConfigureAwait(false);
    }

    /// <summary>
    /// Anonymous parameter object whose property names match the @ parameters of InsertSql and
    /// UpsertSql; EndedAt stays null while the session is open.
    /// </summary>
    private static object ToRow(ConnectionSession s) => new
    {
        s.Id,
        s.ConfigName,
        StartedAt = s.StartedAt.ToUniversalTime().ToString("O"),
        EndedAt = s.EndedAt?.ToUniversalTime().ToString("O"),
        s.BytesUploaded,
        s.BytesDownloaded,
        Status = s.Status.ToString(),
        s.ErrorMessage,
    };

    /// <summary>
    /// Unreadable stored values do not throw: a StartedAt that fails to parse becomes the current
    /// UTC time, and an unknown status name becomes Error.
    /// </summary>
    private static ConnectionSession ToModel(SessionRow row) => new()
    {
        Id = row.Id,
        ConfigName = row.ConfigName,
        StartedAt = ParseDate(row.StartedAt) ?? DateTime.UtcNow,
        EndedAt = ParseDate(row.EndedAt),
        BytesUploaded = row.BytesUploaded,
        BytesDownloaded = row.BytesDownloaded,
        Status = Enum.TryParse<SessionStatus>(row.Status, ignoreCase: true, out var s) ? s : SessionStatus.Error,
        ErrorMessage = row.ErrorMessage,
    };

    /// <summary>
    /// RoundtripKind keeps the trailing Z that ToRow writes, so parsed values come back with Kind
    /// Utc; null or empty text fails TryParse and gives null.
    /// </summary>
    private static DateTime? ParseDate(string? text)
        => DateTime.TryParse(text, null, DateTimeStyles.RoundtripKind, out var dt) ? dt : null;

    /// <summary>
    /// Flat shape that Dapper fills by column name; times and status stay strings here and are
    /// converted only in ToModel.
    /// </summary>
    private sealed class SessionRow
    {
        public string Id { get; set; } = "";
        public string ConfigName { get; set; } = "";
        public string StartedAt { get; set; } = "";
        public string? EndedAt { get; set; }
        public long BytesUploaded { get; set; }
        public long BytesDownloaded { get; set; }
        public string Status { get; set; } = "";
        public string? ErrorMessage { get; set; }
    }
}
