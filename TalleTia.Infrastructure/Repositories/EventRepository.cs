/*
 * Writes and reads application events in the AppEvents table through Dapper, with one connection
 * per call. InsertAsync stores the timestamp as an "O" string and the type as its enum name, and
 * ToModel turns both back when reading. GetAllAsync builds its SQL at run time: the fixed
 * date-range filter, then an optional type list, then ordering and a limit. DeleteOlderThanAsync
 * depends on the same string form for its cutoff comparison.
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
/// Dapper-реализация IEventRepository над таблицей <c>AppEvents</c> (см. DatabaseInitializer).
/// </summary>
public sealed class EventRepository : IEventRepository
{
    private readonly DatabaseInitializer _db;

    private const string InsertSql =
        """
        INSERT INTO AppEvents (Timestamp, Type, Summary, DetailsJson)
        VALUES (@Timestamp, @Type, @Summary, @DetailsJson)
        """;

    /// <summary>
    /// Both bounds are inclusive and are switched off when null; they are compared as strings, so
    /// they must use the "O" form too.
    /// </summary>
    private const string BaseSelectSql =
        """
        SELECT Id, Timestamp, Type, Summary, DetailsJson
        FROM AppEvents
        WHERE (@From IS NULL OR Timestamp >= @From)
          AND (@To IS NULL OR Timestamp <= @To)
        """;

    public EventRepository(DatabaseInitializer db)
    {
        _db = db;
    }

    public async Task InsertAsync(AppEvent appEvent, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);

        await conn.ExecuteAsync(InsertSql, new
        {
            Timestamp = appEvent.Timestamp.ToString("O"),
            Type = appEvent.Type.ToString(),
            appEvent.Summary,
            appEvent.DetailsJson,
        }).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AppEvent>> GetAllAsync(
        IReadOnlyCollection<AppEventType>? types = null,
        DateTime? from = null,
        DateTime? to = null,
        int limit = 5000,
        CancellationToken ct = default)
    {
        // Zero or a negative limit falls back to 5000.
        if (limit <= 0) limit = 5000;

        await using var conn = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);

        var parameters = new DynamicParameters();
        // A null from or to is bound as null, which switches off that bound in the WHERE clause.
        parameters.Add("From", from?.ToString("O"));
        parameters.Add("To", to?.ToString("O"));
        parameters.Add("Limit", limit);

        var sql = new StringBuilder(BaseSelectSql);
        // An empty collection is handled like null, so no type filter is added.
        if (types is not null && types.Count > 0)
        {
            // Dapper expands the array parameter after IN into a list of values, one for each
            // selected type.
            sql.Append(" AND Type IN @Types");
            // Передаём строки, SQLite хранит enum как строку (см. InsertAsync).
            parameters.Add("Types", types.Select(t => t.ToString()).ToArray());
        }
        // This is appended after the optional AND so the clause order stays WHERE, AND, ORDER BY,
        // LIMIT.
        sql.Append(" ORDER BY Id DESC LIMIT @Limit");

        var rows = await conn.QueryAsync<AppEventRow>(
            sql.ToString(), parameters).ConfigureAwait(false);

        return rows.Select(ToModel).ToList();
    }

    public async Task DeleteOlderThanAsync(DateTime cutoff, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenConnectionAsync(ct).ConfigureAwait(false);
        await conn.ExecuteAsync(
            "DELETE FROM AppEvents WHERE Timestamp < @Cutoff",
            new { Cutoff = cutoff.ToString("O") }).ConfigureAwait(false);
    }

    private static AppEvent ToModel(AppEventRow row) => new()
    {
        Id = row.Id,
        Timestamp = DateTime.TryParse(row.Timestamp, null, DateTimeStyles.RoundtripKind, out var dt)
            ? dt
            : DateTime.UtcNow,
        Type = Enum.TryParse<AppEventType>(row.Type, ignoreCase: true, out var t) ? t : AppEventType.Error,
        Summary = row.Summary,
        DetailsJson = row.DetailsJson,
    };

    /// <summary>
    /// Сырая строка SELECT-а: timestamp хранится как ISO-строка (для lexicographic-сравнения).
    /// Конвертация в DateTime делается в ToModel.
    /// </summary>
    private sealed class AppEventRow
    {
        public long Id { get; set; }
        public string Timestamp { get; set; } = "";
        public string Type { get; set; } = "";
        public string Summary { get; set; } = "";
        public string? DetailsJson { get; set; }
    }
}
