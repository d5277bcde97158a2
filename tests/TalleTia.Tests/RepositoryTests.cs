/*
 * Checks the log and session repositories, each test on its own new database file: log filtering,
 * ordering and deletion by source, and an update that arrives before its insert.
 */
using TalleTia.Core.Enums;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Repositories;

namespace TalleTia.Tests;

public class RepositoryTests
{
    [Fact]
    public async Task LogRepository_FiltersBySourceLevelAndText_NewestFirst()
    {
        var repo = new LogRepository(await TestEnvironment.NewDatabaseAsync());
        // Starting ten minutes back keeps all four timestamps, t0 to t0+3, in the past.
        var t0 = DateTime.UtcNow.AddMinutes(-10);
        await repo.InsertBatchAsync(new[]
        {
            new LogEntry { Timestamp = t0, Level = LogLevel.Debug, Message = "handshake start", Source = "TrustTunnel" },
            new LogEntry { Timestamp = t0.AddMinutes(1), Level = LogLevel.Warning, Message = "handshake slow", Source = "TrustTunnel" },
            new LogEntry { Timestamp = t0.AddMinutes(2), Level = LogLevel.Error, Message = "handshake failed", Source = "TrustTunnel" },
            new LogEntry { Timestamp = t0.AddMinutes(3), Level = LogLevel.Error, Message = "up failed", Source = "AmneziaWG" },
        });

        // Warning and above plus "handshake" keeps the entries at t0+2 and t0+1 and drops the
        // Debug one. Newest first puts "failed" ahead of "slow".
        var warnings = await repo.GetBySourceAsync("TrustTunnel", minimumLevel: LogLevel.Warning, searchText: "handshake");
        Assert.Equal(new[] { "handshake failed", "handshake slow" }, warnings.Select(e => e.Message));
        Assert.Equal(LogLevel.Error, warnings[0].Level);

        // From t0+2 onward, AmneziaWG has one entry, at t0+3. Its Protocol is expected to follow
        // from its Source.
        var awg = Assert.Single(await repo.GetBySourceAsync("AmneziaWG", from: t0.AddMinutes(2)));
        Assert.Equal(VpnProtocol.AmneziaWG, awg.Protocol);

        // Deletion is by source, so the AmneziaWG row survives.
        await repo.DeleteAllAsync("TrustTunnel");
        Assert.Empty(await repo.GetBySourceAsync("TrustTunnel"));
        Assert.Single(await repo.GetBySourceAsync("AmneziaWG"));
    }

    [Fact]
    public async Task SessionRepository_UpdateBeforeInsert_IsNotLost()
    {
        var repo = new SessionRepository(await TestEnvironment.NewDatabaseAsync());
        var started = new ConnectionSession { ConfigName = "home", StartedAt = DateTime.UtcNow, Status = SessionStatus.Interrupted };
        // `with` copies the record, Id included, so both values describe the same session.
        var ended = started with { EndedAt = started.StartedAt.AddMinutes(5), Status = SessionStatus.Success, BytesDownloaded = 42 };

        // The update comes first, yet the later insert must not replace it: the stored row shows
        // Success and 42.
        await repo.UpdateAsync(ended);
        await repo.InsertAsync(started);

        var stored = await repo.GetByIdAsync(started.Id);
        Assert.NotNull(stored);
        Assert.Equal(SessionStatus.Success, stored.Status);
        Assert.Equal(42, stored.BytesDownloaded);
        Assert.Single(await repo.GetAllAsync(configName: "home", status: SessionStatus.Success));
        Assert.Empty(await repo.GetAllAsync(status: SessionStatus.Error));
    }
}
