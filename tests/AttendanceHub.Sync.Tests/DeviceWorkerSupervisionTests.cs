/*
 * Drives DeviceWorker through the scripted sessions from DeviceWorkerTests, once with a SQLite
 * store holding a saved watermark. Each test checks one recovery path by what it leaves behind:
 * the start of the first read request, the sessions' recreate counts, or the health counters.
 */
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Ingestion;
using AttendanceHub.Sync.Persistence.Sqlite;
using AttendanceHub.Sync.Workers;
using Xunit;

namespace AttendanceHub.Sync.Tests;

/// <summary>The worker's recovery paths: resuming from the saved watermark, reconnecting a lost session, retrying a failed read soon.</summary>
public class DeviceWorkerSupervisionTests
{
    [Fact]
    public async Task After_A_Restart_The_First_Read_Starts_At_The_Saved_Watermark_Less_The_Overlap()
    {
        // A fresh database file under the temp folder, so no earlier run's watermark can be picked
        // up.
        var dbPath = Path.Combine(Path.GetTempPath(), "ahub-sup", Guid.NewGuid().ToString("N") + ".db");
        await using var store = new SQLiteSyncStore(dbPath);
        await store.InitializeAsync();
        var saved = DateTimeOffset.UtcNow.AddDays(-3);
        await store.SaveWatermarkAsync(new ReconciliationWatermark("resume", saved, TimeSpan.FromSeconds(1), TimeSpan.FromHours(1),
            saved, 1));
        await using var worker = new DeviceWorker(new DeviceWorkerTests.ScriptedSession("resume:live"),
            new DeviceWorkerTests.ScriptedSession("resume:read"), DeviceWorkerTests.Config("resume", readIntervalMs: 60_000),
            new ReconciliationPersistence(store, TimeSpan.FromMinutes(5)));
        await worker.StartAsync();

        var read = await worker.ReadOnceAsync();

        // The first request starts at the saved instant less one hour, the TimeSpan.FromHours(1)
        // held in the watermark, not the five minutes given to ReconciliationPersistence; a
        // watermark at 09:00 gives a read from 08:00.
        Assert.Equal(saved.AddMinutes(-60), read.Request.From);
    }

    [Fact]
    public async Task Reconnect_Recreates_Only_The_Session_That_Lost_Its_Connection()
    {
        var live = new DeviceWorkerTests.ScriptedSession("sup:live");
        var read = new DeviceWorkerTests.ScriptedSession("sup:read");
        await using var worker = new DeviceWorker(live, read, DeviceWorkerTests.Config("sup"));

        // With both sessions connected there is nothing to reconnect, so the call returns false;
        // once the read session disconnects it returns true and recreates that session alone.
        Assert.False(await worker.TryReconnectAsync());
        await read.DisconnectAsync();
        Assert.True(await worker.TryReconnectAsync());

        Assert.Equal((0, 1), (live.RecreateCount, read.RecreateCount));
        Assert.Equal(1, worker.Health.ReconnectCount);
    }

    [Fact]
    public async Task A_Failed_Read_Is_Retried_Within_The_Retry_Limit_Long_Before_The_Interval()
    {
        var read = new DeviceWorkerTests.ScriptedSession("retry:read");
        read.EnqueueRead(new AttendanceReadResult(AttendanceReadStatus.TransportError, "ReadTimeGLogData", "SSR_GetGeneralLogData",
            [], 0, -2, "connection lost"));
        // A one-minute interval: only the failure retry can bring the second read within the wait.
        await using var worker = new DeviceWorker(new DeviceWorkerTests.ScriptedSession("retry:live"), read,
            DeviceWorkerTests.Config("retry", readIntervalMs: 60_000, failureRetryLimit: 1, failureRetryBackoffMs: 50));
        await worker.StartAsync();

        // Two reads within six seconds are possible only through the 50 ms failure retry; the
        // second, successful read clears ConsecutiveReadFailures while LastReadError keeps the
        // first failure's status and message.
        await DeviceWorkerTests.WaitUntil(() => worker.Health.ReadsCompleted >= 2, timeoutMs: 6000);
        Assert.Equal(0, worker.Health.ConsecutiveReadFailures);
        Assert.Equal("TransportError: connection lost", worker.Health.LastReadError);
    }
}
