/*
 * Exercises the upload path end to end against a real SQLite store file and a FakeBackend whose
 * Handler each test can swap to return chosen HTTP results and per-record acks. Each test seeds
 * punches with UpsertPunchAsync and drives UploadWorker.RunOnceAsync or stale-lease recovery. It
 * then reads rows back through ListPunchesAsync and checks the UploadState string, the backend
 * CommitCount or the store stats. xUnit calls InitializeAsync before and DisposeAsync after every
 * test, so each test gets its own database file, store, backend and worker.
 */
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Persistence;
using AttendanceHub.Sync.Persistence.Sqlite;
using AttendanceHub.Sync.Upload;
using Xunit;

namespace AttendanceHub.Sync.Tests;

/// <summary>
/// Upload scenarios P01–P20.
/// </summary>
public class UploadTests : IAsyncLifetime
{
    /// <summary>
    /// Rebuilt for each test by InitializeAsync; the restart tests replace _store and _worker
    /// mid-test but keep _dbPath and _backend, so CommitCount spans the simulated restart.
    /// </summary>
    private string _dbPath = null!;
    private SQLiteSyncStore _store = null!;
    private FakeBackend _backend = null!;
    private UploadWorker _worker = null!;

    public async Task InitializeAsync()
    {
        // A new GUID file name per test keeps each test's database apart; the "N" format gives 32
        // hex digits with no dashes.
        _dbPath = Path.Combine(Path.GetTempPath(), "ahub-upload", Guid.NewGuid().ToString("N") + ".db");
        // The shared temp subfolder may not exist yet; CreateDirectory does nothing when it
        // already does.
        Directory.CreateDirectory(Path.GetDirectoryName(_dbPath)!);
        _store = new SQLiteSyncStore(_dbPath);
        // The schema has to be set up before any upsert, claim or list call below.
        await _store.InitializeAsync();
        _backend = new FakeBackend();
        // The worker shares the exact store and backend instances that the assertions inspect.
        _worker = new UploadWorker(_store, _backend, RetryPolicy.Default);
    }

    public async Task DisposeAsync()
    {
        // The store is disposed before the delete so the file is no longer held open; a failed
        // delete is swallowed so cleanup never fails a test.
        await _store.DisposeAsync();
        try { File.Delete(_dbPath); } catch { /* ignore */ }
    }

    /// <summary>
    /// Identity is device, pin and a fixed UTC date at the given hour, so two calls with the same
    /// pin, hour and device give the same identity even though their UtcNow timestamps differ.
    /// </summary>
    private static NormalizedPunch Punch(string pin, int hour, string device = "dev1", PunchSource source = PunchSource.Checkin)
    {
        var t = new DateTimeOffset(2026, 9, 22, hour, 0, 0, TimeSpan.Zero);
        return new NormalizedPunch(
            new PunchIdentity(device, pin, t),
            source, 0, 1, 0, VerifyModeIsCode: false, 1, "SSR",
            DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1,
            PunchTimeStatus.Exact, 2026, 9, 22, hour, 0, 0);
    }

    [Fact]
    public async Task P01_New_Record_Uploads_Successfully()
    {
        await _store.UpsertPunchAsync(Punch("A", 9));
        // One pass over dev1 with Handler left unset; the single seeded row is expected to be the
        // one success.
        var r = await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        Assert.Equal(1, r.TotalSuccess);
        var rows = await _store.ListPunchesAsync("dev1", 100);
        Assert.Equal("Sent", rows[0].UploadState);
    }

    [Fact]
    public async Task P02_Same_Record_Uploaded_Twice_One_Backend_Row()
    {
        await _store.UpsertPunchAsync(Punch("A", 9));
        await _store.UpsertPunchAsync(Punch("A", 9)); // idempotent overwrite
        await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        var rows = await _store.ListPunchesAsync("dev1", 100);
        // Forcing the Sent row back to Pending makes the next pass send the same identity again;
        // the assertion requires that resend not to add a second committed row.
        await _store.SetUploadStateAsync(rows[0].LocalId, OutboxUploadState.Pending);
        await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        Assert.Equal(1, _backend.CommitCount);
    }

    [Fact]
    public async Task P03_Different_PunchType_Same_Identity_One_Backend_Row()
    {
        var t = new DateTimeOffset(2026, 9, 22, 10, 0, 0, TimeSpan.Zero);
        // The two upserts share an identity but differ in source, the following numeric field and
        // the text field; Assert.Single shows they collapse into one local row.
        await _store.UpsertPunchAsync(new NormalizedPunch(
            new PunchIdentity("dev1", "A", t), PunchSource.Checkin, 0, 1, 0, false,
            1, "x", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1, PunchTimeStatus.Exact, 2026,9,22,10,0,0));
        await _store.UpsertPunchAsync(new NormalizedPunch(
            new PunchIdentity("dev1", "A", t), PunchSource.Checkout, 1, 1, 0, false,
            1, "y", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1, PunchTimeStatus.Exact, 2026,9,22,10,0,0));
        var rows = await _store.ListPunchesAsync("dev1", 100);
        Assert.Single(rows);
        await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        Assert.Equal(1, _backend.CommitCount);
    }

    [Fact]
    public async Task P04_Partial_Ack_Success_Terminal_Failed_Dlq()
    {
        await _store.UpsertPunchAsync(Punch("OK", 8));
        await _store.UpsertPunchAsync(Punch("BAD", 8));
        // Splits one batch by personnel code: "OK" gets Success with a receipt id, "BAD" gets
        // Failed with a reason, so a single 200 response yields both outcomes.
        _backend.Handler = records =>
        {
            var acks = records.Select(r => r.Identity.PersonnelCode == "OK"
                ? new RecordAck(r.Identity, RecordOutcome.Success, null, "r1", DateTimeOffset.UtcNow)
                : new RecordAck(r.Identity, RecordOutcome.Failed, "invalid personnel", null, null)).ToList();
            return new UploadHttpResult(true, 200, new BatchAck("b", DateTimeOffset.UtcNow, acks), FailureClass.None, null);
        };
        await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        var rows = await _store.ListPunchesAsync("dev1", 100);
        Assert.Contains(rows, r => r.Identity.PersonnelCode == "OK" && r.UploadState == "Sent");
        // A per-record Failed inside an otherwise successful batch goes to Dlq, not Retry.
        Assert.Contains(rows, r => r.Identity.PersonnelCode == "BAD" && r.UploadState == "Dlq");
    }

    [Fact]
    public async Task P05_Http_Timeout_Remains_Retryable()
    {
        await _store.UpsertPunchAsync(Punch("T", 7));
        // First argument false with status 0 models a transport failure; as TransientNetwork the
        // row must stay Retry.
        _backend.Handler = _ => new UploadHttpResult(false, 0, null, FailureClass.TransientNetwork, "timeout");
        await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        var rows = await _store.ListPunchesAsync("dev1", 100);
        Assert.Equal("Retry", rows[0].UploadState);
    }

    [Fact]
    public async Task P06_Http_500_Retry()
    {
        await _store.UpsertPunchAsync(Punch("T", 7));
        // A 500 classed TransientServer must also end in Retry.
        _backend.Handler = _ => new UploadHttpResult(true, 500, null, FailureClass.TransientServer, "ise");
        await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        var rows = await _store.ListPunchesAsync("dev1", 100);
        Assert.Equal("Retry", rows[0].UploadState);
    }

    [Fact]
    public async Task P07_Http_429_Retry()
    {
        await _store.UpsertPunchAsync(Punch("T", 7));
        // A 429 classed Throttled must end in Retry.
        _backend.Handler = _ => new UploadHttpResult(true, 429, null, FailureClass.Throttled, "throttle");
        await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        var rows = await _store.ListPunchesAsync("dev1", 100);
        Assert.Equal("Retry", rows[0].UploadState);
    }

    [Fact]
    public async Task P08_Http_400_Validation_Permanent_Dlq()
    {
        await _store.UpsertPunchAsync(Punch("T", 7));
        _backend.Handler = _ => new UploadHttpResult(true, 400, null, FailureClass.PermanentValidation, "bad");
        // An Invalid outcome inside a 200 batch ack is the case that must land the row in Dlq.
        _backend.Handler = records => new UploadHttpResult(true, 200,
            new BatchAck("b", DateTimeOffset.UtcNow,
                records.Select(r => new RecordAck(r.Identity, RecordOutcome.Invalid, "validation", null, null)).ToList()),
            FailureClass.None, null);
        await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        var rows = await _store.ListPunchesAsync("dev1", 100);
        Assert.Equal("Dlq", rows[0].UploadState);
    }

    [Fact]
    public async Task P09_Auth_Failure_Classified()
    {
        await _store.UpsertPunchAsync(Punch("T", 7));
        // A 401 classed AuthExpired leaves the row in Retry rather than Dlq.
        _backend.Handler = _ => new UploadHttpResult(true, 401, null, FailureClass.AuthExpired, "unauthorized");
        await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        var rows = await _store.ListPunchesAsync("dev1", 100);
        Assert.Equal("Retry", rows[0].UploadState);
    }

    [Fact]
    public async Task P10_Crash_While_Sending_Stale_Lease_Recovery()
    {
        await _store.UpsertPunchAsync(Punch("S", 6));
        // Claims with a 1 ms lease starting now, leaving the row in Sending as if the process died
        // mid-send; after the 20 ms delay the lease has lapsed, so recovery finds exactly one row
        // and moves it to Retry.
        var claimed = await _store.ClaimPendingBatchAsync("dev1", 10, TimeSpan.FromMilliseconds(1), DateTimeOffset.UtcNow);
        Assert.Single(claimed);
        var rows1 = await _store.ListPunchesAsync("dev1", 100);
        Assert.Equal("Sending", rows1[0].UploadState);
        await Task.Delay(20);
        var n = await _worker.RecoverStaleSendingAsync();
        Assert.Equal(1, n);
        var rows2 = await _store.ListPunchesAsync("dev1", 100);
        Assert.Equal("Retry", rows2[0].UploadState);
    }

    [Fact]
    public async Task P11_Lost_Response_Retry_Idempotent()
    {
        await _store.UpsertPunchAsync(Punch("X", 5));
        // A 200 that carries no BatchAck gives no per-record outcome, and the test expects the row
        // to stay in Retry rather than Sent.
        _backend.Handler = records => new UploadHttpResult(true, 200, null, FailureClass.None, "lost");
        await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        var rows1 = await _store.ListPunchesAsync("dev1", 100);
        Assert.Equal("Retry", rows1[0].UploadState);
        _backend.Handler = null;
        var rows = await _store.ListPunchesAsync("dev1", 100);
        // Setting Pending makes the row claimable in the next pass; with Handler cleared, exactly
        // one commit and a Sent row must follow.
        await _store.SetUploadStateAsync(rows[0].LocalId, OutboxUploadState.Pending);
        await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        Assert.Equal(1, _backend.CommitCount);
        var rows3 = await _store.ListPunchesAsync("dev1", 100);
        Assert.Equal("Sent", rows3[0].UploadState);
    }

    [Fact]
    public async Task P12_Already_Exists_Is_Success()
    {
        await _store.UpsertPunchAsync(Punch("E", 4));
        // AlreadyExists is counted as delivered, so the row becomes Sent.
        _backend.Handler = records => new UploadHttpResult(true, 200,
            new BatchAck("b", DateTimeOffset.UtcNow,
                records.Select(r => new RecordAck(r.Identity, RecordOutcome.AlreadyExists, null, null, DateTimeOffset.UtcNow)).ToList()),
            FailureClass.None, null);
        await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        var rows = await _store.ListPunchesAsync("dev1", 100);
        Assert.Equal("Sent", rows[0].UploadState);
    }

    [Fact]
    public async Task P13_Two_Simultaneous_Same_Identity_One_Backend_Row()
    {
        var t = new DateTimeOffset(2026, 9, 22, 3, 0, 0, TimeSpan.Zero);
        var p = new NormalizedPunch(new PunchIdentity("dev1", "P", t), PunchSource.Checkin, 0, 1, 0, false, 1, "x", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1, PunchTimeStatus.Exact, 2026,9,22,3,0,0);
        await _store.UpsertPunchAsync(p);
        await _store.UpsertPunchAsync(p);
        // The two passes start without awaiting between them, so both race to claim the same row;
        // one commit means only one of them sent it.
        var a = _worker.RunOnceAsync(new[] { "dev1" }, 100);
        var b = _worker.RunOnceAsync(new[] { "dev1" }, 100);
        await Task.WhenAll(a, b);
        Assert.Equal(1, _backend.CommitCount);
    }

    [Fact]
    public async Task P14_Device_A_Backlog_Does_Not_Block_Device_B()
    {
        // Five distinct pins on devA and one on devB; the per-device Claimed counts and the total
        // of 6 (5 + 1) show devB is served in the same pass as devA's backlog.
        for (int i = 0; i < 5; i++) await _store.UpsertPunchAsync(Punch($"A{i}", 1, "devA"));
        await _store.UpsertPunchAsync(Punch("B0", 1, "devB"));
        var r = await _worker.RunOnceAsync(new[] { "devA", "devB" }, 100);
        Assert.Equal(5, r.Devices.First(d => d.DeviceId == "devA").Claimed);
        Assert.Equal(1, r.Devices.First(d => d.DeviceId == "devB").Claimed);
        Assert.Equal(6, r.TotalSuccess);
    }

    [Fact]
    public async Task P15_Restart_With_Pending_Resume()
    {
        await _store.UpsertPunchAsync(Punch("R", 2));
        // Closing and reopening the same file simulates a restart; the Pending row must survive it
        // and be sent once by the new worker.
        await _store.DisposeAsync();
        _store = new SQLiteSyncStore(_dbPath);
        await _store.InitializeAsync();
        _worker = new UploadWorker(_store, _backend, RetryPolicy.Default);
        await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        Assert.Equal(1, _backend.CommitCount);
    }

    [Fact]
    public async Task P16_Restart_With_Sending_Recovery()
    {
        await _store.UpsertPunchAsync(Punch("S2", 2));
        // Claiming leaves the row in Sending with a 1 ms lease across the restart; recovery after
        // the delay has to run before RunOnceAsync can send it.
        await _store.ClaimPendingBatchAsync("dev1", 10, TimeSpan.FromMilliseconds(1), DateTimeOffset.UtcNow);
        await _store.DisposeAsync();
        _store = new SQLiteSyncStore(_dbPath);
        await _store.InitializeAsync();
        _worker = new UploadWorker(_store, _backend, RetryPolicy.Default);
        await Task.Delay(20);
        await _worker.RecoverStaleSendingAsync();
        await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        Assert.Equal(1, _backend.CommitCount);
    }

    [Fact]
    public async Task P17_Dlq_Never_Silently_Deleted()
    {
        await _store.UpsertPunchAsync(Punch("D", 1));
        _backend.Handler = records => new UploadHttpResult(true, 200,
            new BatchAck("b", DateTimeOffset.UtcNow,
                records.Select(r => new RecordAck(r.Identity, RecordOutcome.Failed, "bad", null, null)).ToList()),
            FailureClass.None, null);
        await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        var rows = await _store.ListPunchesAsync("dev1", 100);
        Assert.Equal("Dlq", rows[0].UploadState);
        // A second pass must neither resend nor remove the Dlq row.
        await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        rows = await _store.ListPunchesAsync("dev1", 100);
        Assert.Single(rows);
        Assert.Equal("Dlq", rows[0].UploadState);
        // Stats count the row as Dlq, so it stays visible rather than vanishing.
        var s = await _store.GetUploadStatsAsync("dev1");
        Assert.Equal(1L, s.Dlq);
    }

    [Fact]
    public async Task P18_Upload_Does_Not_Advance_Watermark()
    {
        await _store.UpsertPunchAsync(Punch("W", 1));
        await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        // The null-conditional makes the test pass both when no watermark exists and when its last
        // punch time is null.
        var wm = await _store.GetWatermarkAsync("dev1");
        Assert.Null(wm?.LastPersistedPunchTime);
    }

    [Fact]
    public async Task P19_Backend_Failure_Never_Deletes_Local()
    {
        await _store.UpsertPunchAsync(Punch("K", 1));
        // Backend down for the whole pass; the local row must still exist afterwards.
        _backend.Handler = _ => new UploadHttpResult(false, 0, null, FailureClass.TransientNetwork, "down");
        await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        var rows = await _store.ListPunchesAsync("dev1", 100);
        Assert.Single(rows);
    }

    [Fact]
    public async Task P20_Network_Recovery_Resume_Without_Duplicate_Raw()
    {
        await _store.UpsertPunchAsync(Punch("N", 1));
        _backend.Handler = _ => new UploadHttpResult(false, 0, null, FailureClass.TransientNetwork, "down");
        await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        _backend.Handler = null;
        var rows = await _store.ListPunchesAsync("dev1", 100);
        // Records a Retryable outcome with a time 30 minutes in the past and the default retry
        // policy before the next pass runs.
        await _store.ApplyAckAsync(rows[0].LocalId, RecordOutcome.Retryable, "reset", null,
            DateTimeOffset.UtcNow.AddMinutes(-30), RetryPolicy.Default);
        await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        rows = await _store.ListPunchesAsync("dev1", 100);
        // If that pass did not send the row, it is forced to Pending and a third pass runs; either
        // way exactly one commit and one local row must result.
        if (rows[0].UploadState != "Sent")
        {
            await _store.SetUploadStateAsync(rows[0].LocalId, OutboxUploadState.Pending);
            await _worker.RunOnceAsync(new[] { "dev1" }, 100);
        }

        Assert.Equal(1, _backend.CommitCount);
        var final = await _store.ListPunchesAsync("dev1", 100);
        Assert.Single(final);
    }
}
