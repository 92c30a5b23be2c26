using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using AttendanceHub.Sync.Com;
using Xunit;

namespace AttendanceHub.Sync.Tests;

/// <summary>
/// Tests the owner-thread foundation that ZK SDK calls route through.
/// Both the COM factory and every SDK call must run on ONE thread with a LIVE
/// message pump.
/// </summary>
public class ComOwnerThreadTests
{
    /// <summary>
    /// The call must run on the owner thread, not on the caller's thread and not on a thread-pool
    /// thread.
    /// </summary>
    [Fact]
    public async Task InvokeAsync_Runs_On_Owner_Thread_Only()
    {
        await using var owner = new ComOwnerThread("test-owner");
        owner.Start();
        var callThread = Environment.CurrentManagedThreadId;

        var executed = await owner.InvokeAsync(
            () => Environment.CurrentManagedThreadId,
            "probe",
            TimeSpan.FromSeconds(5));

        Assert.NotEqual(callThread, executed); // ran off the caller's thread
        Assert.Equal(owner.OwnerManagedThreadId, executed); // and on the owner thread
    }

    [Fact]
    public async Task AssertOwnerThread_Throws_On_Foreign_Thread()
    {
        await using var owner = new ComOwnerThread("assert-owner");
        owner.Start();
        // Calling from the test thread, which is not the owner, must throw, and the message must
        // carry the COM_ACCESS_VIOLATION marker.
        var ex = Assert.Throws<InvalidOperationException>(() => owner.AssertOwnerThread("COM_CREATE"));
        Assert.Contains("COM_ACCESS_VIOLATION", ex.Message);
    }

    [Fact]
    public async Task Sequential_Invokes_Serialize_On_One_Thread()
    {
        await using var owner = new ComOwnerThread("serial-owner");
        owner.Start();
        var threads = new ConcurrentBag<int>();
        // Twenty calls in a row must all land on one thread, so SDK state tied to its creating
        // thread stays valid.
        for (var i = 0; i < 20; i++)
        {
            var t = await owner.InvokeAsync(() => Environment.CurrentManagedThreadId, "seq", TimeSpan.FromSeconds(5));
            threads.Add(t);
        }
        Assert.Single(threads.Distinct()); // every call on the SAME thread
    }

    [Fact]
    public async Task Real_Message_Pump_Owner_Remains_Responsive_When_Idle()
    {
        // The owner thread must stay wake-able across an IDLE period.
        await using var owner = new ComOwnerThread("pump-owner");
        owner.Start();
        // After the 600 ms pause the owner must still respond, showing its pump keeps servicing
        // work while idle instead of stalling or exiting.
        await Task.Delay(600); // go idle
        var wokeOn = await owner.InvokeAsync(() => true, "idle-wake", TimeSpan.FromSeconds(5));
        Assert.True(wokeOn);
        Assert.True(owner.IsRunning);
    }
}
