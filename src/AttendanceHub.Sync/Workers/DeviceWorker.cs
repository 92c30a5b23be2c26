/*
 * Runs one terminal through two sessions, which may be one object: the live session pushes punches
 * into OnLiveEvent, and a background loop started by StartAsync polls the read session through
 * ReadOnceAsync. StartAsync must run first; it loads the saved watermark, initialises and connects
 * the sessions, registers live events and starts the loop. _readGate serialises log reads with
 * recreation of the read session in TryReconnectAsync. Counters shared by the event callback, the
 * loop and callers are updated through Interlocked or Volatile and surfaced by Health, and
 * DisposeAsync tears everything down in reverse.
 */
using System.Threading.Channels;
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Ingestion;
using AttendanceHub.Sync.Reconciliation;
using Microsoft.Extensions.Logging;

namespace AttendanceHub.Sync.Workers;

public record DeviceWorkerHealth(
    long ReadsCompleted, long ReadSuccesses, int ConsecutiveReadFailures, DateTimeOffset? LastReadSuccessAt,
    DateTimeOffset? LastReadFailureAt, string? LastReadError, long RealtimeReceived, long EventsDropped, int ReconnectCount);

/// <summary>
/// Drives one terminal's two sessions. Live punches of the live session's current generation go to a
/// bounded realtime channel and, when given, to LivePunchIngress; stale ones are rejected. Scheduled
/// log reads go through a single-flight gate on the read session; their rows are persisted as
/// Reconciliation. A failed read is retried after the configured backoff (up to the retry limit, then
/// at the normal interval) and never touches the live session.
/// </summary>
public sealed class DeviceWorker : IAsyncDisposable
{
    /// <summary>A terminal is busy while its log is read: scheduled reads never come closer than this, whatever the interval.</summary>
    private static readonly TimeSpan MinReadGap = TimeSpan.FromSeconds(2);

    /// <summary>
    /// _live and _read may be the same instance (SharedSession); then it is initialised, connected,
    /// recreated and disposed only once, through the live-session paths.
    /// </summary>
    private readonly IZkComSession _live, _read;
    private readonly DeviceConfig _config;
    private readonly ReconciliationPersistence? _persistence;
    private readonly LivePunchIngress? _ingress;
    private readonly ILogger? _logger;
    private readonly Channel<RawAttendanceEvent> _realtime;
    /// <summary>
    /// One slot: a log read and a read-session recreation never overlap, so a read never runs on a
    /// session being replaced.
    /// </summary>
    private readonly SemaphoreSlim _readGate = new(1, 1);
    /// <summary>
    /// Stops only the scheduler loop; callers' tokens are separate and do not end it.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private Task _scheduler = Task.CompletedTask;
    /// <summary>
    /// _watermark is null until a saved or persisted value exists; then the read window starts
    /// Overlap before the read's own start time.
    /// </summary>
    private DateTimeOffset? _watermark, _lastSuccessAt, _lastFailureAt;
    private string? _lastError;
    private long _stale, _realtimeReceived, _channelDrops, _readsCompleted, _readSuccesses;
    private int _consecutiveFailures, _reconnects, _disposed;

    public DeviceWorker(IZkComSession live, IZkComSession read, DeviceConfig config,
        ReconciliationPersistence? reconciliationPersistence = null, LivePunchIngress? livePunchIngress = null, ILogger? logger = null)
    {
        (_live, _read, _config, _persistence, _ingress, _logger) = (live, read, config, reconciliationPersistence, livePunchIngress, logger);
        // Default full mode is Wait, so TryWrite returns false on a full channel instead of
        // blocking the event callback; OnLiveEvent counts that as a drop.
        _realtime = Channel.CreateBounded<RawAttendanceEvent>(new BoundedChannelOptions(config.Realtime.ChannelCapacity));
        // Subscribed before StartAsync, so events arriving during start-up are already filtered
        // and forwarded.
        _live.AttendanceReceived += OnLiveEvent;
    }

    private string DeviceId => _config.Device.DeviceId;
    private bool SharedSession => ReferenceEquals(_live, _read);
    private TimeSpan ReadInterval => TimeSpan.FromMilliseconds(_config.Supervisor.ReadIntervalMs);
    private TimeSpan Overlap => TimeSpan.FromMinutes(_config.Read.OverlapMinutes);

    public ChannelReader<RawAttendanceEvent> RealtimeReader => _realtime.Reader;
    public long StaleGenerationRejections => Interlocked.Read(ref _stale);

    /// <summary>
    /// EventsDropped adds three sources: punches the full channel refused, the live session's own
    /// drop count and the ingress drop count.
    /// </summary>
    public DeviceWorkerHealth Health => new(Interlocked.Read(ref _readsCompleted), Interlocked.Read(ref _readSuccesses),
        Volatile.Read(ref _consecutiveFailures), _lastSuccessAt, _lastFailureAt, _lastError, Interlocked.Read(ref _realtimeReceived),
        Interlocked.Read(ref _channelDrops) + _live.EventsDropped + (_ingress?.Dropped ?? 0), Volatile.Read(ref _reconnects));

    private void OnLiveEvent(RawAttendanceEvent raw)
    {
        // The generation travels in MachineNumber; after a recreation bumps the generation from 2
        // to 3, a late event tagged 2 is counted and rejected here.
        if (raw.MachineNumber != _live.Generation)
        {
            Interlocked.Increment(ref _stale);
            _logger?.LogWarning("{Device}: live punch {Pin} from session generation {Stale} rejected, current is {Current}",
                DeviceId, raw.Pin, raw.MachineNumber, _live.Generation);
            return;
        }
        Interlocked.Increment(ref _realtimeReceived);
        // A punch the channel refuses still reaches the ingress on the next line.
        if (!_realtime.Writer.TryWrite(raw)) Interlocked.Increment(ref _channelDrops);
        // The ingress receives the configured machine number, not the generation carried in the
        // event.
        _ingress?.EnqueueFromCom(raw, _config.Device.MachineNumber);
    }

    /// <summary>Takes the saved watermark, starts and connects both sessions, registers live events, probes the terminal and starts the read scheduler.</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        // Loaded before any session starts, so the first scheduled read already uses it.
        if (_persistence is not null) _watermark = await _persistence.GetSavedWatermarkAsync(DeviceId, ct);
        await _live.InitializeAsync(ct);
        if (!SharedSession) await _read.InitializeAsync(ct);
        // Events are registered only when the live connect succeeded; otherwise only
        // TryReconnectAsync registers them.
        if (await TryConnectAsync(_live, ct)) await _live.RegEventAsync(_config.Realtime.EventMask, ct);
        // A shared session was already connected by the live-session call above.
        if (!SharedSession) await TryConnectAsync(_read, ct);
        // The probe only logs; its failure does not stop start-up.
        if (_read.IsConnected)
        {
            try
            {
                var c = await _read.ProbeCapabilityAsync(ct);
                _logger?.LogInformation("{Device}: terminal {Serial} firmware {Firmware}, {Records} records, reads with {Method}",
                    DeviceId, c.SerialNumber, c.FirmwareVersion, c.RecordCountAfter, c.AvailableMethod);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { _logger?.LogWarning(ex, "{Device}: capability probe failed", DeviceId); }
        }
        // The loop uses _stop's token, not ct, so ct only bounds start-up and DisposeAsync is what
        // ends the loop.
        _scheduler = Task.Run(() => ScheduleReadsAsync(_stop.Token));
    }

    /// <summary>
    /// Cancellation propagates; any other exception is logged and reported as false.
    /// </summary>
    private async Task<bool> TryConnectAsync(IZkComSession session, CancellationToken ct)
    {
        try
        {
            var result = await session.ConnectAsync(ct);
            _logger?.Log(result.Success ? LogLevel.Information : LogLevel.Warning, "{Device}: {Worker} {Api}: {Outcome}",
                DeviceId, session.Info.WorkerId, result.ApiName, result.Success ? "connected" : result.Message);
            return result.Success;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning(ex, "{Device}: {Worker} connect failed", DeviceId, session.Info.WorkerId);
            return false;
        }
    }

    private async Task ScheduleReadsAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var result = await ReadOnceAsync(ct);
                // Example with retry limit 3, backoff 1000 ms and interval 60 s: failures one to
                // three wait the short backoff, and the fourth waits the full interval.
                var retrySoon = !result.IsComplete && Volatile.Read(ref _consecutiveFailures) <= _config.Read.FailureRetryLimit;
                var wait = retrySoon ? TimeSpan.FromMilliseconds(_config.Read.FailureRetryBackoffMs) : ReadInterval;
                // Every wait is raised to MinReadGap, so in that example the 1000 ms backoff
                // becomes 2 s.
                await Task.Delay(wait > MinReadGap ? wait : MinReadGap, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
        }
    }

    /// <summary>One log read through the single-flight gate; a complete read is persisted as Reconciliation.</summary>
    public async Task<NormalizedReadResult> ReadOnceAsync(CancellationToken ct = default)
    {
        // Waits for any read or read-session recreation in progress; ct can abandon the wait.
        await _readGate.WaitAsync(ct);
        try
        {
            var started = DateTimeOffset.UtcNow;
            // The method name is matched case-insensitively, and an unknown or empty name falls
            // back to Auto.
            var mode = Enum.TryParse<AttendanceReadMode>(_config.Read.Method, true, out var m) ? m : AttendanceReadMode.Auto;
            // Example with watermark 10:00, overlap 5 min and start 10:30: the window is 09:55 to
            // 10:35; with no watermark it is 10:25 to 10:35.
            var request = new AttendanceReadRequest((_watermark ?? started) - Overlap, started + Overlap, mode,
                _config.Read.MaxCallSeconds, _config.Read.TryTimeWindow, false);
            AttendanceReadResult raw;
            using (var inFlight = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The timeout cancels only the linked token; since ct itself is not cancelled, the
                // filter below turns the timeout into a ReadFailure result instead of rethrowing.
                inFlight.CancelAfter(_config.Read.InFlightTimeoutMs);
                try { raw = await _read.ReadAttendanceAsync(request, inFlight.Token); }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    raw = new AttendanceReadResult(AttendanceReadStatus.ReadFailure, "", "", [], 0, 0, ex.Message);
                }
            }
            // Connection state is sampled after the read, so it reflects a connection lost during
            // the call.
            var result = NormalizedReadResult.From(DeviceId, _read.Generation, request, raw, started, DateTimeOffset.UtcNow, _read.IsConnected);
            var error = result.IsComplete ? null : $"{result.Status}: {result.Detail}";
            // A complete read with no events still counts as a success but neither persists nor
            // moves the watermark.
            if (result.IsComplete && _persistence is not null && result.Events.Count > 0)
            {
                try
                {
                    var outcome = await _persistence.PersistReadAsync(DeviceId, result.Events, PunchSource.Reconciliation, _read.Generation,
                        ReadInterval, Overlap, true, ct);
                    // The watermark keeps its old value when the outcome reports none.
                    _watermark = outcome.WatermarkAfter ?? _watermark;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested) { error = "persisting the read failed: " + ex.Message; }
            }
            // A persistence error sets error, so a read that completed on the terminal still
            // counts as a failure here.
            if (error is null)
            {
                // Resetting this sends the scheduler back to the normal interval.
                Volatile.Write(ref _consecutiveFailures, 0);
                _lastSuccessAt = result.FinishedAt;
                Interlocked.Increment(ref _readSuccesses);
            }
            else
            {
                // This count is what the scheduler compares with FailureRetryLimit.
                Interlocked.Increment(ref _consecutiveFailures);
                (_lastFailureAt, _lastError) = (result.FinishedAt, error);
                _logger?.LogWarning("{Device}: log read failed ({Failures} in a row): {Error}", DeviceId, _consecutiveFailures, error);
            }
            // Counts every finished read, whether it succeeded or failed.
            Interlocked.Increment(ref _readsCompleted);
            return result;
        }
        finally { _readGate.Release(); }
    }

    /// <summary>Recreates whichever session has lost its connection; true when one was recreated.</summary>
    public async Task<bool> TryReconnectAsync(CancellationToken ct = default)
    {
        var recreated = false;
        // A recreated live session needs its events registered again; TryRecreateAsync catches
        // failures other than cancellation, so none escape from this step.
        if (!_live.IsConnected && await TryRecreateAsync(_live, ct))
        {
            await _live.RegEventAsync(_config.Realtime.EventMask, ct);
            recreated = true;
        }
        // Taking the gate makes recreation wait for any log read in flight; a shared session was
        // already handled by the live branch.
        if (!SharedSession && !_read.IsConnected)
        {
            await _readGate.WaitAsync(ct);
            try { recreated |= await TryRecreateAsync(_read, ct); }
            finally { _readGate.Release(); }
        }
        return recreated;
    }

    private async Task<bool> TryRecreateAsync(IZkComSession session, CancellationToken ct)
    {
        try
        {
            await session.RecreateSessionAsync(ct);
            Interlocked.Increment(ref _reconnects);
            _logger?.LogInformation("{Device}: {Worker} recreated as generation {Generation}", DeviceId, session.Info.WorkerId, session.Generation);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning("{Device}: {Worker} reconnect failed: {Error}", DeviceId, session.Info.WorkerId, ex.Message);
            return false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The Exchange makes a second or concurrent call return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Unhooking first means no callback writes after the channel is completed below.
        _live.AttendanceReceived -= OnLiveEvent;
        _stop.Cancel();
        // The loop ends through its cancellation catch, so this await returns once the current
        // delay or read stops.
        await _scheduler;
        // Readers still drain buffered punches before seeing completion.
        _realtime.Writer.TryComplete();
        await _live.DisposeAsync();
        if (!SharedSession) await _read.DisposeAsync();
        _stop.Dispose();
    }
}
