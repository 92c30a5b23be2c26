/*
 * Tests the device worker's split between a live session and a read session, using either a real
 * DeviceRuntime or a DeviceWorker built over two ScriptedSession fakes. Config builds the shared
 * DeviceConfig, and some tests override the read interval or the time-window flag. The worker runs
 * in the background, so the tests push live events with Emit or queue read results with
 * EnqueueRead, then poll with WaitUntil. They check Health counters, the fakes' call and recreate
 * counters, and the rows written to a fresh SQLite file under the temp folder. Each SQLite test
 * deletes its own file afterwards.
 */
using System.Collections.Concurrent;
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Ingestion;
using AttendanceHub.Sync.Oversight;
using AttendanceHub.Sync.Persistence;
using AttendanceHub.Sync.Persistence.Sqlite;
using AttendanceHub.Sync.Workers;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AttendanceHub.Sync.Tests;

/// <summary>
/// Device-oversight / dual-session tests.
/// Focus: live channel NEVER blocked by read, scheduler lifecycle,
/// single-flight read gate, failure isolation, STA/pump independence,
/// read-only recovery (missed punch without live event) and repeated
/// full reads converging to one row per punch.
/// </summary>
public class DeviceWorkerTests
{
    // ------------------------------------------------------------------
    // Config helper
    // ------------------------------------------------------------------
    internal static DeviceConfig Config(
        string deviceId = "v2-test",
        int readIntervalMs = 100,
        int failureRetryLimit = 0,
        int failureRetryBackoffMs = 50,
        bool tryTimeWindow = true) =>
        new(
            new DeviceEndpoint(deviceId, deviceId, "127.0.0.1", 4370, 1, 0),
            new SdkConfig(1, "6.3.1.45"),
            new SessionConfig(1000, 1000),
            new RealtimeConfig(1, 64),
            new ReadConfig(
                Method: "Auto",
                OverlapMinutes: 60,
                MaxCallSeconds: 100,
                FailureRetryLimit: failureRetryLimit,
                FailureRetryBackoffMs: failureRetryBackoffMs,
                TryTimeWindow: tryTimeWindow,
                InFlightTimeoutMs: 15000,
                EverEmptyStreakCircuit: 10,
                UnconfirmedEmptyCircuit: 10),
            new SupervisorConfig(50, 60000, readIntervalMs, 60000, 2, 6, 15));

    /// <summary>
    /// Builds a live-style event whose source string is "OnAttTransactionEx"; the six trailing ints
    /// fill the year, month, day, hour, minute and second fields, and the other fields stay fixed.
    /// </summary>
    private static RawAttendanceEvent Raw(int generation, string pin, int y, int mo, int d, int h, int mi, int s) =>
        new(generation, pin, false, 0, 1, y, mo, d, h, mi, s, 0,
            "OnAttTransactionEx", DateTimeOffset.UtcNow);

    // ------------------------------------------------------------------
    // Runtime creates independent sessions
    // ------------------------------------------------------------------
    [Fact]
    public async Task DeviceRuntime_Creates_Independent_Live_And_Read_Sessions()
    {
        // One config produces both sessions, and their worker ids take the device id plus the
        // ":live" or ":read" suffix asserted below.
        var runtime = DeviceRuntime.Create(Config("v2-runtime"), NullLoggerFactory.Instance);

        // Both sessions are initialized first because the assertions read their owner threads,
        // apartments and pump state.
        await runtime.LiveSession.InitializeAsync();
        await runtime.ReadSession.InitializeAsync();

        try
        {
            Assert.Equal("v2-runtime:live", runtime.LiveSession.Info.WorkerId);
            Assert.Equal("v2-runtime:read", runtime.ReadSession.Info.WorkerId);
            // Different owner thread ids show that each session runs on its own STA thread rather
            // than sharing one.
            Assert.NotEqual(runtime.LiveSession.OwnerThreadId, runtime.ReadSession.OwnerThreadId);
            Assert.Equal("STA", runtime.LiveSession.Info.ApartmentState);
            Assert.Equal("STA", runtime.ReadSession.Info.ApartmentState);
            Assert.True(runtime.LiveSession.PumpAlive);
            Assert.True(runtime.ReadSession.PumpAlive);
            // A freshly created runtime starts both sessions at generation 1.
            Assert.Equal(1, runtime.LiveSession.Generation);
            Assert.Equal(1, runtime.ReadSession.Generation);
        }
        finally
        {
            // Disposing in finally releases both sessions even when an assertion above fails.
            await runtime.LiveSession.DisposeAsync();
            await runtime.ReadSession.DisposeAsync();
        }
    }

    // ------------------------------------------------------------------
    // Live session must not own read APIs
    // ------------------------------------------------------------------
    [Fact]
    public async Task Live_Session_Refuses_Read_APIs()
    {
        var runtime = DeviceRuntime.Create(Config("v2-live-guard"), NullLoggerFactory.Instance);
        await runtime.LiveSession.InitializeAsync();

        try
        {
            // A time-window read request sent to the live session must throw
            // InvalidOperationException, and the message must carry the forbidden-read marker.
            var ex1 = await Assert.ThrowsAsync<InvalidOperationException>(
                () => runtime.LiveSession.ReadAttendanceAsync(new AttendanceReadRequest(
                    DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow, AttendanceReadMode.TimeWindowWithFallback, 100, true, false)));
            Assert.Contains("LIVE_SESSION_READ_FORBIDDEN", ex1.Message);

            // Functional health is treated as a read API too, so the live session refuses it with
            // the same marker.
            var ex2 = await Assert.ThrowsAsync<InvalidOperationException>(
                () => runtime.LiveSession.GetFunctionalHealthAsync());
            Assert.Contains("LIVE_SESSION_READ_FORBIDDEN", ex2.Message);
        }
        finally
        {
            await runtime.LiveSession.DisposeAsync();
            // The read session is disposed even though this test never initialized it.
            await runtime.ReadSession.DisposeAsync();
        }
    }

    // ------------------------------------------------------------------
    // Concurrent reads are serialised through the read gate
    // ------------------------------------------------------------------
    [Fact]
    public async Task Concurrent_Reads_Are_Serialized_Through_Read_Gate()
    {
        var live = new ScriptedSession("v2-serial:live");
        var read = new ScriptedSession("v2-serial:read");
        // StartAsync is never called here, so the only reads are the three explicit ReadOnceAsync
        // calls below.
        var worker = new DeviceWorker(live, read, Config("v2-serial"));

        try
        {
            // All three calls start before any is awaited, and each fake read stays open for 80
            // ms, so without a gate they would overlap.
            var tasks = new[]
            {
                worker.ReadOnceAsync(),
                worker.ReadOnceAsync(),
                worker.ReadOnceAsync(),
            };
            // Awaiting all three shows that every queued call finished rather than hanging behind
            // the gate.
            var results = await Task.WhenAll(tasks);

            Assert.Equal(3, results.Length);
            // Single-flight: only one read may be in the session at any time.
            Assert.Equal(1, read.MaxConcurrentReads);
            // Live session was never read.
            Assert.Equal(0, live.ReadCalls);
        }
        finally
        {
            // Disposal runs in finally so the worker is torn down even when an assertion fails.
            await worker.DisposeAsync();
        }
    }

    // ------------------------------------------------------------------
    // Read failure does not block live events, does not recreate the
    // live session, and the scheduler continues afterwards.
    // ------------------------------------------------------------------
    [Fact]
    public async Task Read_Failure_Does_Not_Affect_Live_And_Scheduler_Recovers()
    {
        var live = new ScriptedSession("v2-fail:live");
        var read = new ScriptedSession("v2-fail:read");

        // Only this first scripted read fails; once the queue is empty the fake returns its shared
        // empty success, so every later read succeeds.
        read.EnqueueRead(new AttendanceReadResult(
            AttendanceReadStatus.InvalidResult, "ReadGeneralLogData",
            "SSR_GetGeneralLogData", Array.Empty<RawAttendanceEvent>(), 1L, 0,
            "ReadGeneralLogData returned false (NOT empty)", false));
        // After the failure, the read session returns empty successes.

        await using var worker = new DeviceWorker(live, read, Config("v2-fail"));
        // Starting the worker begins the scheduled reads that the waits below depend on; no read
        // is triggered by hand in this test.
        await worker.StartAsync();

        // Emit raises AttendanceReceived synchronously on the test thread while the failing read
        // may still be open.
        live.Emit(Raw(1, "777", 2026, 9, 28, 8, 0, 0));

        // The live event reaches the durable runtime buffer; drain it ourselves.
        var gotLive = false;
        // The condition accepts either draining the event from RealtimeReader or seeing the health
        // counter rise, so it passes whichever happens first.
        await WaitUntil(() =>
        {
            if (worker.RealtimeReader.TryRead(out _))
            {
                gotLive = true;
            }
            // gotLive is captured outside the lambda, so once one poll drains the event, later
            // polls still count it as received.
            return gotLive || worker.Health.RealtimeReceived >= 1;
        }, timeoutMs: 3_000);

        // Scheduler must have ticked past the failed read.
        await WaitUntil(() => worker.Health.ReadsCompleted >= 2);

        // No live event may be dropped, even though a read failed at the same time.
        Assert.Equal(0L, worker.Health.EventsDropped);
        // At least two calls means the failed read plus at least one later scheduled read.
        Assert.True(read.ReadCalls >= 2, $"expected scheduler to continue after failure, ReadCalls={read.ReadCalls}");
        // Config defaults FailureRetryLimit to 0, and the failure must be handled without
        // recreating either session.
        Assert.Equal(0, read.RecreateCount);
        Assert.Equal(0, live.RecreateCount);

        // Neither session was regenerated.
        Assert.Equal(1, live.Generation);
        Assert.Equal(1, read.Generation);

        // After the later empty successes, the consecutive-failure count is back to 0, while both
        // the failure and the success timestamps stay set.
        Assert.Equal(0, worker.Health.ConsecutiveReadFailures);
        Assert.NotNull(worker.Health.LastReadFailureAt);
        Assert.NotNull(worker.Health.LastReadSuccessAt);

        // Scheduled reads are also single-flight, so the peak in-flight count stays at 1.
        Assert.Equal(1, read.MaxConcurrentReads);
    }

    // ------------------------------------------------------------------
    // End-to-end reconciliation: a live event and repeated reads of the
    // same punch converge to ONE canonical attendance_punches row.
    // ------------------------------------------------------------------
    [Fact]
    public async Task Both_Live_And_Repeated_Reads_Persist_One_Canonical_Row()
    {
        // A GUID in "N" format (32 hex digits, no hyphens) gives each test its own database file
        // inside a shared temp subfolder.
        var dbPath = Path.Combine(Path.GetTempPath(), "ahub-device-worker", Guid.NewGuid().ToString("N") + ".db");
        // CreateDirectory does nothing when the folder already exists, so parallel tests can share
        // it.
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);

        // The store is disposed when the method scope ends, which comes after the finally block's
        // delete attempt.
        await using var store = new SQLiteSyncStore(dbPath);
        await store.InitializeAsync();

        var persistence = new ReconciliationPersistence(store, TimeSpan.FromMinutes(5));
        // Live punches for device "v2-recon" are written to the same store that the reconciliation
        // reads write to, so both paths can land on one row.
        await using var ingress = new LivePunchIngress(store, "v2-recon", TimeSpan.FromMinutes(5), 64);

        var live = new ScriptedSession("v2-recon:live");
        var read = new ScriptedSession("v2-recon:read");

        // This read record matches the live event emitted below in pin and in every date and time
        // field; only the source string and receive time differ.
        var same = new RawAttendanceEvent(1, "123", false, 0, 1,
            2026, 9, 20, 8, 1, 2, 0, "SSR_GetGeneralLogData", DateTimeOffset.UtcNow);

        // The identical result is queued twice, so the first two scheduled reads both return the
        // same punch.
        read.EnqueueRead(new AttendanceReadResult(AttendanceReadStatus.Success,
            "ReadGeneralLogData", "SSR_GetGeneralLogData", new[] { same },
            10L, 0, null, false));
        read.EnqueueRead(new AttendanceReadResult(AttendanceReadStatus.Success,
            "ReadGeneralLogData", "SSR_GetGeneralLogData", new[] { same },
            10L, 0, null, false));

        await using var worker = new DeviceWorker(
            live, read, Config("v2-recon", readIntervalMs: 120),
            reconciliationPersistence: persistence,
            livePunchIngress: ingress);
        await worker.StartAsync();

        try
        {
            // The live event is emitted after StartAsync, so it may arrive before, between or
            // after the two reads.
            live.Emit(new RawAttendanceEvent(1, "123", false, 0, 1,
                2026, 9, 20, 8, 1, 2, 0, "OnAttTransactionEx", DateTimeOffset.UtcNow));

            // Two completed reads mean both scripted results, each holding the same punch, have
            // been consumed.
            await WaitUntil(() => worker.Health.ReadsCompleted >= 2, timeoutMs: 6_000);
            await WaitUntil(async () =>
            {
                var rows = await store.ListPunchesAsync("v2-recon", 10);
                return rows.Count >= 1;
            }, timeoutMs: 3_000);
            // The extra 400 ms lets any late write from either path land, so a duplicate row would
            // show up in the Single check.
            await Task.Delay(400);

            var punches = await store.ListPunchesAsync("v2-recon", 10);
            // One row from one live event and two reads shows that all three sightings were merged
            // into one canonical punch.
            Assert.Single(punches);
            Assert.Equal("123", punches[0].Identity.PersonnelCode);
            // Exactly 2, not at least 2. The worker never starts reads closer than 2 s apart,
            // whatever the 120 ms interval asks, so a third read in this time would show it
            // reading the terminal more often than that.
            Assert.Equal(2L, worker.Health.ReadsCompleted);
            // Reconciling duplicates must not recreate either session.
            Assert.Equal(0, live.RecreateCount);
            Assert.Equal(0, read.RecreateCount);
        }
        finally
        {
            try
            {
                // A failed delete is swallowed so cleanup can never fail the test; the store may
                // still hold the file open at this point.
                File.Delete(dbPath);
            }
            catch
            {
            }
        }
    }

    // Read-only recovery: no live event -> read is the recovery
    // mechanism for the missed punch.
    // ------------------------------------------------------------------
    [Fact]
    public async Task Read_Only_Recovery_Inserts_Missed_Punch_With_Reconciliation_Source()
    {
        // A unique file per test keeps the rows of one test out of another test's ListPunchesAsync
        // results.
        var dbPath = Path.Combine(Path.GetTempPath(), "ahub-device-worker", Guid.NewGuid().ToString("N") + ".db");
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);

        await using var store = new SQLiteSyncStore(dbPath);
        await store.InitializeAsync();
        var persistence = new ReconciliationPersistence(store, TimeSpan.FromMinutes(5));

        var missed = new RawAttendanceEvent(1, "321", false, 0, 1,
            2026, 9, 21, 9, 10, 11, 0, "SSR_GetGeneralLogData", DateTimeOffset.UtcNow);

        var live = new ScriptedSession("v2-recovery:live");
        var read = new ScriptedSession("v2-recovery:read");
        // Only one read carries the missed punch, no live event is ever emitted, and no live
        // ingress is wired in, so a read is the only possible source of a row.
        read.EnqueueRead(new AttendanceReadResult(AttendanceReadStatus.Success,
            "ReadGeneralLogData", "SSR_GetGeneralLogData", new[] { missed }, 10L, 0, null, false));

        await using var worker = new DeviceWorker(
            live, read, Config("v2-recovery", readIntervalMs: 120),
            reconciliationPersistence: persistence);
        // The 120 ms read interval is passed here, but the waits below allow seconds, not
        // milliseconds, for the read to complete.
        await worker.StartAsync();

        try
        {
            await WaitUntil(() => worker.Health.ReadsCompleted >= 1);
            await WaitUntil(async () =>
            {
                var rows = await store.ListPunchesAsync("v2-recovery", 10);
                return rows.Count >= 1;
            }, timeoutMs: 4_000);

            var punches = await store.ListPunchesAsync("v2-recovery", 10);
            // Assert.Single both checks that exactly one row exists and returns it for the field
            // checks.
            var punch = Assert.Single(punches);
            Assert.Equal("321", punch.Identity.PersonnelCode);
            // The row is tagged Reconciliation because it came only from a read, not from the live
            // path.
            Assert.Equal(PunchSource.Reconciliation, punch.Source);

            // Recovery read did not recreate either live or read session.
            Assert.Equal(0, live.RecreateCount);
            Assert.Equal(0, read.RecreateCount);
        }
        finally
        {
            try
            {
                File.Delete(dbPath);
            }
            catch
            {
            }
        }
    }

    // Repeated low-frequency full reads: first insert. Subsequent repeated
    // runs only update occurrenceCount.
    // ------------------------------------------------------------------
    [Fact]
    public async Task Repeated_Full_Reads_Insert_Once_Then_Duplicates_Only()
    {
        var dbPath = Path.Combine(Path.GetTempPath(), "ahub-device-worker", Guid.NewGuid().ToString("N") + ".db");
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
        await using var store = new SQLiteSyncStore(dbPath);
        await store.InitializeAsync();

        var persistence = new ReconciliationPersistence(store, TimeSpan.FromMinutes(5));

        // Five different pins with seconds 1 to 5 give five distinct punches on the same date.
        var records = new[]
        {
            Sample("101", 1),
            Sample("102", 2),
            Sample("103", 3),
            Sample("104", 4),
            Sample("105", 5),
        };

        var live = new ScriptedSession("v2-repeat:live");
        var read = new ScriptedSession("v2-repeat:read");
        // Three identical results are queued, so each of the first three reads returns all five
        // records.
        for (var i = 0; i < 3; i++)
        {
            read.EnqueueRead(new AttendanceReadResult(
                AttendanceReadStatus.Success, "ReadGeneralLogData",
                "SSR_GetGeneralLogData", records, records.Length, 0, null, false));
        }

        // This test sets the config's TryTimeWindow flag to false and keeps a 120 ms read
        // interval.
        await using var worker = new DeviceWorker(
            live, read, Config("v2-repeat", readIntervalMs: 120, tryTimeWindow: false),
            reconciliationPersistence: persistence);
        await worker.StartAsync();

        try
        {
            // Three reads at least 2 s apart need a little over 4 s plus the 80 ms read time each,
            // so 8 s leaves margin.
            await WaitUntil(() => worker.Health.ReadsCompleted >= 3, timeoutMs: 8_000);
            await WaitUntil(async () =>
            {
                var rows = await store.ListPunchesAsync("v2-repeat", 10);
                // Five rows, each with an occurrence count of at least 3, means every read was
                // counted against an existing row instead of inserting a new one.
                return rows.Count == 5 && rows.All(p => p.OccurrenceCount >= 3);
            }, timeoutMs: 4_000);

            var punches = await store.ListPunchesAsync("v2-repeat", 10);
            Assert.Equal(5, punches.Count);
            Assert.All(punches, p => Assert.True(p.OccurrenceCount >= 3));
            Assert.Equal(0, read.RecreateCount);
        }
        finally
        {
            try
            {
                File.Delete(dbPath);
            }
            catch
            {
            }
        }
    }

    // ------------------------------------------------------------------
    // Wait helpers
    // ------------------------------------------------------------------
    internal static async Task WaitUntil(Func<bool> cond, int timeoutMs = 5000, int stepMs = 50)
    {
        // TickCount64 is a monotonic millisecond count, so a wall-clock change cannot stretch or
        // shorten the deadline.
        var deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            if (cond())
            {
                return;
            }
            await Task.Delay(stepMs);
        }
        // One last check after the deadline lets a condition that became true during the final
        // delay still pass; with the defaults of 5000 and 50 ms that is about 100 polls before it.
        Assert.True(cond(), $"condition not met within {timeoutMs} ms");
    }

    /// <summary>
    /// This overload is for conditions that must await, such as store queries, and it defaults to a
    /// shorter 3000 ms timeout.
    /// </summary>
    internal static async Task WaitUntil(Func<Task<bool>> cond, int timeoutMs = 3000, int stepMs = 50)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            if (await cond())
            {
                return;
            }
            await Task.Delay(stepMs);
        }
        // The final check is awaited like the polls, and a miss fails with the timeout in the
        // message.
        Assert.True(await cond(), $"async condition not met within {timeoutMs} ms");
    }

    /// <summary>
    /// Builds read-sourced events on one fixed date, so callers only need to vary the pin and the
    /// second to get distinct punches.
    /// </summary>
    internal static RawAttendanceEvent Sample(string pin, int sec) =>
        new(1, pin, false, 0, 1, 2026, 9, 22, 8, 0, sec, 0,
            "SSR_GetGeneralLogData", DateTimeOffset.UtcNow);

    // ScriptedSession — IZkComSession that can script read results.
    internal sealed class ScriptedSession : IZkComSession
    {
        /// <summary>
        /// A thread-safe FIFO of scripted results, because the test enqueues on its own thread
        /// while the worker dequeues during reads.
        /// </summary>
        private readonly ConcurrentQueue<AttendanceReadResult> _script = new();
        /// <summary>
        /// The number of reads currently inside ReadAttendanceAsync, changed only through
        /// Interlocked.
        /// </summary>
        private int _active;
        /// <summary>
        /// These counters are public fields rather than properties so that Interlocked can take
        /// them by ref.
        /// </summary>
        public int RecreateCount;
        public int ReadCalls;
        /// <summary>
        /// The highest value of _active seen at the start of any read.
        /// </summary>
        public int MaxConcurrentReads;

        public string WorkerId { get; }
        /// <summary>
        /// Generation is fixed at 1 and never changes, whether or not RecreateSessionAsync is
        /// called.
        /// </summary>
        public int Generation => 1;
        /// <summary>
        /// Info is built anew on each access, so OwnerThreadId is the caller's thread and CreatedAt
        /// is the time of the call.
        /// </summary>
        public ZkSessionInfo Info => new ZkSessionInfo(
            ProcessId: Environment.ProcessId,
            WorkerId: WorkerId,
            OwnerThreadId: Environment.CurrentManagedThreadId,
            ApartmentState: "STA",
            SessionGeneration: Generation,
            SdkDllVersion: "6.3.1.45",
            CreatedAt: DateTimeOffset.UtcNow);
        /// <summary>
        /// Starts connected, and only ConnectAsync and DisconnectAsync change it.
        /// </summary>
        public bool IsConnected { get; private set; } = true;
        public bool PumpAlive => true;
        public long EventsDirectOnOwner => 0;
        public long EventsHandedToOwner => 0;
        public long EventsDropped => 0;

        /// <summary>
        /// Raised only through Emit; the fake never raises it on its own.
        /// </summary>
        public event Action<RawAttendanceEvent>? AttendanceReceived;

        public ScriptedSession(string workerId)
        {
            WorkerId = workerId;
        }

        /// <summary>
        /// Results are returned in the order they are queued, one per read call.
        /// </summary>
        public void EnqueueRead(AttendanceReadResult result) => _script.Enqueue(result);

        public Task InitializeAsync(CancellationToken cancellationToken = default) =>
            Task.CompletedTask;

        /// <summary>
        /// Connecting always succeeds with a fixed result and marks the fake connected.
        /// </summary>
        public Task<ConnectResult> ConnectAsync(CancellationToken cancellationToken = default)
        {
            IsConnected = true;
            return Task.FromResult(new ConnectResult(true, "Connect_Net", true, 0, 1, null));
        }

        public Task DisconnectAsync(CancellationToken cancellationToken = default)
        {
            IsConnected = false;
            return Task.CompletedTask;
        }

        public Task RegEventAsync(int eventMask, CancellationToken cancellationToken = default) =>
            Task.CompletedTask;

        /// <summary>
        /// Returns the same fixed capability on every call, whatever the request.
        /// </summary>
        public Task<DeviceCapability> ProbeCapabilityAsync(CancellationToken cancellationToken = default)
            => Task.FromResult(new DeviceCapability(
                "SN", "MAC", "P", "FW", "new-architecture", "6.3.1.45", "ZEM", "1.2.3.4",
                HasGetAttLogData: true,
                GetAttLogDataReturnValue: 1,
                RecordCountBefore: 100,
                RecordCountAfter: 99,
                BackendReadableCount: 1,
                AvailableMethod: "ReadGeneralLogData",
                LiveRealtimeMethod: "OnAttTransactionEx",
                Notes: new[] { "probe" }));

        /// <summary>
        /// Health is always reported with the same fixed values.
        /// </summary>
        public Task<FunctionalHealth> GetFunctionalHealthAsync(CancellationToken cancellationToken = default)
            => Task.FromResult(new FunctionalHealth(true, true, true, "ReadGeneralLogData", 0, 1, null, null));

        /// <summary>
        /// One shared immutable instance serves every fake once its script runs out.
        /// </summary>
        private static readonly AttendanceReadResult EmptySuccess = new(
            AttendanceReadStatus.Success, "ReadGeneralLogData", "SSR_GetGeneralLogData",
            Array.Empty<RawAttendanceEvent>(), 1, 0, null, false);

        public async Task<AttendanceReadResult> ReadAttendanceAsync(
            AttendanceReadRequest request, CancellationToken cancellationToken = default)
        {
            // The Interlocked counter makes the in-flight count exact, so if the worker ever let
            // two reads overlap, inFlight would reach 2 here and MaxConcurrentReads would record it.
            // The 80 ms delay below keeps each read open long enough for an overlap to show.
            var inFlight = Interlocked.Increment(ref _active);
            // Raises the recorded peak whenever this read sees more reads in flight than any
            // earlier one.
            if (inFlight > MaxConcurrentReads)
            {
                MaxConcurrentReads = inFlight;
            }
            // Counted before the delay, so a read cancelled during the delay still counts as a
            // call.
            Interlocked.Increment(ref ReadCalls);
            try
            {
                // A cancelled token makes the delay throw, and the finally block still lowers the
                // in-flight count.
                await Task.Delay(80, cancellationToken);
                // An empty queue yields the shared empty success instead of failing.
                return _script.TryDequeue(out var r) ? r : EmptySuccess;
            }
            finally
            {
                // The decrement in finally keeps _active right whether the read returns or throws.
                Interlocked.Decrement(ref _active);
            }
        }

        /// <summary>
        /// Recreating only increments the counter, which lets the tests check that neither session
        /// was ever recreated.
        /// </summary>
        public Task RecreateSessionAsync(CancellationToken cancellationToken = default)
        {
            Interlocked.Increment(ref RecreateCount);
            return Task.CompletedTask;
        }

        /// <summary>
        /// With no subscriber nothing happens; otherwise the handlers run synchronously on the
        /// caller's thread before Emit returns.
        /// </summary>
        public void Emit(RawAttendanceEvent evt) => AttendanceReceived?.Invoke(evt);

        /// <summary>
        /// The fake holds nothing to release, so disposal completes at once.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
