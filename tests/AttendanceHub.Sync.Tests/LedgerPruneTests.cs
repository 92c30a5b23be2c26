/*
 * Exercises the SQLite store's ledger pruning against a real database file created for each test.
 * Each test seeds punches through UpsertPunchAsync or UpsertBatchAsync and marks chosen rows as
 * delivered with ApplyAckAsync. The dead-letter test first calls MoveToClientDlqAsync before
 * acknowledging. Each test then calls PruneLedgerAsync and checks both the returned counts and
 * which identities FindPunchAsync can still see. The vacuum threshold is long.MaxValue where only
 * deletion is under test, and zero where the file shrink is measured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Persistence;
using AttendanceHub.Sync.Persistence.Sqlite;
using AttendanceHub.Sync.Upload;
using Xunit;

namespace AttendanceHub.Sync.Tests;

/// <summary>
/// LedgerPrune: policy DELETE correctness, a larger batch prunes fully,
/// and VACUUM actually shrinks the file.
/// </summary>
public class LedgerPruneTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a fresh class instance for each test, so each test gets its own path and store
    /// in these fields.
    /// </summary>
    private string _dbPath = null!;
    private SQLiteSyncStore _store = null!;

    public async Task InitializeAsync()
    {
        // A GUID file name keeps repeated or parallel runs from sharing one database inside the
        // common temp folder.
        _dbPath = Path.Combine(Path.GetTempPath(), "ahub-ledger-prune", Guid.NewGuid().ToString("N") + ".db");
        Directory.CreateDirectory(Path.GetDirectoryName(_dbPath)!);
        _store = new SQLiteSyncStore(_dbPath, logger: null, logSql: false);
        // The store is initialized here, once, before any test body touches it.
        await _store.InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        await _store.DisposeAsync();
        // Cleanup is best effort; a failure to delete the temp file is ignored.
        try { File.Delete(_dbPath); } catch { /* ignore */ }
    }

    /// <summary>
    /// Builds a punch already classified Normal, so the store accepts it even when it is old, and
    /// only the prune policy decides whether the row survives.
    /// </summary>
    private static NormalizedPunch Punch(string pin, DateTimeOffset time, string device = "dev1")
    {
        var id = new PunchIdentity(device, pin, time);
        return new NormalizedPunch(
            Identity: id, Source: PunchSource.LiveRealtime, MachineNumber: 0, Workcode: 1,
            VerifyCode: 0, VerifyModeIsCode: false, Format: 1, ReadMethod: "SSR_GetGeneralLogData",
            ReadAtUtc: DateTimeOffset.UtcNow, FirstSeenAtUtc: DateTimeOffset.UtcNow, SeenCount: 1,
            TimeStatus: PunchTimeStatus.Normal,
            PunchYear: time.Year, PunchMonth: time.Month, PunchDay: time.Day,
            PunchHour: time.Hour, PunchMinute: time.Minute, PunchSecond: time.Second);
    }

    /// <summary>
    /// Inserts a punch, looks up its LocalId and acknowledges it as Inserted with a receipt. This
    /// produces a delivered row that the prune may delete once it is old enough.
    /// </summary>
    private async Task<long> InsertAckedAsync(NormalizedPunch p)
    {
        await _store.UpsertPunchAsync(p);
        var found = await _store.FindPunchAsync(p.Identity);
        Assert.NotNull(found);
        await _store.ApplyAckAsync(found!.LocalId, RecordOutcome.Inserted, message: null, "receipt-1", DateTimeOffset.UtcNow, RetryPolicy.Default);
        return found.LocalId;
    }

    [Fact]
    public async Task P01_Acked_Old_Pruned_Recent_And_Unacked_Kept()
    {
        // The two ages straddle the 90-day retention passed below: 120 days is past it, and 5 days
        // is well inside it.
        var old = DateTimeOffset.UtcNow.AddDays(-120);
        var recent = DateTimeOffset.UtcNow.AddDays(-5);

        var pruned = Punch("1001", old);
        await InsertAckedAsync(pruned);

        var recentSent = Punch("1002", recent);
        await InsertAckedAsync(recentSent);

        // This row is old but never acknowledged, so it must survive even though it is past
        // retention.
        var oldPending = Punch("1003", old);
        await _store.UpsertPunchAsync(oldPending);

        // Uses a 90-day punch retention. Freelist space can never reach the maximal vacuum
        // threshold, so Vacuumed stays false.
        var result = await _store.PruneLedgerAsync(
            TimeSpan.FromDays(90), TimeSpan.FromDays(30),
            minFreelistBytesForVacuum: long.MaxValue);

        Assert.Equal(1, result.PunchesDeleted);
        Assert.False(result.Vacuumed);

        Assert.Null(await _store.FindPunchAsync(pruned.Identity));
        Assert.NotNull(await _store.FindPunchAsync(recentSent.Identity));
        Assert.NotNull(await _store.FindPunchAsync(oldPending.Identity));
    }

    [Fact]
    public async Task P02_Dlq_Delivered_Removed_Undelivered_Kept()
    {
        var now = DateTimeOffset.UtcNow;
        var p1 = Punch("2001", now.AddDays(-1));
        await _store.UpsertPunchAsync(p1);
        var f1 = await _store.FindPunchAsync(p1.Identity);
        var id1 = f1!.LocalId;
        // Both entries get the same reason code; only the later ack on id1 separates the delivered
        // entry from the undelivered one.
        await _store.MoveToClientDlqAsync(id1, "Business", "device_not_authorized", now);
        await _store.ApplyAckAsync(id1, RecordOutcome.Inserted, null, "receipt-2", now, RetryPolicy.Default);

        var p2 = Punch("2002", now.AddDays(-2));
        await _store.UpsertPunchAsync(p2);
        var f2 = await _store.FindPunchAsync(p2.Identity);
        var id2 = f2!.LocalId;
        await _store.MoveToClientDlqAsync(id2, "Business", "device_not_authorized", now);

        var result = await _store.PruneLedgerAsync(TimeSpan.FromDays(90), TimeSpan.FromDays(30), long.MaxValue);

        Assert.Equal(1, result.DlqDeleted);
        // p1 is one day old, so retention keeps the punch even though its dead-letter entry was
        // removed.
        Assert.NotNull(await _store.FindPunchAsync(p1.Identity)); // delivered: DLQ entry pruned, punch kept
        Assert.NotNull(await _store.FindPunchAsync(p2.Identity)); // undelivered → kept

        // Second prune: nothing left to prune.
        var result2 = await _store.PruneLedgerAsync(TimeSpan.FromDays(90), TimeSpan.FromDays(30), long.MaxValue);
        Assert.Equal(0, result2.DlqDeleted);
        Assert.Equal(0, result2.PunchesDeleted);
    }

    [Fact]
    public async Task P03_Vacuum_Runs_When_Threshold_Met_And_Shrinks_File()
    {
        // Insert 500 old, acked, pruneable punches.
        var old = DateTimeOffset.UtcNow.AddDays(-100);
        var batch = new List<NormalizedPunch>();
        for (var i = 0; i < 500; i++)
        {
            // Pins run from "30000" to "30499" and times step by one second, so all 500 identities
            // are distinct.
            batch.Add(Punch("3" + i.ToString("D4"), old.AddSeconds(i)));
        }
        var res = await _store.UpsertBatchAsync(batch);
        Assert.Equal(500, res.Inserted);
        foreach (var p in batch)
        {
            var found = await _store.FindPunchAsync(p.Identity);
            await _store.ApplyAckAsync(found!.LocalId, RecordOutcome.Inserted, null, "receipt-3", DateTimeOffset.UtcNow, RetryPolicy.Default);
        }

        // The -wal sidecar is added when it exists, so pages still held in the write-ahead log
        // count toward both the before and after sizes.
        long before = new FileInfo(_dbPath).Length + (File.Exists(_dbPath + "-wal") ? new FileInfo(_dbPath + "-wal").Length : 0L);

        // The punches are 100 days old against a 30-day retention, so all 500 qualify. The zero
        // threshold makes the vacuum condition hold, as the asserts below confirm.
        var result = await _store.PruneLedgerAsync(TimeSpan.FromDays(30), TimeSpan.FromDays(30), minFreelistBytesForVacuum: 0L);

        Assert.Equal(500, result.PunchesDeleted);
        Assert.True(result.Vacuumed);
        Assert.True(result.FreelistBytesBefore > 0);

        long after = new FileInfo(_dbPath).Length + (File.Exists(_dbPath + "-wal") ? new FileInfo(_dbPath + "-wal").Length : 0L);
        Assert.True(after < before, $"db should shrink: before={before} after={after}");

        var stats = await _store.GetStatsAsync();
        Assert.Equal(0L, stats.PunchCount);
    }
}
