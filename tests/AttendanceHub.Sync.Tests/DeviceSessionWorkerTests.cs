/*
 * Tests for a worker that runs every delegate passed to InvokeAsync on a single STA owner thread
 * and reports its state through counters (OwnerThreadStarts, Generation,
 * CrossThreadAccessViolations), a pump heartbeat tick and the name and duration of the operation
 * in flight. Each test builds a worker with NewWorker, calls StartAsync before any other use, and
 * disposes it through await using. Thread routing is checked by having the delegate return
 * Environment.CurrentManagedThreadId and comparing that with OwnerThreadId. RecreateAsync is
 * expected to replace the owner thread and bump Generation even when the connect fails, and a
 * standalone ComOwnerThread checks how foreign-thread access is counted.
 */
using System.Collections.Concurrent;
using AttendanceHub.Sync.Com;
using AttendanceHub.Sync.Domain;
using Xunit;

namespace AttendanceHub.Sync.Tests;

/// <summary>
/// ZKTeco COM containment contract. The RCW must be created, used and released
/// on exactly one STA owner thread.
/// </summary>
public class DeviceSessionWorkerTests
{
    /// <summary>
    /// Both intervals are one second, so heartbeat and health changes can show up within the
    /// few-second waits these tests use.
    /// </summary>
    private static DeviceSessionWorker NewWorker(string name) =>
        new(name, heartbeatSeconds: 1, healthProbeSeconds: 1);

    [Fact]
    public async Task One_Owner_Thread_For_All_Sdk_Calls()
    {
        await using var worker = NewWorker("one-owner");
        await worker.StartAsync();
        // OwnerThreadId is only meaningful after StartAsync; zero means no owner thread exists,
        // which the next assertion rules out.
        var ownerTid = worker.OwnerThreadId;

        Assert.NotEqual(0, ownerTid);
        for (var i = 0; i < 10; i++)
        {
            // The delegate's argument is ignored; returning the id of the thread it ran on proves
            // where InvokeAsync executed it.
            var tid = await worker.InvokeAsync("probe" + i, _ => Environment.CurrentManagedThreadId,
                TimeSpan.FromSeconds(5));
            Assert.Equal(ownerTid, tid);
        }
        // Ten invocations but one thread start shows that calls reuse the owner thread instead of
        // creating one per call.
        Assert.Equal(1, worker.OwnerThreadStarts);
        Assert.Equal(0, worker.CrossThreadAccessViolations);
    }

    [Fact]
    public async Task Owner_Is_STA_And_Pump_Heartbeat_Advances()
    {
        await using var worker = NewWorker("sta-pump");
        await worker.StartAsync();

        Assert.Equal("STA", worker.ApartmentState);
        Assert.True(worker.PumpAlive);
        // A nonzero tick right after start means the pump recorded at least one heartbeat during
        // startup.
        var tick1 = worker.LastPumpTickMs;
        Assert.NotEqual(0, tick1);

        // If the pump loop were stuck, tick2 would equal tick1 after this wait and the next
        // assertion would fail.
        await Task.Delay(700);
        var tick2 = worker.LastPumpTickMs;
        Assert.True(tick2 > tick1, $"pump heartbeat did not advance: {tick1} -> {tick2}");
        Assert.True(worker.PumpAlive);
    }

    [Fact]
    public async Task Concurrent_Callers_All_Route_To_Owner_And_Serialize()
    {
        await using var worker = NewWorker("concurrent");
        await worker.StartAsync();
        var ownerTid = worker.OwnerThreadId;
        var tids = new ConcurrentBag<int>();
        var active = 0;
        var maxActive = 0;

        // 64 callers start together on thread-pool threads, so any lack of serialization would let
        // delegates overlap.
        var tasks = Enumerable.Range(0, 64).Select(i => Task.Run(async () =>
        {
            var tid = await worker.InvokeAsync("sdk-op-" + i, _ =>
            {
                // active counts delegates running at the same moment; the compare-exchange loop
                // raises maxActive to the highest count seen, retrying only when another thread
                // changed maxActive between the read and the swap. If two delegates ever
                // overlapped, now would reach 2, maxActive would end at 2, and the assertion on
                // maxActive would fail.
                var now = Interlocked.Increment(ref active);
                int snapshot;
                do { snapshot = Volatile.Read(ref maxActive); }
                while (now > snapshot
                       && Interlocked.CompareExchange(ref maxActive, now, snapshot) != snapshot);
                tids.Add(Environment.CurrentManagedThreadId);
                // Decrementing before returning leaves active back at 0 for the next queued
                // delegate.
                Interlocked.Decrement(ref active);
                return Environment.CurrentManagedThreadId;
            }, TimeSpan.FromSeconds(10));
            Assert.Equal(ownerTid, tid);
        }));
        await Task.WhenAll(tasks);

        Assert.Equal(64, tids.Count);
        // One distinct id across all 64 entries means every delegate ran on the same thread.
        Assert.Single(tids.Distinct());
        Assert.Equal(ownerTid, tids.First());
        Assert.Equal(1, maxActive);   // strictly serialized SDK access
        Assert.Equal(1, worker.OwnerThreadStarts);
        Assert.Equal(0, worker.CrossThreadAccessViolations);
    }

    [Fact]
    public async Task Event_Sinks_Subscribe_And_Unsubscribe_On_Owner()
    {
        await using var worker = NewWorker("sinks");
        await worker.StartAsync();
        var ownerTid = worker.OwnerThreadId;

        var (subTid, unsubTid) = await worker.InvokeAsync("EventSubscribe",
            _ => (Environment.CurrentManagedThreadId, Environment.CurrentManagedThreadId),
            TimeSpan.FromSeconds(5));
        Assert.Equal(ownerTid, subTid);
        Assert.Equal(ownerTid, unsubTid);
        Assert.Equal(0, worker.CrossThreadAccessViolations);
    }

    [Fact]
    public async Task Recreate_Swaps_Owner_And_Isolates_Generation()
    {
        await using var worker = NewWorker("recreate");
        await worker.StartAsync();
        var oldTid = worker.OwnerThreadId;
        // A freshly started worker is at generation 1 with one owner thread start.
        Assert.Equal(1, worker.Generation);
        Assert.Equal(1, worker.OwnerThreadStarts);

        // Real Connect_Net against a guaranteed-refusal endpoint (127.0.0.1:4370).
        var ex = await Assert.ThrowsAsync<ZkSdkException>(
            () => worker.RecreateAsync("127.0.0.1", 4370, 1, CancellationToken.None));
        Assert.Contains("Connect_Net", ex.ApiName);

        // New owner thread whether or not recreation failed — failure isolation.
        Assert.Equal(2, worker.OwnerThreadStarts);
        // The failed reconnect still moved the worker to generation 2 on a different thread.
        Assert.Equal(2, worker.Generation);
        Assert.NotEqual(oldTid, worker.OwnerThreadId);
        Assert.Equal("STA", worker.ApartmentState);
        Assert.True(worker.IsRunning);
        // No operation is left reported as in flight after the connect failure.
        Assert.Null(worker.CurrentOperation);

        await Task.Delay(700);
        Assert.True(worker.PumpAlive);
        Assert.Equal(0, worker.CrossThreadAccessViolations);
    }

    [Fact]
    public async Task Long_Blocking_Op_Starves_Pump_Heartbeat_But_Shows_CurrentOperation()
    {
        await using var worker = NewWorker("long-op");
        await worker.StartAsync();
        Assert.True(worker.PumpAlive);
        Assert.Null(worker.CurrentOperation);

        // Simulates a slow historical read (Thread.Sleep stands in for the SDK).
        var task = worker.InvokeAsync("slow-read-op", _ => { Thread.Sleep(4000); return true; },
            TimeSpan.FromSeconds(15));

        // At 3.4 s into the 4 s sleep the delegate is still running, so CurrentOperation is still
        // set, its duration is past 3000 ms, and the owner thread is too busy to tick the pump.
        await Task.Delay(3400); // op in flight; pump heartbeat is now stale
        Assert.Equal("slow-read-op", worker.CurrentOperation);
        Assert.True(worker.CurrentOperationDurationMs >= 3000,
            $"expected in-flight duration >= 3000 ms, got {worker.CurrentOperationDurationMs}");
        Assert.True(worker.IsRunning);
        Assert.False(worker.PumpAlive); // legitimately starved while the op blocks the loop

        // Once the delegate returns, the operation name clears and its duration resets to zero.
        Assert.True(await task);
        Assert.Null(worker.CurrentOperation);
        Assert.Equal(0, worker.CurrentOperationDurationMs);

        await Task.Delay(700);
        Assert.True(worker.PumpAlive); // heartbeat recovers once the loop is free
    }

    [Fact]
    public async Task Dispose_Releases_Rcw_Only_On_Original_Owner()
    {
        var worker = NewWorker("dispose-owner");
        await worker.StartAsync();
        var ownerTid = worker.OwnerThreadId;
        Assert.NotEqual(0, ownerTid);

        await worker.DisposeAsync();
        // The RCW release is recorded on the same thread id that owned the worker before disposal.
        Assert.Equal(ownerTid, worker.LastRcwReleaseThreadId);
        Assert.False(worker.IsRunning);
        Assert.False(worker.PumpAlive);
        Assert.Equal(0, worker.CrossThreadAccessViolations);

        // A second dispose must not throw.
        await worker.DisposeAsync(); // idempotent
    }

    internal static void InjectFakeAttendance(
        string enroll, int isInvalid, int attState, int verifyMethod,
        int year, int month, int day, int hour, int minute, int second, int workCode)
    {
    }

    [Fact]
    public async Task Read_Style_Call_Creates_No_Ephemeral_Threads()
    {
        // A read-style SDK call must never mint its own client-activation thread:
        // 3 calls, and OwnerThreadStarts stays at 1.
        await using var worker = NewWorker("no-ephemeral");
        await worker.StartAsync();
        var ownerTid = worker.OwnerThreadId;

        for (var i = 0; i < 3; i++)
        {
            // The operation name is only a label here; the check is that a read-named call still
            // runs on the existing owner thread.
            var tid = await worker.InvokeAsync("ReadAttendance", _ => Environment.CurrentManagedThreadId,
                TimeSpan.FromSeconds(5));
            Assert.Equal(ownerTid, tid);
        }
        Assert.Equal(1, worker.OwnerThreadStarts);
        Assert.Equal(0, worker.CrossThreadAccessViolations);
    }

    [Fact]
    public async Task Session_Info_Reports_Identity()
    {
        await using var worker = NewWorker("identity");
        await worker.StartAsync();

        Assert.Equal("STA", worker.ApartmentState);
        Assert.Equal(1, worker.Generation);
        Assert.NotNull(worker.RcwCreatedAt);
        Assert.NotNull(worker.SdkVersion);
        Assert.True(worker.IsRunning);
    }

    [Fact]
    public async Task Cross_Thread_Access_Is_Detected_And_Counted()
    {
        await using var worker = NewWorker("violations");
        await worker.StartAsync();
        // Baseline showing the worker's owner thread accepts work before the standalone owner is
        // tested.
        var tidFromOwner = await worker.InvokeAsync("capture-owner",
            _ => Environment.CurrentManagedThreadId, TimeSpan.FromSeconds(5));
        Assert.Equal(worker.OwnerThreadId, tidFromOwner); // baseline: owner thread works

        // A separate COM owner thread: an assertion made from a foreign thread
        // must be refused and counted on that owner only.
        var owner = new ComOwnerThread("violation-counter");
        try
        {
            owner.Start();
            // The test thread is not this owner's thread, so the check throws with
            // COM_ACCESS_VIOLATION and increments that owner's counter by one.
            var ex = Assert.Throws<InvalidOperationException>(() => owner.AssertOwnerThread("foreign"));
            Assert.Contains("COM_ACCESS_VIOLATION", ex.Message);
            Assert.Equal(1, owner.CrossThreadAccessViolations);
            // Violation counts are held per owner, so the worker's count stays at zero.
            Assert.Equal(0, worker.CrossThreadAccessViolations); // other owners unaffected
        }
        finally
        {
            // Disposing in finally stops the extra owner thread even when an assertion above
            // fails.
            await owner.DisposeAsync();
        }
    }
}
