using System.Threading.Channels;
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Persistence;
using Microsoft.Extensions.Logging;

namespace AttendanceHub.Sync.Ingestion;

/// <summary>
/// Takes live punches off the SDK's callback thread: the callback only enqueues, and a background
/// loop writes each punch to the store.
/// </summary>
public sealed class LivePunchIngress : IAsyncDisposable
{
    private readonly ISyncStore _store;
    private readonly string _deviceId;
    private readonly TimeSpan _futureSkew;
    private readonly ILogger? _logger;
    /// <summary>
    /// Bounded, so a stalled store caps memory at capacity punches instead of growing the queue.
    /// </summary>
    private readonly Channel<(RawAttendanceEvent Raw, int MachineNumber)> _queue;
    private readonly Task _loop;
    /// <summary>
    /// _handled counts every punch taken off the queue, whether written or failed; FlushAsync
    /// compares it with _enqueued.
    /// </summary>
    private long _enqueued, _handled, _persisted, _dropped;

    public LivePunchIngress(ISyncStore store, string deviceId, TimeSpan futureSkew, int capacity, ILogger? logger = null)
    {
        (_store, _deviceId, _futureSkew, _logger) = (store, deviceId, futureSkew, logger);
        // One reader, the write loop. With the default full mode, TryWrite returns false on a full
        // queue instead of waiting.
        _queue = Channel.CreateBounded<(RawAttendanceEvent, int)>(new BoundedChannelOptions(capacity) { SingleReader = true });
        _loop = Task.Run(WriteLoopAsync);
    }

    public long Persisted => Interlocked.Read(ref _persisted);
    public long Dropped => Interlocked.Read(ref _dropped);

    /// <summary>Never blocks: a full queue drops the punch (a later log read brings it back) and counts it.</summary>
    public bool EnqueueFromCom(RawAttendanceEvent raw, int machineNumber)
    {
        // TryWrite rather than WriteAsync, so the SDK callback thread never waits on the store.
        if (_queue.Writer.TryWrite((raw, machineNumber))) { Interlocked.Increment(ref _enqueued); return true; }
        Interlocked.Increment(ref _dropped);
        return false;
    }

    /// <summary>Waits until everything enqueued so far has been written, or the timeout passes.</summary>
    public async Task FlushAsync(TimeSpan timeout)
    {
        // Only punches enqueued before this call are awaited. The check polls every 10 ms, and a
        // timeout returns without an error.
        var target = Interlocked.Read(ref _enqueued);
        var deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        while (Interlocked.Read(ref _handled) < target && Environment.TickCount64 < deadline) await Task.Delay(10);
    }

    private async Task WriteLoopAsync()
    {
        await foreach (var (raw, machineNumber) in _queue.Reader.ReadAllAsync())
        {
            try
            {
                // The receive time is taken when the loop handles the punch, not when the callback
                // enqueued it.
                var punch = NormalizedPunch.FromRaw(_deviceId, raw, PunchSource.LiveRealtime, machineNumber, DateTimeOffset.UtcNow, _futureSkew, null);
                var result = await _store.UpsertPunchAsync(punch);
                // A Duplicate counts as persisted because the row is already in the ledger.
                // Expired and Rejected punches do not count.
                if (result.Kind is PunchUpsertKind.Inserted or PunchUpsertKind.Duplicate) Interlocked.Increment(ref _persisted);
                _logger?.LogInformation("Live punch {Pin} at {Time:yyyy-MM-dd HH:mm:ss} on {Device}: {Kind}", raw.Pin, punch.PunchTime, _deviceId, result.Kind);
            }
            catch (Exception ex)
            {
                // The error is swallowed so one bad punch never stops the loop for the rest.
                _logger?.LogError(ex, "Live punch {Pin} on {Device} not written; the next log read brings it back", raw.Pin, _deviceId);
            }
            finally { Interlocked.Increment(ref _handled); }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Completing the writer ends ReadAllAsync once the queue drains. Awaiting the loop means
        // queued punches are written before dispose returns; later enqueues fail and count as
        // dropped.
        _queue.Writer.TryComplete();
        await _loop;
    }
}
