/*
 * Wraps one DeviceSessionWorker so every SDK call runs on that worker's owner thread with a
 * timeout, and turns the SDK's boolean results and last-error codes into status records. The
 * constructor hooks the worker's onCreated callback, so each new CZKEM, including one made by
 * RecreateSessionAsync, gets the disconnect handler and, for the live role, the punch handler
 * tagged with its generation. Read-side methods reject the live role before anything is queued.
 * The shared _connected flag is set by connect and recreate, and cleared by disconnect, a
 * transport-error read and the SDK's disconnect event.
 */
using System.Globalization;
using AttendanceHub.Sync.Domain;
using Microsoft.Extensions.Logging;
using zkemkeeper;

namespace AttendanceHub.Sync.Com;

/// <summary>
/// Fixed per session at construction; the constructor's event hookup and ForbidOnLive are the only
/// places it is checked.
/// </summary>
public enum SessionRole { Live, Read }

/// <summary>
/// IZkComSession over one DeviceSessionWorker. The live role receives real-time punches and may
/// not read the log; the read role reads the log. A read's status keeps "no rows" and failures
/// apart: SDK error 0 is no rows, anything else a failure of its kind.
/// </summary>
public sealed class ComSession : IZkComSession
{
    private const string SdkTime = "yyyy-MM-dd HH:mm:ss";
    /// <summary>
    /// Rows from both the window read and the whole-log read are pulled through this method, so
    /// every result names it as the row method whatever the load API was.
    /// </summary>
    private const string RowMethod = "SSR_GetGeneralLogData";

    private readonly DeviceSessionWorker _worker;
    private readonly SessionRole _role;
    private readonly string _workerId, _ip;
    private readonly int _port, _machineNumber, _commKey;
    private readonly TimeSpan _operationTimeout, _connectTimeout;
    private readonly ILogger? _logger;
    private readonly DateTimeOffset _createdAt = DateTimeOffset.UtcNow;
    /// <summary>
    /// Written by the SDK's disconnect handler as well as by the connect, disconnect and read
    /// paths, and read by IsConnected from any thread, hence volatile.
    /// </summary>
    private volatile bool _connected;
    /// <summary>
    /// Live punch counters, updated with Interlocked: handled directly on the owner thread, posted
    /// to the owner, or lost because the post was refused.
    /// </summary>
    private long _direct, _handed, _dropped;
    /// <summary>
    /// Set after each read and reported by GetFunctionalHealthAsync; complete means Success or one
    /// of the two confirmed-empty statuses, so RowSetUnavailable or any failure counts as
    /// incomplete.
    /// </summary>
    private string _lastReadApi = "";
    private bool _lastReadComplete;

    public ComSession(string workerId, SessionRole role, string ip, int port, int machineNumber, int commKey,
        SessionConfig? session = null, ILogger? logger = null)
    {
        (_workerId, _role, _ip, _port, _machineNumber, _commKey, _logger) = (workerId, role, ip, port, machineNumber, commKey, logger);
        // Without a session config, SDK calls get 30 s and Connect_Net 15 s, the same defaults
        // ConfigLoader uses.
        _operationTimeout = TimeSpan.FromMilliseconds(session?.OperationTimeoutMs ?? 30000);
        _connectTimeout = TimeSpan.FromMilliseconds(session?.ConnectTimeoutMs ?? 15000);
        // onCreated runs on the owner thread each time the worker creates a CZKEM, so a recreated
        // object gets its handlers again; the captured generation is the one that object was made
        // under, and every punch it raises carries it.
        _worker = new DeviceSessionWorker(workerId, onCreated: (zk, generation) =>
        {
            // Only clears the flag; reconnecting is left to the caller.
            zk.OnDisConnected += () => _connected = false;
            if (role == SessionRole.Live)
                zk.OnAttTransactionEx += (pin, invalid, state, verify, y, mo, d, h, mi, s, workCode) =>
                    OnAttTransaction(generation, pin, invalid, state, verify, y, mo, d, h, mi, s, workCode);
        });
    }

    public int Generation => _worker.Generation;
    public int OwnerThreadId => _worker.OwnerThreadId;
    /// <summary>
    /// Both must hold: a flag still true after the owner thread stopped reads as disconnected.
    /// </summary>
    public bool IsConnected => _connected && _worker.IsRunning;
    public bool PumpAlive => _worker.PumpAlive;
    public long EventsDirectOnOwner => Interlocked.Read(ref _direct);
    public long EventsHandedToOwner => Interlocked.Read(ref _handed);
    public long EventsDropped => Interlocked.Read(ref _dropped);

    /// <summary>
    /// Falls back to this session's construction time until the worker has created its first CZKEM.
    /// </summary>
    public ZkSessionInfo Info => new(Environment.ProcessId, _workerId, OwnerThreadId, _worker.ApartmentState, Generation,
        _worker.SdkVersion, _worker.RcwCreatedAt ?? _createdAt, _worker.CurrentOperation, _worker.CurrentOperationDurationMs);

    public event Action<RawAttendanceEvent>? AttendanceReceived;

    public Task InitializeAsync(CancellationToken cancellationToken = default) => _worker.StartAsync(cancellationToken);

    public async Task<ConnectResult> ConnectAsync(CancellationToken cancellationToken = default)
    {
        // The token only abandons the wait; a Connect_Net already queued still runs on the owner
        // under its own connect timeout.
        var error = await _worker.ConnectAsync(_ip, _port, _commKey, _connectTimeout).WaitAsync(cancellationToken);
        _connected = error == 0;
        if (!_connected) _logger?.LogWarning("{Worker}: Connect_Net {Ip}:{Port} failed with SDK error {Error}", _workerId, _ip, _port, error);
        // OnOwnerThread is passed as true because the call went through the worker; the message is
        // set only on failure.
        return new ConnectResult(_connected, "Connect_Net", true, error, Generation,
            _connected ? null : $"Connect_Net {_ip}:{_port} failed with SDK error {error}");
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Cleared before the call, so a disconnect that times out or is cancelled still leaves the
        // session reported as disconnected.
        _connected = false;
        await _worker.InvokeAsync("Disconnect", z => { z.Disconnect(); return 0; }, _operationTimeout).WaitAsync(cancellationToken);
    }

    public async Task RegEventAsync(int eventMask, CancellationToken cancellationToken = default)
    {
        // The bool is turned into an error code on the owner thread, right after the failed call,
        // so GetLastError reads that call's state; 0 means registered.
        var error = await _worker.InvokeAsync("RegEvent", z => z.RegEvent(_machineNumber, eventMask) ? 0 : DeviceSessionWorker.LastError(z),
            _operationTimeout).WaitAsync(cancellationToken);
        if (error != 0) throw new ZkSdkException("RegEvent", $"RegEvent({eventMask}) failed with SDK error {error}");
    }

    /// <summary>A new owner thread, a new CZKEM, the next generation, connected; live events must be registered again.</summary>
    public async Task RecreateSessionAsync(CancellationToken cancellationToken = default)
    {
        // Cleared first so the session reads disconnected while recreation runs; if RecreateAsync
        // throws (failed connect, timeout, cancellation) it stays false.
        _connected = false;
        await _worker.RecreateAsync(_ip, _port, _commKey, cancellationToken);
        // Reached only when the worker's Connect_Net returned 0.
        _connected = true;
    }

    public async Task<AttendanceReadResult> ReadAttendanceAsync(AttendanceReadRequest request, CancellationToken cancellationToken = default)
    {
        // Checked before queuing, so a live session's owner thread is never tied up by a log read.
        ForbidOnLive(nameof(ReadAttendanceAsync));
        // Bounded by request.MaxCallSeconds instead of the session's operation timeout.
        var result = await _worker.InvokeAsync("ReadAttendance", z => Read(z, request), TimeSpan.FromSeconds(request.MaxCallSeconds))
            .WaitAsync(cancellationToken);
        _lastReadApi = result.ReadApi;
        _lastReadComplete = result.Status is AttendanceReadStatus.Success or AttendanceReadStatus.TrueEmpty or AttendanceReadStatus.TrueNoRows;
        // Only a transport error marks the session disconnected; other failures leave the flag as
        // it was.
        if (result.Status == AttendanceReadStatus.TransportError) _connected = false;
        return result;
    }

    /// <summary>The time window when asked and supported, else (or when the window is unsupported and the mode allows) the whole log.</summary>
    private AttendanceReadResult Read(CZKEM z, AttendanceReadRequest request)
    {
        // Example: ForceFullRead false and TryTimeWindow true, with any mode other than
        // ReadGeneralLogData, gives whole false, so the time window is tried first.
        var whole = request.ForceFullRead || !request.TryTimeWindow || request.Mode == AttendanceReadMode.ReadGeneralLogData;
        if (!whole)
        {
            // Here a false return with SDK error 0 maps to TrueNoRows, an empty window.
            var window = Drain(z, z.ReadTimeGLogData(_machineNumber, SdkTimeOf(request.From), SdkTimeOf(request.To)),
                "ReadTimeGLogData", AttendanceReadStatus.TrueNoRows);
            // Only CapabilityUnsupported falls through to the whole log, and not when the mode
            // demands ReadTimeGLogData; any other window result, failures included, is returned as
            // it is.
            if (window.Status != AttendanceReadStatus.CapabilityUnsupported || request.Mode == AttendanceReadMode.ReadTimeGLogData)
                return window;
        }
        // FellBack is true only when the window was tried first and reported unsupported.
        return Drain(z, z.ReadGeneralLogData(_machineNumber), "ReadGeneralLogData", AttendanceReadStatus.TrueEmpty) with { FellBack = !whole };
    }

    /// <summary>
    /// On a false load, maps the SDK's last error to a status with no rows; on a true load, drains
    /// the device buffer row by row.
    /// </summary>
    private AttendanceReadResult Drain(CZKEM z, bool loaded, string api, AttendanceReadStatus noRows)
    {
        if (!loaded)
        {
            var error = DeviceSessionWorker.LastError(z);
            // Example: -100 gives CapabilityUnsupported, which lets Read fall back; -1, -2 and
            // -201 give TransportError, which ReadAttendanceAsync turns into a disconnect; any
            // unlisted code gives ReadFailure.
            var status = error switch
            {
                0 => noRows,
                -100 => AttendanceReadStatus.CapabilityUnsupported,
                -10 => AttendanceReadStatus.ProtocolError,
                -1 or -2 or -201 => AttendanceReadStatus.TransportError,
                _ => AttendanceReadStatus.ReadFailure,
            };
            return new AttendanceReadResult(status, api, RowMethod, [], 0, error, $"{api} returned false, SDK error {error}");
        }
        var rows = new List<RawAttendanceEvent>();
        // Passed by ref, so each call starts from the work code the previous row left.
        var workCode = 0;
        // Loops until SSR_GetGeneralLogData returns false; each row gets the configured machine
        // number and the UTC time it was pulled.
        while (z.SSR_GetGeneralLogData(_machineNumber, out var pin, out var verify, out var state,
                   out var y, out var mo, out var d, out var h, out var mi, out var s, ref workCode))
            rows.Add(new RawAttendanceEvent(_machineNumber, pin, verify == 0, verify, workCode, y, mo, d, h, mi, s, state, RowMethod, DateTimeOffset.UtcNow));
        // A load that succeeded but produced no row is RowSetUnavailable, kept apart from the
        // confirmed-empty status passed in as noRows.
        return rows.Count > 0
            ? new AttendanceReadResult(AttendanceReadStatus.Success, api, RowMethod, rows, rows.Count, 0)
            : new AttendanceReadResult(AttendanceReadStatus.RowSetUnavailable, api, RowMethod, rows, 0, 0, $"{api} succeeded but no row came out of the buffer");
    }

    public async Task<DeviceCapability> ProbeCapabilityAsync(CancellationToken cancellationToken = default)
    {
        ForbidOnLive(nameof(ProbeCapabilityAsync));
        return await _worker.InvokeAsync("ProbeCapability", z =>
        {
            string serial, product, mac = "", platform = "", firmware = "", ip = "";
            z.GetSerialNumber(_machineNumber, out serial);
            z.GetDeviceMAC(_machineNumber, ref mac);
            z.GetPlatform(_machineNumber, ref platform);
            z.GetFirmwareVersion(_machineNumber, ref firmware);
            z.GetProductCode(_machineNumber, out product);
            z.GetDeviceIP(_machineNumber, ref ip);
            int before = 0, after = 0;
            // The same device status is read before and after the trial window read; both values
            // go into the result and its notes.
            z.GetDeviceStatus(_machineNumber, 6, ref before);
            var now = DateTimeOffset.UtcNow;
            var window = Drain(z, z.ReadTimeGLogData(_machineNumber, SdkTimeOf(now.AddHours(-1)), SdkTimeOf(now)), "ReadTimeGLogData",
                AttendanceReadStatus.TrueNoRows);
            z.GetDeviceStatus(_machineNumber, 6, ref after);
            // The window counts as supported when it loaded, with or without rows. Example:
            // Success with 3 rows gives new-architecture, return value 1 and count 3; TrueNoRows
            // gives new-architecture, 0 and 0; CapabilityUnsupported gives legacy and
            // ReadGeneralLogData.
            var hasWindow = window.Status is AttendanceReadStatus.Success or AttendanceReadStatus.TrueNoRows;
            return new DeviceCapability(serial, mac, platform, firmware, hasWindow ? "new-architecture" : "legacy",
                _worker.SdkVersion ?? "", product, ip, hasWindow, window.Status == AttendanceReadStatus.Success ? 1 : 0, before, after,
                window.Events.Count, hasWindow ? "ReadTimeGLogData" : "ReadGeneralLogData", "OnAttTransactionEx",
                [$"ReadTimeGLogData over the last hour: {window.Status} (SDK error {window.ErrorCode})", $"record count {before} -> {after}"]);
        }, _operationTimeout).WaitAsync(cancellationToken);
    }

    public async Task<FunctionalHealth> GetFunctionalHealthAsync(CancellationToken cancellationToken = default)
    {
        ForbidOnLive(nameof(GetFunctionalHealthAsync));
        return await _worker.InvokeAsync("FunctionalHealth", z =>
        {
            int logs = 0, users = 0;
            var firmware = "";
            // Responsiveness is whether this status query succeeded, and its last error is read
            // only when it failed; the log count, user count and firmware are null when their own
            // queries fail.
            var responsive = z.GetDeviceStatus(_machineNumber, 6, ref logs);
            var error = responsive ? 0 : DeviceSessionWorker.LastError(z);
            var hasUsers = z.GetDeviceStatus(_machineNumber, 2, ref users);
            var hasFirmware = z.GetFirmwareVersion(_machineNumber, ref firmware);
            // Connection and last-read state come from this session's fields, not from the device.
            return new FunctionalHealth(IsConnected, responsive, _lastReadComplete, _lastReadApi, error, responsive ? logs : null,
                hasFirmware ? firmware : null, hasUsers ? users : null);
        }, _operationTimeout).WaitAsync(cancellationToken);
    }

    /// <summary>Raised by the SDK on its own thread or on the owner: raised on the owner either way, never lost silently.</summary>
    private void OnAttTransaction(int generation, string pin, int isInvalid, int state, int verify,
        int y, int mo, int d, int h, int mi, int s, int workCode)
    {
        // Rows flagged invalid are skipped before any counting, so they appear in none of the
        // three counters.
        if (isInvalid != 0) return;
        var raw = new RawAttendanceEvent(generation, pin, verify == 0, verify, workCode, y, mo, d, h, mi, s, state,
            "OnAttTransactionEx", DateTimeOffset.UtcNow);
        // On the owner thread, handlers run at once; elsewhere the event is posted to the owner so
        // subscribers run there, and it counts as dropped only when the post is refused.
        if (_worker.IsOnOwnerThread)
        {
            Interlocked.Increment(ref _direct);
            Raise(raw);
        }
        else if (_worker.TryPost(() => Raise(raw))) Interlocked.Increment(ref _handed);
        else
        {
            Interlocked.Increment(ref _dropped);
            _logger?.LogWarning("{Worker}: live punch {Pin} dropped, the owner thread has stopped", _workerId, pin);
        }
    }

    private void Raise(RawAttendanceEvent raw)
    {
        // A handler exception is logged and swallowed so it does not escape into the SDK callback
        // or the owner's queued work.
        try { AttendanceReceived?.Invoke(raw); }
        catch (Exception ex) { _logger?.LogError(ex, "{Worker}: a live punch handler failed", _workerId); }
    }

    private void ForbidOnLive(string api)
    {
        if (_role == SessionRole.Live)
            throw new InvalidOperationException($"LIVE_SESSION_READ_FORBIDDEN: {api} belongs to the read session, not {_workerId}");
    }

    /// <summary>
    /// Converts to UTC before formatting; the invariant culture keeps the digits and separators
    /// fixed whatever the process culture.
    /// </summary>
    private static string SdkTimeOf(DateTimeOffset t) => t.UtcDateTime.ToString(SdkTime, CultureInfo.InvariantCulture);

    /// <summary>
    /// Releases the CZKEM on its owner and stops that thread; the session holds nothing else to
    /// dispose.
    /// </summary>
    public ValueTask DisposeAsync() => _worker.DisposeAsync();
}
