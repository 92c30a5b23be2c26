/*
 * Checks that a DeviceWorker drops attendance events stamped with an older session generation than
 * the session's current one, and that recreating a session advances the generation. A private fake
 * session implements IZkComSession. Its generation starts at 1, and RecreateSessionAsync and
 * BumpGeneration each add one to it. Emit raises AttendanceReceived synchronously, so the worker
 * sees the event before Emit returns. Accepted events are read back from the worker's
 * RealtimeReader, and rejected ones are counted in StaleGenerationRejections.
 */
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Ingestion;
using AttendanceHub.Sync.Workers;
using Xunit;

namespace AttendanceHub.Sync.Tests;

public class GenerationRejectionTests
{
    [Fact]
    public async Task Stale_Generation_Is_Rejected()
    {
        var session = new FakeSession();
        var cfg = new DeviceConfig(
            new DeviceEndpoint("t1", "t", "127.0.0.1", 4370, 1, 0),
            new SdkConfig(5, "6.3.1.45"),
            new SessionConfig(5_000, 5_000),
            new RealtimeConfig(1, 8),
            new ReadConfig("Auto", 5, 10, 3, 15_000, true, 15_000, 10, 10),
            new SupervisorConfig(500, 1000, 1000, 60_000, 2, 6, 15));

        // The same fake fills both session parameters. await using disposes the worker at the end
        // of the test.
        await using var worker = new DeviceWorker(session, session, cfg, null, null, null);

        // Advance generation after worker subscribed at gen=1
        session.BumpGeneration();

        // Emit event from OLD generation — should be rejected
        session.Emit(new RawAttendanceEvent(1, "42", false, 0, 1, 2026, 9, 22, 10, 0, 0, 0, "OnAttTransactionEx", DateTimeOffset.UtcNow));
        // The event carries generation 1, but the fake is now at 2, so it is rejected. Because
        // Emit invokes the handler synchronously, the counter can be asserted right away with no
        // wait.
        Assert.Equal(1, worker.StaleGenerationRejections);

        // Emit from CURRENT generation — should pass
        session.Emit(new RawAttendanceEvent(session.Generation, "42", false, 0, 1, 2026, 9, 22, 10, 0, 1, 0, "OnAttTransactionEx", DateTimeOffset.UtcNow));
        // The current-generation event has to reach the realtime channel. The 200 ms token bounds
        // the wait, and if it cancels the test fails.
        Assert.True(await worker.RealtimeReader.WaitToReadAsync(new CancellationTokenSource(200).Token));
        Assert.True(worker.RealtimeReader.TryRead(out var got));
        Assert.Equal("42", got.PersonnelCode);
        // An accepted event leaves the rejection count unchanged at 1.
        Assert.Equal(1, worker.StaleGenerationRejections);
    }

    [Fact]
    public async Task Session_Recreate_Increments_Generation()
    {
        var fake = new FakeSession();
        // The generation starts at 1 and each recreate adds exactly one: 1, then 2, then 3.
        Assert.Equal(1, fake.Generation);
        await fake.RecreateSessionAsync();
        Assert.Equal(2, fake.Generation);
        await fake.RecreateSessionAsync();
        Assert.Equal(3, fake.Generation);
    }

    /// <summary>
    /// Only the generation and the event are live here. Connect, read, probe and health return
    /// fixed successful or empty results, and the event counters are always zero.
    /// </summary>
    private sealed class FakeSession : IZkComSession
    {
        public int Generation => _generation;
        /// <summary>
        /// A new info record is built on every access, so it always reports the current generation.
        /// </summary>
        public ZkSessionInfo Info => new(Environment.ProcessId, "fake", Environment.CurrentManagedThreadId, "STA", _generation, "6.3.1.45", DateTimeOffset.UtcNow, null, null);
        public bool IsConnected { get; private set; }
        public bool PumpAlive => true;
        public long EventsDirectOnOwner => 0;
        public long EventsHandedToOwner => 0;
        public long EventsDropped => 0;
        public event Action<RawAttendanceEvent>? AttendanceReceived;
        public Task InitializeAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<ConnectResult> ConnectAsync(CancellationToken cancellationToken = default) { IsConnected = true; return Task.FromResult(new ConnectResult(true, "Connect_Net", true, 0, 1)); }
        public Task DisconnectAsync(CancellationToken cancellationToken = default) { IsConnected = false; return Task.CompletedTask; }
        public Task RegEventAsync(int eventMask, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<DeviceCapability> ProbeCapabilityAsync(CancellationToken cancellationToken = default) => Task.FromResult(new DeviceCapability("SN", "MAC", "P", "FW", "new-architecture", "6.3.1.45", "ZEM", "1.2.3.4", true, 1, 100, 99, 1, "ReadTimeGLogData", "OnAttTransactionEx", new[] { "probe" }));
        public Task<FunctionalHealth> GetFunctionalHealthAsync(CancellationToken cancellationToken = default) => Task.FromResult(new FunctionalHealth(true, true, true, "ReadTimeGLogData", 0, 1, null, null));
        /// <summary>
        /// Every read reports TrueEmpty with no records, whatever the request asks for.
        /// </summary>
        public Task<AttendanceReadResult> ReadAttendanceAsync(AttendanceReadRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult(new AttendanceReadResult(AttendanceReadStatus.TrueEmpty, "ReadTimeGLogData", "SSR_GetGeneralLogData", Array.Empty<RawAttendanceEvent>(), 1, 0));

        public Task RecreateSessionAsync(CancellationToken cancellationToken = default)
        {
            _generation++;
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        /// <summary>
        /// Raises the event on the caller's thread. With no subscriber the null-conditional call
        /// does nothing.
        /// </summary>
        public void Emit(RawAttendanceEvent evt) => AttendanceReceived?.Invoke(evt);
        public void BumpGeneration() => _generation++;
        private int _generation = 1;
    }
}
