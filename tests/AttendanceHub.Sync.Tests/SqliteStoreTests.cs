/*
 * Tests a SQLite-backed store for attendance punches, along with the reconciliation and
 * live-ingress layers that write through it. Each test gets its own database file in a shared temp
 * folder: xUnit calls InitializeAsync to open the store before the test and DisposeAsync to close
 * it and delete the file afterwards. Punches built by the Punch helper are keyed by device, pin
 * and time, and the tests check deduplication by that key, occurrence counts, watermark movement
 * after reconciliation batches, durability across close and reopen, concurrent upserts, and
 * handing live events over from another thread. Restart tests dispose the store and open a new one
 * on the same path.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Ingestion;
using AttendanceHub.Sync.Persistence;
using AttendanceHub.Sync.Persistence.Sqlite;
using Microsoft.Extensions.Logging;
using Xunit;

namespace AttendanceHub.Sync.Tests;

/// <summary>
/// xUnit builds a new instance of this class for every test, so the two fields below never carry
/// state from one test into another.
/// </summary>
public class SqliteStoreTests : IAsyncLifetime
{
    /// <summary>
    /// Unique per test, and reused by the restart tests so that they reopen the very same file.
    /// </summary>
    private string _dbPath = null!;
    /// <summary>
    /// Restart tests replace this field with a reopened store, and DisposeAsync disposes whichever
    /// instance is current at the end.
    /// </summary>
    private SQLiteSyncStore _store = null!;

    public async Task InitializeAsync()
    {
        // The "N" format writes the Guid as 32 hex digits with no hyphens, so tests running in
        // parallel never share a file.
        _dbPath = Path.Combine(Path.GetTempPath(), "ahub-sqlite-store", Guid.NewGuid().ToString("N") + ".db");
        // Makes sure the shared folder exists before the store opens the file; the call does
        // nothing when the folder is already there.
        Directory.CreateDirectory(Path.GetDirectoryName(_dbPath)!);
        // Every test in this class follows construction with InitializeAsync before it touches the
        // store.
        _store = new SQLiteSyncStore(_dbPath, null, createIfMissing: false);
        await _store.InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        // Disposing first releases the store's hold on the file before the delete below runs.
        await _store.DisposeAsync();
        // Cleanup removes only this test's file, since the temp folder is shared. Any failure is
        // ignored so it cannot hide the test's own result.
        try { File.Delete(_dbPath); } catch { }
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    private static NormalizedPunch Punch(string device = "dev1", string pin = "1001",
        DateTimeOffset? time = null, PunchSource source = PunchSource.Reconciliation,
        PunchTimeStatus status = PunchTimeStatus.Valid,
        int attendanceState = 0)
    {
        // When no time is given, every punch falls on 2026-09-22 12:00 UTC, so default punches
        // from the same device and pin share one identity.
        var t = time ?? new DateTimeOffset(2026, 9, 22, 12, 0, 0, TimeSpan.Zero);
        // These tests treat device, pin and time as the dedupe key; attendance state and source
        // are not part of it.
        var id = new PunchIdentity(device, pin, t);
        // Besides the fixed protocol fields, the punch time is also passed split into year, month,
        // day, hour, minute and second.
        return new NormalizedPunch(id, source, attendanceState, 1, 0, false, 1, "SSR_GetGeneralLogData",
            DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1, status,
            t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second);
    }

    // ── T01 ───────────────────────────────────────────────────────────────

    [Fact]
    public async Task T01_Insert_One_Punch_Is_Durable()
    {
        var p = Punch();
        // The first upsert of an identity that has never been seen reports Inserted.
        var r = await _store.UpsertPunchAsync(p);
        Assert.Equal(PunchUpsertKind.Inserted, r.Kind);

        // The lookup uses only the identity, which is enough to fetch the row back.
        var found = await _store.FindPunchAsync(p.Identity);
        Assert.NotNull(found);
        Assert.Equal(p.PersonnelCode, found.Identity.PersonnelCode);
        Assert.Equal(p.PunchTime, found.Identity.PunchTime);
    }

    // ── T02 ───────────────────────────────────────────────────────────────

    [Fact]
    public async Task T02_Insert_Same_Punch_Twice_One_Logical_Row()
    {
        var p = Punch();
        await _store.UpsertPunchAsync(p);
        await _store.UpsertPunchAsync(p);

        // The second upsert adds no new row; it raises OccurrenceCount from 1 to 2 instead.
        var punches = await _store.ListPunchesAsync(deviceId: "dev1");
        Assert.Single(punches);
        Assert.Equal(2, punches[0].OccurrenceCount);
    }

    // ── T03 ───────────────────────────────────────────────────────────────

    [Fact]
    public async Task T03_Realtime_Plus_Reconciliation_Same_Identity_One_Row()
    {
        var t = new DateTimeOffset(2026, 9, 22, 8, 0, 0, TimeSpan.Zero);
        await _store.UpsertPunchAsync(Punch(time: t, source: PunchSource.Realtime));
        await _store.UpsertPunchAsync(Punch(time: t, source: PunchSource.Reconciliation));

        var punches = await _store.ListPunchesAsync(deviceId: "dev1");
        Assert.Single(punches);
        // The row keeps the source from its first insert, so the later Reconciliation upsert
        // leaves Realtime in place.
        Assert.Equal(PunchSource.Realtime, punches[0].Source); // first wins
    }

    // ── T04 ───────────────────────────────────────────────────────────────

    [Fact]
    public async Task T04_Different_AttendanceState_Same_Identity_Still_One_Row()
    {
        var t = new DateTimeOffset(2026, 9, 22, 9, 0, 0, TimeSpan.Zero);
        // States 0 and 1 at the same time merge into one row, because attendance state is not part
        // of the identity.
        await _store.UpsertPunchAsync(Punch(time: t, attendanceState: 0));
        await _store.UpsertPunchAsync(Punch(time: t, attendanceState: 1));

        var punches = await _store.ListPunchesAsync(deviceId: "dev1");
        Assert.Single(punches);
        Assert.Equal(2, punches[0].OccurrenceCount);
    }

    // ── T05 ───────────────────────────────────────────────────────────────

    [Fact]
    public async Task T05_Different_Device_Distinct_Rows()
    {
        var t = new DateTimeOffset(2026, 9, 22, 10, 0, 0, TimeSpan.Zero);
        await _store.UpsertPunchAsync(Punch(device: "dev1", time: t));
        await _store.UpsertPunchAsync(Punch(device: "dev2", time: t));

        // The listing is filtered by device, so each device sees only its own row even though the
        // time is the same.
        var allDev1 = await _store.ListPunchesAsync(deviceId: "dev1");
        Assert.Single(allDev1);

        var allDev2 = await _store.ListPunchesAsync(deviceId: "dev2");
        Assert.Single(allDev2);
    }

    // ── T06 ───────────────────────────────────────────────────────────────

    [Fact]
    public async Task T06_Different_Personnel_Distinct_Rows()
    {
        var t = new DateTimeOffset(2026, 9, 22, 10, 0, 0, TimeSpan.Zero);
        await _store.UpsertPunchAsync(Punch(pin: "A", time: t));
        await _store.UpsertPunchAsync(Punch(pin: "B", time: t));

        var punches = await _store.ListPunchesAsync(deviceId: "dev1");
        Assert.Equal(2, punches.Count);
    }

    // ── T07 ───────────────────────────────────────────────────────────────

    [Fact]
    public async Task T07_Different_PunchTime_Distinct_Rows()
    {
        var t = new DateTimeOffset(2026, 9, 22, 10, 0, 0, TimeSpan.Zero);
        await _store.UpsertPunchAsync(Punch(time: t));
        // A gap of just one second is enough to give a separate identity and a separate row.
        await _store.UpsertPunchAsync(Punch(time: t.AddSeconds(1)));

        var punches = await _store.ListPunchesAsync(deviceId: "dev1");
        Assert.Equal(2, punches.Count);
    }

    // ── T08 ───────────────────────────────────────────────────────────────

    [Fact]
    public async Task T08_Batch_Succeeds_Watermark_Advances()
    {
        var recon = new ReconciliationPersistence(_store, TimeSpan.FromMinutes(5), null);

        // Two events at 10:00 and 10:05 on 2026-09-22 for pin "1", passed as separate date and
        // time fields.
        var events = new RawAttendanceEvent[]
        {
            new(1, "1", false, 0, 1, 2026, 9, 22, 10, 0, 0, 0, "SSR", DateTimeOffset.UtcNow),
            new(1, "1", false, 0, 1, 2026, 9, 22, 10, 5, 0, 0, "SSR", DateTimeOffset.UtcNow),
        };

        var outcome = await recon.PersistReadAsync("dev1", events, PunchSource.Reconciliation,
            sessionGeneration: 1, syncInterval: TimeSpan.FromMinutes(5),
            reconciliationWindow: TimeSpan.FromMinutes(2),
            logProgress: true);

        Assert.True(outcome.Batch.AllCommitted);
        Assert.True(outcome.WatermarkAdvanced);
        // The watermark ends at the later punch, 10:05, read back with a zero offset.
        Assert.Equal(new DateTimeOffset(2026, 9, 22, 10, 5, 0, TimeSpan.Zero), outcome.WatermarkAfter);
    }

    // ── T09 ───────────────────────────────────────────────────────────────

    [Fact]
    public async Task T09_Batch_Fails_Watermark_Does_Not_Advance()
    {
        // Seeds a watermark at 08:00 so there is a known value to compare against after the batch.
        await _store.SaveWatermarkAsync(new ReconciliationWatermark(
            "dev1",
            new DateTimeOffset(2026, 9, 22, 8, 0, 0, TimeSpan.Zero),
            TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(2),
            DateTimeOffset.UtcNow, 1));

        var recon = new ReconciliationPersistence(_store, TimeSpan.FromMinutes(5), null);

        // The test expects this 1999-01-01 event not to move the watermark.
        var events = new RawAttendanceEvent[]
        {
            new(1, "1", false, 0, 1, 1999, 1, 1, 0, 0, 0, 0, "SSR", DateTimeOffset.UtcNow),
        };

        var outcome = await recon.PersistReadAsync("dev1", events, PunchSource.Reconciliation,
            sessionGeneration: 1, syncInterval: TimeSpan.FromMinutes(5),
            reconciliationWindow: TimeSpan.FromMinutes(2),
            logProgress: true);

        // Both the reported outcome and the stored value are checked, and the stored watermark
        // must still read 08:00.
        Assert.False(outcome.WatermarkAdvanced);

        var wm = await _store.GetWatermarkAsync("dev1");
        Assert.Equal(new DateTimeOffset(2026, 9, 22, 8, 0, 0, TimeSpan.Zero), wm.LastPersistedPunchTime);
    }

    // ── T10 ───────────────────────────────────────────────────────────────

    [Fact]
    public async Task T10_Crash_After_Insert_Before_Watermark_Replay_Safe()
    {
        var p = Punch(time: new DateTimeOffset(2026, 9, 22, 11, 0, 0, TimeSpan.Zero));
        await _store.UpsertPunchAsync(p);

        // Closing the store and opening a new one on the same path models a process restart.
        await _store.DisposeAsync();
        _store = new SQLiteSyncStore(_dbPath, null, createIfMissing: false);
        await _store.InitializeAsync();

        var r = await _store.UpsertPunchAsync(p);
        // Duplicate shows that the row written before the restart survived it.
        Assert.Equal(PunchUpsertKind.Duplicate, r.Kind);

        var punches = await _store.ListPunchesAsync(deviceId: "dev1");
        Assert.Single(punches);

        var wm = await _store.GetWatermarkAsync("dev1");
        // Only direct upserts ran, with no reconciliation, so either no watermark exists or its
        // time is null; the null-conditional covers both cases.
        Assert.Null(wm?.LastPersistedPunchTime);
    }

    // ── T11 ───────────────────────────────────────────────────────────────

    [Fact]
    public async Task T11_OutOfOrder_Watermark_Uses_Max_Not_Last_Row()
    {
        var recon = new ReconciliationPersistence(_store, TimeSpan.FromMinutes(5), null);

        // The events arrive out of order, 15:00 first and then 09:00.
        var events = new RawAttendanceEvent[]
        {
            new(1, "1", false, 0, 1, 2026, 9, 22, 15, 0, 0, 0, "SSR", DateTimeOffset.UtcNow),
            new(1, "1", false, 0, 1, 2026, 9, 22, 9,  0, 0, 0, "SSR", DateTimeOffset.UtcNow),
        };

        var outcome = await recon.PersistReadAsync("dev1", events, PunchSource.Reconciliation,
            sessionGeneration: 1, syncInterval: TimeSpan.FromMinutes(5),
            reconciliationWindow: TimeSpan.FromMinutes(2),
            logProgress: true);

        // The watermark is the maximum time, 15:00, not the 09:00 of the last event processed.
        Assert.Equal(new DateTimeOffset(2026, 9, 22, 15, 0, 0, TimeSpan.Zero), outcome.WatermarkAfter);
    }

    // ── T12 ───────────────────────────────────────────────────────────────

    [Fact]
    public async Task T12_Future_Timestamp_Persisted_But_Does_Not_Advance_Watermark()
    {
        // This instance is built with a 10-minute span instead of the 5 minutes used elsewhere.
        var recon = new ReconciliationPersistence(_store, TimeSpan.FromMinutes(10), null);

        var now = DateTimeOffset.UtcNow;
        var future = now.AddHours(2);
        // One event is two hours ahead of now and one is five minutes behind it, each on a
        // different pin; the parts are built from UtcNow, so fractional seconds are dropped.
        var events = new RawAttendanceEvent[]
        {
            new(1, "1", false, 0, 1, future.Year, future.Month, future.Day, future.Hour, future.Minute, future.Second, 0, "SSR", DateTimeOffset.UtcNow),
            new(1, "2", false, 0, 1, now.AddMinutes(-5).Year, now.AddMinutes(-5).Month, now.AddMinutes(-5).Day, now.AddMinutes(-5).Hour, now.AddMinutes(-5).Minute, now.AddMinutes(-5).Second, 0, "SSR", DateTimeOffset.UtcNow),
        };

        var outcome = await recon.PersistReadAsync("dev1", events, PunchSource.Reconciliation,
            sessionGeneration: 1, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(2), true);

        // Exactly one event is counted as held for the future, and the store's stats below record
        // the same single hold.
        Assert.Equal(1, outcome.FutureHoldCount);
        // The watermark may or may not advance here; when it does, it must stay before the future
        // punch.
        if (outcome.WatermarkAdvanced)
            Assert.True(outcome.WatermarkAfter < future);

        var stats = await _store.GetStatsAsync();
        Assert.Equal(1, stats.FutureHoldCount);
    }

    // ── T13 ───────────────────────────────────────────────────────────────

    [Fact]
    public async Task T13_Multiple_Devices_Independent_State()
    {
        var recon = new ReconciliationPersistence(_store, TimeSpan.FromMinutes(5), null);

        // Each device gets one punch, devA at 10:00 and devB at 20:00.
        await recon.PersistReadAsync("devA", new[] {
            new RawAttendanceEvent(1, "1", false, 0, 1, 2026, 9, 22, 10, 0, 0, 0, "SSR", DateTimeOffset.UtcNow),
        }, PunchSource.Reconciliation, 1, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(2), true);

        await recon.PersistReadAsync("devB", new[] {
            new RawAttendanceEvent(1, "1", false, 0, 1, 2026, 9, 22, 20, 0, 0, 0, "SSR", DateTimeOffset.UtcNow),
        }, PunchSource.Reconciliation, 1, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(2), true);

        var wmA = await _store.GetWatermarkAsync("devA");
        var wmB = await _store.GetWatermarkAsync("devB");
        // Each watermark matches only its own device's punch, so writing devB did not overwrite
        // devA.
        Assert.Equal(new DateTimeOffset(2026, 9, 22, 10, 0, 0, TimeSpan.Zero), wmA.LastPersistedPunchTime);
        Assert.Equal(new DateTimeOffset(2026, 9, 22, 20, 0, 0, TimeSpan.Zero), wmB.LastPersistedPunchTime);
    }

    // ── T14 ───────────────────────────────────────────────────────────────

    [Fact]
    public async Task T14_Busy_Lock_Controlled_Retry_No_Corruption()
    {
        // Twenty distinct pins at minutes 12:00 through 12:19 give twenty unique identities.
        // Select is lazy, so Task.WhenAll enumerates it and starts all the upserts together, and
        // they overlap.
        var tasks = Enumerable.Range(0, 20)
            .Select(i => _store.UpsertPunchAsync(Punch(pin: $"P{i}",
                time: new DateTimeOffset(2026, 9, 22, 12, i, 0, TimeSpan.Zero))));

        var results = await Task.WhenAll(tasks);
        Assert.All(results, r => Assert.Equal(PunchUpsertKind.Inserted, r.Kind));

        var punches = await _store.ListPunchesAsync(deviceId: "dev1");
        // All twenty rows are present, so no concurrent write was lost or merged.
        Assert.Equal(20, punches.Count);

        var stats = await _store.GetStatsAsync();
        // Uses at least rather than equal: the test only requires one committed batch per upsert.
        Assert.True(stats.BatchesCommitted >= 20);
    }

    // ── T15 ───────────────────────────────────────────────────────────────

    [Fact]
    public async Task T15_Schema_Migration_From_Empty_Db()
    {
        // Uses its own file, separate from the fixture's store.
        var tempDb = Path.Combine(Path.GetTempPath(), "ahub-sqlite-store", Guid.NewGuid().ToString("N") + ".db");
        // await using keeps this store open until the method ends, so store2 below opens the same
        // file while this one is still open.
        await using var store = new SQLiteSyncStore(tempDb, null, createIfMissing: false);

        await store.InitializeAsync();

        // Re-open same DB — should be stable (no version mismatch crash)
        await using var store2 = new SQLiteSyncStore(tempDb, null, createIfMissing: false);
        await store2.InitializeAsync();
        await store2.UpsertPunchAsync(Punch());
        var punches = await store2.ListPunchesAsync(deviceId: "dev1");
        Assert.Single(punches);
    }

    // ── T16 ───────────────────────────────────────────────────────────────

    [Fact]
    public async Task T16_Restart_With_Existing_Db()
    {
        await _store.UpsertPunchAsync(Punch());
        // The last argument, 3, is the session generation that is read back after the restart.
        await _store.SaveWatermarkAsync(new ReconciliationWatermark("dev1",
            new DateTimeOffset(2026, 9, 22, 12, 0, 0, TimeSpan.Zero),
            TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(2),
            DateTimeOffset.UtcNow, 3));

        await _store.DisposeAsync();
        _store = new SQLiteSyncStore(_dbPath, null, createIfMissing: false);
        await _store.InitializeAsync();

        var punches = await _store.ListPunchesAsync("dev1");
        Assert.Single(punches);

        var wm = await _store.GetWatermarkAsync("dev1");
        // The generation written before the restart is still 3 after reopening.
        Assert.Equal(3, wm.LastSessionGeneration);
    }

    // ── T17 ───────────────────────────────────────────────────────────────

    [Fact]
    public async Task T17_Fault_Injection_Insert_Success_Crash_Restart_Dedupe()
    {
        var p = Punch(pin: "FAULT", time: new DateTimeOffset(2026, 9, 22, 13, 0, 0, TimeSpan.Zero));

        // One upsert happens before the restart and two after it.
        await _store.UpsertPunchAsync(p);
        await _store.DisposeAsync();
        _store = new SQLiteSyncStore(_dbPath, null, createIfMissing: false);
        await _store.InitializeAsync();

        await _store.UpsertPunchAsync(p);
        await _store.UpsertPunchAsync(p);
        var punches = await _store.ListPunchesAsync(deviceId: "dev1");
        // The predicate picks the row by pin, and Assert.Single also requires exactly one match.
        var fault = Assert.Single(punches, r => r.Identity.PersonnelCode == "FAULT");
        // A count of 3 shows that the occurrence count survived the restart and kept rising.
        Assert.Equal(3, fault.OccurrenceCount);
    }

    // ── T18 ───────────────────────────────────────────────────────────────

    [Fact]
    public async Task T18_Live_Ingress_Moves_Off_Com_Callback_Thread()
    {
        // The source label differs from the "SSR" used in the reconciliation tests above.
        var raw = new RawAttendanceEvent(1, "LIVE", false, 0, 1, 2026, 9, 22, 14, 0, 0, 0, "OnAttTransactionEx", DateTimeOffset.UtcNow);

        var testThread = Environment.CurrentManagedThreadId;
        int observedThread = 0;

        var ingress = new LivePunchIngress(_store, "dev1", TimeSpan.FromMinutes(5), 1024);

        try
        {
            // Calls EnqueueFromCom from a separate thread, as a callback would, and records that
            // thread's id.
            var callbackThread = new Thread(() =>
            {
                ingress.EnqueueFromCom(raw, 1);
                observedThread = Environment.CurrentManagedThreadId;
            });
            // Asks for a single-threaded apartment, like a COM callback thread; the Try form
            // reports failure instead of throwing.
            callbackThread.TrySetApartmentState(ApartmentState.STA);
            callbackThread.Start();
            // Join waits for EnqueueFromCom to return before the test goes on.
            callbackThread.Join();

            Assert.NotEqual(testThread, observedThread);

            // Waits up to three seconds for queued events to be written before the counts are
            // checked.
            await ingress.FlushAsync(TimeSpan.FromSeconds(3));

            // Persisted counts the events the ingress has written to the store, which here is the
            // single live event.
            Assert.Equal(1, ingress.Persisted);

            var punches = await _store.ListPunchesAsync("dev1");
            Assert.Single(punches);
        }
        finally
        {
            // Runs in finally so the ingress is disposed even when an assertion fails.
            await ingress.DisposeAsync();
        }
    }
}
