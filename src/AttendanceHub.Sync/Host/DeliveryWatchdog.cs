using AttendanceHub.Sync.Persistence;
using Microsoft.Extensions.Logging;

namespace AttendanceHub.Sync.Host;

/// <summary>
/// Checks, from the ledger alone, that delivery keeps up: a backlog (Pending, Sending and Retry)
/// that grows over several samples while nothing is delivered raises UPLOAD_STALL; its clearing is
/// reported once delivery resumes or the backlog is gone. A backlog that merely stands still never alarms.
/// </summary>
public sealed class DeliveryWatchdog(ISyncStore store, Func<IReadOnlyList<string>> devices, ILogger logger) : IAsyncDisposable
{
    private const int GrowthSamplesToAlarm = 3;

    private sealed class DeviceState
    {
        public long Backlog, Sent;
        public int Growth;
        public bool Stalled;
    }

    private readonly Dictionary<string, DeviceState> _states = new();
    private readonly CancellationTokenSource _stop = new();
    private Task _loop = Task.CompletedTask;

    /// <summary>Samples every interval until disposed.</summary>
    public void Start(TimeSpan interval) => _loop = Task.Run(async () =>
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(interval, _stop.Token);
                await SampleAsync(_stop.Token);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
            catch (Exception ex) { logger.LogError(ex, "Delivery watchdog sample failed"); }
        }
    });

    public async Task SampleAsync(CancellationToken ct = default)
    {
        foreach (var device in devices())
        {
            var stats = await store.GetUploadStatsAsync(device, ct);
            // Failed or abandoned rows outside these three states are not counted as backlog.
            var backlog = stats.Pending + stats.Sending + stats.Retry;
            if (!_states.TryGetValue(device, out var state))
            {
                // The first sample only sets a baseline. With three growth samples needed, the
                // earliest alarm comes on the fourth sample.
                _states[device] = new DeviceState { Backlog = backlog, Sent = stats.Sent };
                continue;
            }

            var delivered = stats.Sent > state.Sent;
            // An equal backlog neither resets nor adds growth. With nothing sent, backlogs 10, 12,
            // 12, 15, 18 give growth 1, 1, 2, 3, so the fifth sample alarms.
            if (delivered || backlog < state.Backlog) state.Growth = 0;
            else if (backlog > state.Backlog) state.Growth++;
            state.Backlog = backlog;
            state.Sent = stats.Sent;

            // Stalled makes the alarm fire once per stall. Growth keeps counting meanwhile, and
            // the flag clears only on a delivery or an empty backlog.
            if (!state.Stalled && state.Growth >= GrowthSamplesToAlarm)
            {
                state.Stalled = true;
                // Retry must be more than half the backlog: retry 6 of 10 is RETRY_DOMINATED, 5 of
                // 10 is not.
                var shape = stats.Retry * 2 > backlog ? "RETRY_DOMINATED" : "NOT_DRAINING";
                logger.LogWarning("UPLOAD_STALL {Shape} device={Device} backlog={Backlog} pending={Pending} sending={Sending} retry={Retry} sent={Sent}: backlog grew over {Samples} samples with nothing delivered",
                    shape, device, backlog, stats.Pending, stats.Sending, stats.Retry, stats.Sent, state.Growth);
            }
            else if (state.Stalled && (delivered || backlog == 0))
            {
                state.Stalled = false;
                logger.LogInformation("UPLOAD_STALL_CLEARED device={Device} backlog={Backlog} sent={Sent}", device, backlog, stats.Sent);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        await _loop;
        _stop.Dispose();
    }
}
