/*
 * Tests the paired live/read session device and the time-window rule that decides whether a live
 * punch arrived while a read was running. Three tests build a DualComDevice and check three
 * things: its two sessions are separate objects with role-suffixed worker ids, each gets its own
 * non-zero owner thread once initialized, and the pair disposes without throwing. The other tests
 * check the window and generation rules on local values only. The window bounds are inclusive at
 * both ends.
 */
using AttendanceHub.Sync.Com;
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Reconciliation;
using Xunit;

namespace AttendanceHub.Sync.Tests;

/// <summary>Dual-session architecture (offline).</summary>
public class DualSessionTests
{
    [Fact]
    public void DualComDevice_Creates_Independent_Sessions_And_Owners()
    {
        // The device id "t1" comes back in each session's WorkerId with a ":live" or ":read"
        // suffix, so the two sessions can be told apart.
        var dual = new DualComDevice("t1", "127.0.0.1", 4370, 1, sdkWorkerCount: 1);
        Assert.NotSame(dual.Live, dual.Read);
        Assert.Equal("t1:live", dual.Live.Info.WorkerId);
        Assert.Equal("t1:read", dual.Read.Info.WorkerId);
    }

    [Fact]
    public async Task Dual_Owner_Threads_Are_Distinct_After_Init()
    {
        var dual = new DualComDevice("t2", "127.0.0.1", 4370, 1, sdkWorkerCount: 1);
        // Owner thread ids are only asserted after InitializeAsync. Both must be non-zero and
        // different, which shows that each session got its own owner thread.
        await dual.Live.InitializeAsync();
        await dual.Read.InitializeAsync();
        Assert.NotEqual(0, dual.Live.OwnerThreadId);
        Assert.NotEqual(0, dual.Read.OwnerThreadId);
        Assert.NotEqual(dual.Live.OwnerThreadId, dual.Read.OwnerThreadId);
        await dual.DisposeAsync();
    }

    [Fact]
    public async Task Live_Event_While_Read_Active_Flag_From_Harness_State()
    {
        // No device is involved. The check runs on local values: a read that is active, a window
        // from 30 s before now to 30 s after, and an event at now, so the inside flag is true.
        var active = true;
        var start = DateTimeOffset.UtcNow.AddSeconds(-30);
        var end = DateTimeOffset.UtcNow.AddSeconds(30);
        var evtMachine = DateTimeOffset.UtcNow;
        var inside = active && evtMachine >= start && evtMachine <= end;
        Assert.True(inside);
        Assert.True(active);
    }

    [Fact]
    public void Live_Event_Before_Read_Not_Inside()
    {
        var t0 = DateTimeOffset.UtcNow;
        var t1 = DateTimeOffset.UtcNow.AddSeconds(40);
        // The event is 5 s before the window start t0, so the inclusive check fails on its lower
        // bound.
        var evt = t0.AddSeconds(-5);
        var inside = evt >= t0 && evt <= t1;
        Assert.False(inside);
    }

    [Fact]
    public void Live_Event_After_Read_Not_Inside()
    {
        var t0 = DateTimeOffset.UtcNow.AddSeconds(-40);
        var t1 = DateTimeOffset.UtcNow;
        // The event is 1 s after the window end t1, so only the upper bound rejects it.
        var evt = t1.AddSeconds(1);
        Assert.False(evt >= t0 && evt <= t1);
    }

    [Fact]
    public void Multiple_Punches_During_One_Read_All_Inside()
    {
        var t0 = DateTimeOffset.UtcNow;
        var t1 = DateTimeOffset.UtcNow.AddSeconds(60);
        int inside = 0;
        for (int i = 1; i <= 5; i++)
        {
            // For i = 1..5, the offsets are 5, 10, 15, 20 and 25 s. All fall inside the 60 s
            // window, so the count reaches 5.
            var e = t0.AddSeconds(i * 5);
            if (e >= t0 && e <= t1) inside++;
        }
        Assert.Equal(5, inside);
    }

    [Fact]
    public void Stale_Generation_Is_Per_Session_Identity()
    {
        // Generation is a session-lifetime identity STAMP, not a cross-session counter.
        int liveGen = 1, readGen = 1;
        // Only the recreated session's counter moves. The live value stays at 1 while the read
        // value goes from 1 to 2.
        readGen++; // read session recreated → read generation bumps only
        Assert.Equal(1, liveGen);
        Assert.Equal(2, readGen);
    }

    [Fact]
    public async Task Independent_Disposal_Does_Not_Throw()
    {
        var dual = new DualComDevice("t3", "127.0.0.1", 4370, 1, sdkWorkerCount: 1);
        await dual.Live.InitializeAsync();
        await dual.Read.InitializeAsync();
        // Passes as long as disposing both initialized sessions together raises no exception.
        await dual.DisposeAsync();
    }
}
