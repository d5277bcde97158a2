/*
 * Stores and reads connection activity rows in the ConnectionActivity table through Dapper,
 * opening a fresh connection from DatabaseInitializer for each call and disposing it when the call
 * ends. Inserts write the timestamp as a round-trip "O" string, and reads map each raw ActivityRow
 * back to ConnectionActivity through ToModel, which parses that string. GetAllAsync and CountAsync
 * take the same four optional filters, so a caller can page with limit and offset and show a total
 * that matches those pages. InsertBatchAsync puts all its inserts in one transaction that commits
 * only after every row is written.
 */
using System.Globalization;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Database;
using Dapper;

namespace TalleTia.Infrastructure.Repositories;

/// <summary>
/// Dapper-реализация IConnectionActivityRepository над таблицей <c>ConnectionActivity</c>
/// (см. DatabaseInitializer). Все методы открывают собственное соединение через
/// DatabaseInitializer.OpenConnectionAsync().
/// </summary>
public sealed class ConnectionActivityRepository : IConnectionActivityRepository
{
    private readonly DatabaseInitializer _db;

    /// <summary>
    /// Id is left out so the table assigns it; the parameter names must match the anonymous objects
    /// built in InsertAsync and InsertBatchAsync.
    /// </summary>
    private const string InsertSql =
        """
        INSERT INTO ConnectionActivity (SessionId, Timestamp, Protocol, Source, Destination, Domain, Action, BytesDownloaded, BytesUploaded)
        VALUES (@SessionId, @Timestamp, @Protocol, @Source, @Destination, @Domain, @Action, @BytesDownloaded, @BytesUploaded)
        """;

    /// <summary>
    /// Ordering by Id descending with LIMIT keeps the newest rows of a session; for example, limit
    /// 5000 on a 7000-row session leaves out the 2000 oldest.
    /// </summary>
    private const string SelectBySessionSql =
        """
        SELECT Id, SessionId, Timestamp, Protocol, Source, Destination, Domain, Action, BytesDownloaded, BytesUploaded
        FROM ConnectionActivity
        WHERE SessionId = @SessionId
        ORDER BY Id DESC
        LIMIT @Limit
        """;

    /// <summary>
    /// Each filter is switched off when its parameter is null, so all nulls give plain pages of
    /// every row; Search is a substring match on Domain or Destination, and TimestampFrom is a
    /// string comparison, so it orders by time only when given in the same "O" form that the
    /// inserts write.
    /// </summary>
    private const string SelectAllSql =
        """
        SELECT Id, SessionId, Timestamp, Protocol, Source, Destination, Domain, Action, BytesDownloaded, BytesUploaded
        FROM ConnectionActivity
        WHERE (@Search IS NULL OR Domain LIKE '%' || @Search || '%' OR Destination LIKE '%' || @Search || '%')
          AND (@Protocol IS NULL OR Protocol = @Protocol)
          AND (@Action IS NULL OR Action = @Action)
          AND (@TimestampFrom IS NULL OR Timestamp >= @TimestampFrom)
        ORDER BY Id DESC
        LIMIT @Limit OFFSET @Offset
        """;

    /// <summary>
    /// This WHERE clause repeats the one in SelectAllSql; if the two differ, the total no longer
    /// matches the pages.
    /// </summary>
    private const string CountSql =
        """
        SELECT COUNT(*) FROM ConnectionActivity
        WHERE (@Search IS NULL OR Domain LIKE '%' || @Search || '%' OR Destination LIKE '%' || @Search || '%')
          AND (@Protocol IS NULL OR Protocol = @Protocol)
          AND (@Action IS NULL OR Action = @Action)
          AND (@TimestampFrom IS NULL OR Timestamp >= @TimestampFrom)
        """;

    public ConnectionActivityRepository(DatabaseInitializer db)
    {
        _db = db;
    }

    public async Task InsertAsync(ConnectionActivity activity, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);

        await conn.ExecuteAsync(InsertSql, new
        {
            activity.SessionId,
            Timestamp = activity.Timestamp.ToString("O"),
            activity.Protocol,
            activity.Source,
            activity.Destination,
            activity.Domain,
            activity.Action,
            activity.BytesDownloaded,
            activity.BytesUploaded,
        }).ConfigureAwait(false);
    }

    public async Task InsertBatchAsync(IEnumerable<ConnectionActivity> activities, CancellationToken ct = default)
    {
        // A null sequence throws before any connection is opened.
        ArgumentNullException.ThrowIfNull(activities);

        await using var conn = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);
        // If an insert fails or cancellation is thrown, the transaction is disposed without
        // CommitAsync, so disposing the uncommitted transaction rolls it back and no row of the
        // batch is kept.
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

        foreach (var a in activities)
        {
            // The token is checked once per row because ExecuteAsync is not given ct.
            ct.ThrowIfCancellationRequested();
            // Passing tx makes each command run inside the transaction opened above.
            await conn.ExecuteAsync(InsertSql, new
            {
                a.SessionId,
                Timestamp = a.Timestamp.ToString("O"),
                a.Protocol,
                a.Source,
                a.Destination,
                a.Domain,
                a.Action,
                a.BytesDownloaded,
                a.BytesUploaded,
            }, tx).ConfigureAwait(false);
        }

        // An empty sequence reaches this point with no inserts and commits an empty transaction.
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ConnectionActivity>> GetBySessionAsync(string sessionId, int limit = 5000, CancellationToken ct = default)
    {
        // Zero or a negative limit falls back to 5000; for example, -1 becomes 5000.
        if (limit <= 0) limit = 5000;

        await using var conn = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);
        var rows = await conn.QueryAsync<ActivityRow>(SelectBySessionSql,
            new { SessionId = sessionId, Limit = limit }).ConfigureAwait(false);
        // Rows keep the newest-first order of the query.
        return rows.Select(ToModel).ToList();
    }

    public async Task<IReadOnlyList<ConnectionActivity>> GetAllAsync(
        string? search = null,
        string? protocolFilter = null,
        string? actionFilter = null,
        string? timestampFrom = null,
        int limit = 200,
        int offset = 0,
        CancellationToken ct = default)
    {
        // A limit of 0 becomes 200, and an offset of -3 becomes 0, so the query never gets a
        // negative offset.
        if (limit <= 0) limit = 200;
        if (offset < 0) offset = 0;

        await using var conn = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);
        var rows = await conn.QueryAsync<ActivityRow>(SelectAllSql, new
        {
            Search = search,
            Protocol = protocolFilter,
            Action = actionFilter,
            TimestampFrom = timestampFrom,
            Limit = limit,
            Offset = offset,
        }).ConfigureAwait(false);
        return rows.Select(ToModel).ToList();
    }

    public async Task<long> CountAsync(
        string? search = null,
        string? protocolFilter = null,
        string? actionFilter = null,
        string? timestampFrom = null,
        CancellationToken ct = default)
    {
        await using var conn = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);
        // No limit or offset applies here, so the scalar is the total count of matching rows.
        return await conn.ExecuteScalarAsync<long>(CountSql, new
        {
            Search = search,
            Protocol = protocolFilter,
            Action = actionFilter,
            TimestampFrom = timestampFrom,
        }).ConfigureAwait(false);
    }

    public async Task DeleteBySessionAsync(string sessionId, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);
        // An unknown session id matches no rows and deletes nothing, without an error.
        await conn.ExecuteAsync(
            "DELETE FROM ConnectionActivity WHERE SessionId = @SessionId",
            new { SessionId = sessionId }).ConfigureAwait(false);
    }

    public async Task DeleteAllAsync(CancellationToken ct = default)
    {
        await using var conn = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);
        await conn.ExecuteAsync("DELETE FROM ConnectionActivity").ConfigureAwait(false);
    }

    /// <summary>
    /// A timestamp that does not parse, such as an empty string, gives DateTime.UtcNow instead of
    /// throwing, so one bad row does not fail the whole read.
    /// </summary>
    private static ConnectionActivity ToModel(ActivityRow row) => new()
    {
        Id = row.Id,
        SessionId = row.SessionId,
        Timestamp = DateTime.TryParse(row.Timestamp, null, DateTimeStyles.RoundtripKind, out var dt)
            ? dt
            : DateTime.UtcNow,
        Protocol = row.Protocol,
        Source = row.Source,
        Destination = row.Destination,
        Domain = row.Domain,
        Action = row.Action,
        BytesDownloaded = row.BytesDownloaded,
        BytesUploaded = row.BytesUploaded,
    };

    /// <summary>Сырая строка SELECT-а — timestamp хранится как ISO-строка для lexicographic-сравнения.</summary>
    private sealed class ActivityRow
    {
        public long Id { get; set; }
        public string SessionId { get; set; } = "";
        public string Timestamp { get; set; } = "";
        public string Protocol { get; set; } = "";
        public string Source { get; set; } = "";
        public string Destination { get; set; } = "";
        /// <summary>
        /// Domain is the only nullable text column here; the other strings default to an empty
        /// string.
        /// </summary>
        public string? Domain { get; set; }
        public string Action { get; set; } = "";
        public long BytesDownloaded { get; set; }
        public long BytesUploaded { get; set; }
    }
}
