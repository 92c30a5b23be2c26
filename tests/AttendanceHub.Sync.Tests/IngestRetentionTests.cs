using System;
using System.IO;
using System.Threading.Tasks;
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Ingestion;
using AttendanceHub.Sync.Persistence;
using AttendanceHub.Sync.Persistence.Sqlite;
using AttendanceHub.Sync.Upload;
using Xunit;

namespace AttendanceHub.Sync.Tests;

/// <summary>
/// Raw intake end-to-end through the REAL SQLite store: pruned-but-present
/// source rows must stay stopped (not re-append), and expired rows must never land
/// or advance the watermark.
/// </summary>
public class IngestRetentionTests : IAsyncLifetime
{
    private string _dbPath = null!;
    private SQLiteSyncStore _store = null!;

    public async Task InitializeAsync()
    {
        // A fresh GUID-named file under a shared temp folder gives each test its own empty
        // database, so tests never see each other's rows.
        _dbPath = Path.Combine(Path.GetTempPath(), "ahub-ingest-retention", Guid.NewGuid().ToString("N") + ".db");
        Directory.CreateDirectory(Path.GetDirectoryName(_dbPath)!);
        _store = new SQLiteSyncStore(_dbPath, logger: null, logSql: false);
        await _store.InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        await _store.DisposeAsync();
        // Cleanup is best effort and removes only this test's file, as the folder is shared.
        try { File.Delete(_dbPath); } catch { }
    }

    /// <summary>
    /// Builds a raw terminal row from a timestamp's parts only, so sub-second precision and offset
    /// are dropped the way a device read would drop them.
    /// </summary>
    private static RawAttendanceEvent Raw(DateTimeOffset t, string pin = "1001")
        => new(
            MachineNumber: 1, Pin: pin, VerifyModeIsCode: false, VerifyCode: 0,
            Workcode: 1, Year: t.Year, Month: t.Month, Day: t.Day,
            Hour: t.Hour, Minute: t.Minute, Second: t.Second, Format: 0,
            ReadMethod: "SSR_GetGeneralLogData", ReadAtUtc: DateTimeOffset.UtcNow);

    /// <summary>
    /// Builds an already-classified punch; the status passed in is taken as given, so store tests
    /// can feed TooOld rows without going through ClassifyTime.
    /// </summary>
    private static NormalizedPunch Punch(string pin, DateTimeOffset time, PunchTimeStatus status)
    {
        var id = new PunchIdentity("dev1", pin, time);
        return new NormalizedPunch(
            Identity: id, Source: PunchSource.LiveRealtime, MachineNumber: 0, Workcode: 1,
            VerifyCode: 0, VerifyModeIsCode: false, Format: 1, ReadMethod: "SSR_GetGeneralLogData",
            ReadAtUtc: DateTimeOffset.UtcNow, FirstSeenAtUtc: DateTimeOffset.UtcNow, SeenCount: 1,
            TimeStatus: status,
            PunchYear: time.Year, PunchMonth: time.Month, PunchDay: time.Day,
            PunchHour: time.Hour, PunchMinute: time.Minute, PunchSecond: time.Second);
    }

    /// <summary>
    /// Checks both sides of the retention cut, one second either way, plus the MissingTime and
    /// FutureTime branches, which must not be affected by the retention argument.
    /// </summary>
    [Fact]
    public void R01_ClassifyTime_Uses_The_Shared_Retention_Window()
    {
        var now = DateTimeOffset.UtcNow;
        var skew = TimeSpan.FromMinutes(5);
        var retention = TimeSpan.FromDays(90);

        // With 90 days retention, 89 days old is Normal and 91 days old is TooOld.
        Assert.Equal(PunchTimeStatus.Normal, NormalizedPunch.ClassifyTime(now.AddDays(-89), now, skew, retention));
        Assert.Equal(PunchTimeStatus.TooOld, NormalizedPunch.ClassifyTime(now.AddDays(-91), now, skew, retention));

        // Boundary: just inside the retention age is still in; just past it is expired.
        Assert.Equal(PunchTimeStatus.TooOld, NormalizedPunch.ClassifyTime(now - retention - TimeSpan.FromSeconds(1), now, skew, retention));
        Assert.Equal(PunchTimeStatus.Normal, NormalizedPunch.ClassifyTime(now - retention + TimeSpan.FromSeconds(1), now, skew, retention));

        // None of these change the other branches.
        Assert.Equal(PunchTimeStatus.MissingTime, NormalizedPunch.ClassifyTime(new DateTimeOffset(1999, 1, 1, 0, 0, 0, TimeSpan.Zero), now, skew, retention));
        // Two hours ahead is beyond the five-minute skew allowance, so it is FutureTime rather
        // than Normal.
        Assert.Equal(PunchTimeStatus.FutureTime, NormalizedPunch.ClassifyTime(now.AddHours(2), now, skew, retention));

        // One shared constant: the machine-time cut is the same 90 days.
        Assert.Equal(RetentionPolicy.PunchRetention, TimeSpan.FromDays(90));

        // A null retention still treats a 91-day-old punch as expired.
        Assert.Equal(PunchTimeStatus.TooOld, NormalizedPunch.ClassifyTime(now.AddDays(-91), now, skew, null));
    }

    /// <summary>
    /// An expired punch is its own outcome: counted as Expired, not Rejected, and never written,
    /// while the fresh row in the same batch is still inserted.
    /// </summary>
    [Fact]
    public async Task R02_Upsert_Never_Persists_Expired_And_Does_Not_Count_It_As_Rejected()
    {
        var now = DateTimeOffset.UtcNow;
        var expired = Punch("1001", now.AddDays(-120), PunchTimeStatus.TooOld);
        var fresh = Punch("1002", now.AddDays(-1), PunchTimeStatus.Normal);

        var result = await _store.UpsertBatchAsync(new[] { expired, fresh });

        Assert.Equal(1, result.Expired);
        Assert.Equal(0, result.Rejected);
        Assert.Equal(1, result.Inserted);

        Assert.NotNull(await _store.FindPunchAsync(fresh.Identity));
        Assert.Null(await _store.FindPunchAsync(expired.Identity));

        // A lone Upsert of an expired punch is also refused and classified Expired,
        // never Inserted/Rejected.
        var result2 = await _store.UpsertPunchAsync(expired);
        Assert.Equal(PunchUpsertKind.Expired, result2.Kind);
    }

    /// <summary>
    /// Covers a row that was uploaded and pruned but is still in the terminal buffer, so every
    /// later read returns it again.
    /// </summary>
    [Fact]
    public async Task R03_Pruned_Old_Row_Coming_Back_From_A_Full_Buffer_Read_Stays_Gone()
    {
        var now = DateTimeOffset.UtcNow;
        var retention = TimeSpan.FromDays(90);
        // The punch retention passed here matches the prune window, so a row old enough to be
        // pruned is also old enough to be dropped on intake.
        var reconciliation = new ReconciliationPersistence(_store, TimeSpan.FromMinutes(5), logger: null, punchRetention: retention);

        // Hand-seed an old row as if uploaded long ago, then prune it.
        var oldTime = now.AddDays(-120);
        await _store.UpsertPunchAsync(Punch("1001", oldTime, PunchTimeStatus.Normal));
        var found = await _store.FindPunchAsync(new PunchIdentity("dev1", "1001", oldTime));
        // Only acknowledged rows are eligible for pruning, so the seeded row is marked delivered
        // first.
        await _store.ApplyAckAsync(found!.LocalId, RecordOutcome.Inserted, message: null, "receipt-r3", DateTimeOffset.UtcNow, RetryPolicy.Default);

        // A freelist threshold of long.MaxValue can never be met, so no VACUUM runs and only the
        // DELETE is tested.
        var prune = await _store.PruneLedgerAsync(retention, TimeSpan.FromDays(30), long.MaxValue);
        Assert.Equal(1, prune.PunchesDeleted);
        Assert.Null(await _store.FindPunchAsync(new PunchIdentity("dev1", "1001", oldTime)));

        // The SAME pruned row comes back in a later read (buffer hasn't rolled over).
        // It is counted as expired and must not be inserted again.
        var outcome = await reconciliation.PersistReadAsync(
            "dev1",
            new[] { Raw(oldTime) },
            PunchSource.LiveRealtime,
            sessionGeneration: 1,
            syncInterval: TimeSpan.FromMinutes(5),
            reconciliationWindow: TimeSpan.FromMinutes(5),
            logProgress: true);

        Assert.Equal(1, outcome.ExpiredCount);
        Assert.Equal(0, outcome.Batch.Inserted);
        Assert.Null(await _store.FindPunchAsync(new PunchIdentity("dev1", "1001", oldTime)));

        // Stable across further polls — drained stays drained.
        await reconciliation.PersistReadAsync("dev1", new[] { Raw(oldTime) }, PunchSource.LiveRealtime, 1, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5), true);
        await reconciliation.PersistReadAsync("dev1", new[] { Raw(oldTime) }, PunchSource.LiveRealtime, 1, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5), true);
        var stats = await _store.GetStatsAsync();
        Assert.Equal(0L, stats.PunchCount);
    }

    /// <summary>
    /// The watermark must come only from rows that were kept, or an expired timestamp could move
    /// the read cursor.
    /// </summary>
    [Fact]
    public async Task R04_Expired_Never_Advances_The_Watermark_But_Recent_Rows_Still_Do()
    {
        var now = DateTimeOffset.UtcNow;
        var retention = TimeSpan.FromDays(90);
        var reconciliation = new ReconciliationPersistence(_store, TimeSpan.FromMinutes(5), logger: null, punchRetention: retention);

        var oldTime = now.AddDays(-150);
        // The recent row is truncated to a whole second so the watermark compares exactly.
        var recentTime = new DateTimeOffset(now.AddMinutes(-10).UtcDateTime.AddTicks(-(now.AddMinutes(-10).UtcDateTime.Ticks % TimeSpan.TicksPerSecond)));

        // Single expired row, no recent one: watermark must NOT advance.
        var first = await reconciliation.PersistReadAsync(
            "dev1", new[] { Raw(oldTime, pin: "1001") }, PunchSource.LiveRealtime, 1,
            TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5), true);
        Assert.Equal(1, first.ExpiredCount);
        Assert.False(first.WatermarkAdvanced);
        // With nothing kept there is no watermark value at all, not a default timestamp.
        Assert.Null(first.WatermarkAfter);

        // Expired + a recent row: watermark advances to the recent one, expired never moves it.
        var second = await reconciliation.PersistReadAsync(
            "dev1", new[] { Raw(oldTime, pin: "1001"), Raw(recentTime, pin: "1002") }, PunchSource.LiveRealtime, 1,
            TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5), true);
        Assert.Equal(1, second.ExpiredCount);
        Assert.Equal(1, second.Batch.Inserted);
        Assert.True(second.WatermarkAdvanced);
        // The watermark equals the newest kept row, here the recent one.
        Assert.Equal(recentTime, second.WatermarkAfter);

        Assert.NotNull(await _store.FindPunchAsync(new PunchIdentity("dev1", "1002", recentTime)));
        Assert.Null(await _store.FindPunchAsync(new PunchIdentity("dev1", "1001", oldTime)));
    }
}
