using System.IO;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace TalleTia.Infrastructure.Database;

public sealed class DatabaseInitializer
{
    /// <summary>Additive migrations run after the schema is created.
    /// A "duplicate column name" failure is ignored — SQLite does not support
    /// IF NOT EXISTS on ALTER TABLE ADD COLUMN.</summary>
    private static readonly string[] MigrationStatements =
    [
        "ALTER TABLE ConnectionActivity ADD COLUMN BytesDownloaded INTEGER NOT NULL DEFAULT 0;",
        "ALTER TABLE ConnectionActivity ADD COLUMN BytesUploaded INTEGER NOT NULL DEFAULT 0;",
    ];

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so rerunning it on an existing file changes nothing.
    /// ConnectionActivity already has both byte columns here, so on a new file both migrations fail
    /// with a duplicate column error and are skipped.
    /// </summary>
    private static readonly string[] SchemaStatements =
    [
        """
        CREATE TABLE IF NOT EXISTS Sessions (
            Id TEXT PRIMARY KEY,
            ConfigName TEXT NOT NULL,
            StartedAt TEXT NOT NULL,
            EndedAt TEXT,
            BytesUploaded INTEGER NOT NULL DEFAULT 0,
            BytesDownloaded INTEGER NOT NULL DEFAULT 0,
            Status TEXT NOT NULL,
            ErrorMessage TEXT
        );
        """,
        """
        CREATE INDEX IF NOT EXISTS IX_Sessions_StartedAt ON Sessions (StartedAt DESC);
        """,
        """
        CREATE TABLE IF NOT EXISTS LogEntries (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            Timestamp TEXT NOT NULL,
            Level TEXT NOT NULL,
            Message TEXT NOT NULL,
            Source TEXT NOT NULL,
            SessionId TEXT
        );
        """,
        """
        CREATE INDEX IF NOT EXISTS IX_LogEntries_Source_Timestamp ON LogEntries (Source, Timestamp DESC);
        """,
        """
        CREATE TABLE IF NOT EXISTS AppEvents (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            Timestamp TEXT NOT NULL,
            Type TEXT NOT NULL,
            Summary TEXT NOT NULL,
            DetailsJson TEXT
        );
        """,
        """
        CREATE INDEX IF NOT EXISTS IX_AppEvents_Timestamp ON AppEvents (Timestamp DESC);
        """,
        """
        CREATE TABLE IF NOT EXISTS ConnectionActivity (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            SessionId TEXT NOT NULL,
            Timestamp TEXT NOT NULL,
            Protocol TEXT NOT NULL,
            Source TEXT NOT NULL,
            Destination TEXT NOT NULL,
            Domain TEXT,
            Action TEXT NOT NULL,
            BytesDownloaded INTEGER NOT NULL DEFAULT 0,
            BytesUploaded INTEGER NOT NULL DEFAULT 0
        );
        """,
        """
        CREATE INDEX IF NOT EXISTS IX_ConnectionActivity_SessionId_Timestamp
            ON ConnectionActivity (SessionId, Timestamp DESC);
        """,
    ];

    private readonly ILogger<DatabaseInitializer> _logger;
    private readonly string _databasePath;
    /// <summary>
    /// Set to 1 before any work is done, so a second call returns at once, even if the first call
    /// is still running or has thrown.
    /// </summary>
    private int _initialized; // 0/1 guard so schema runs once

    public DatabaseInitializer(string databasePath, ILogger<DatabaseInitializer> logger)
    {
        _databasePath = databasePath;
        _logger = logger;
        // ReadWriteCreate creates the file on first open if it is missing.
        ConnectionString = new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
        }.ToString();
    }

    public string ConnectionString { get; }

    /// <summary>Creates the database directory, then applies PRAGMAs, schema and migrations once.</summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        if (Interlocked.Exchange(ref _initialized, 1) == 1)
        {
            return;
        }

        // A bare file name such as app.db has an empty directory part, so no folder is created and
        // the file is opened relative to the working directory.
        var dir = Path.GetDirectoryName(_databasePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);

        // WAL mode is stored in the database file itself, but synchronous and busy_timeout apply
        // only to this connection.
        await conn.ExecuteAsync("PRAGMA journal_mode=WAL;").ConfigureAwait(false);
        await conn.ExecuteAsync("PRAGMA synchronous=NORMAL;").ConfigureAwait(false);
        await conn.ExecuteAsync("PRAGMA busy_timeout=5000;").ConfigureAwait(false);

        // The tables must exist before the ALTER TABLE migrations below can run.
        foreach (var stmt in SchemaStatements)
        {
            await conn.ExecuteAsync(stmt).ConfigureAwait(false);
        }
        // migrations — tolerated to fail if column already exists (ConnectionActivity BytesDownloaded/BytesUploaded)
        foreach (var stmt in MigrationStatements)
        {
            // Only the duplicate-column message is swallowed; any other SqliteException escapes
            // from InitializeAsync.
            try { await conn.ExecuteAsync(stmt).ConfigureAwait(false); }
            catch (SqliteException ex) when (ex.Message.Contains("duplicate column name", StringComparison.OrdinalIgnoreCase)) { /* column already exists — safe */ }
        }

        _logger.LogInformation("SQLite database initialized at {Path}", _databasePath);
    }

    /// <summary>Clears stale TrustTunnel log entries and all connection activity rows, then vacuums the database.</summary>
    public async Task ClearTrustTunnelLogsAsync(CancellationToken ct = default)
    {
        // Failures are logged and not rethrown, so callers continue even if the cleanup did not
        // happen.
        try
        {
            await using var conn = new SqliteConnection(ConnectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            // Only log rows whose Source is TrustTunnel are removed; rows from other sources stay,
            // while ConnectionActivity is emptied completely.
            await conn.ExecuteAsync("DELETE FROM LogEntries WHERE Source = @Source", new { Source = "TrustTunnel" })
                .ConfigureAwait(false);
            await conn.ExecuteAsync("DELETE FROM ConnectionActivity").ConfigureAwait(false);
            // VACUUM rebuilds the file to reclaim the space freed by the deletes; each statement
            // here runs in its own autocommit.
            await conn.ExecuteAsync("VACUUM").ConfigureAwait(false);
            _logger.LogInformation("TrustTunnel logs and connection activity cleared; DB vacuumed");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clear TrustTunnel logs at startup");
        }
    }

    public async Task RunRetentionAsync(CancellationToken ct = default)
    {
        try
        {
            await using var conn = new SqliteConnection(ConnectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);

            // Log rows are kept for 30 days; sessions, events and activity are kept for 90 days.
            var logCutoff = DateTime.UtcNow.AddDays(-30);
            var historyCutoff = DateTime.UtcNow.AddDays(-90);

            // The "O" round-trip format has a fixed width and sorts as text in time order, so the
            // < comparison on TEXT columns works for rows stored in the same format.
            await conn.ExecuteAsync("DELETE FROM LogEntries WHERE Timestamp < @Cutoff", new { Cutoff = logCutoff.ToString("O") }).ConfigureAwait(false);
            // Sessions are pruned by StartedAt, so a session that started 91 days ago is deleted
            // even if it ended yesterday.
            await conn.ExecuteAsync("DELETE FROM Sessions WHERE StartedAt < @Cutoff", new { Cutoff = historyCutoff.ToString("O") }).ConfigureAwait(false);
            await conn.ExecuteAsync("DELETE FROM AppEvents WHERE Timestamp < @Cutoff", new { Cutoff = historyCutoff.ToString("O") }).ConfigureAwait(false);
            await conn.ExecuteAsync("DELETE FROM ConnectionActivity WHERE Timestamp < @Cutoff", new { Cutoff = historyCutoff.ToString("O") }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Retention cleanup failed");
        }
    }

    public SqliteConnection OpenConnection()
    {
        var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        return conn;
    }

    public async Task<SqliteConnection> OpenConnectionAsync(CancellationToken ct = default)
    {
        var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        // Applied again because busy_timeout is per connection: a locked database makes this
        // connection wait up to 5000 ms before reporting busy.
        await conn.ExecuteAsync("PRAGMA busy_timeout=5000;").ConfigureAwait(false);
        return conn;
    }
}
