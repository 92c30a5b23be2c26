using System.Runtime.InteropServices;
using zkemkeeper;

namespace AttendanceHub.Sync.Com;

public sealed class ZkSdkException(string apiName, string message) : Exception(message)
{
    public string ApiName => apiName;
}

/// <summary>
/// Holds one CZKEM on one ComOwnerThread: the object is created, used and released there and
/// nowhere else. The pump ticks four times per heartbeat; it counts as alive while it ticked within
/// two health-probe periods, so an SDK call that blocks the thread shows as a starved pump, with
/// CurrentOperation naming the call. onCreated runs on the owner with each new CZKEM and its generation.
/// </summary>
public sealed class DeviceSessionWorker(string name, int heartbeatSeconds = 5, int healthProbeSeconds = 15,
    Action<CZKEM, int>? onCreated = null) : IAsyncDisposable
{
    private static readonly TimeSpan SetupTimeout = TimeSpan.FromSeconds(30);

    private ComOwnerThread? _owner;
    private CZKEM? _zk;
    private int _generation = 1, _ownerStarts, _pastViolations, _disposed;
    private string? _currentOperation;
    private long _operationStartMs;

    public int Generation => Volatile.Read(ref _generation);
    public int OwnerThreadId => _owner?.OwnerManagedThreadId ?? 0;
    public int OwnerThreadStarts => Volatile.Read(ref _ownerStarts);
    public int CrossThreadAccessViolations => _pastViolations + (_owner?.CrossThreadAccessViolations ?? 0);
    public string ApartmentState => _owner?.ApartmentState ?? "STA";
    public bool IsRunning => _owner?.IsRunning ?? false;
    public bool IsOnOwnerThread => _owner?.IsOwnerThread ?? false;
    public long LastPumpTickMs => _owner?.LastTickMs ?? 0;
    public bool PumpAlive => IsRunning && Environment.TickCount64 - LastPumpTickMs <= healthProbeSeconds * 2000L;
    public string? CurrentOperation => Volatile.Read(ref _currentOperation);
    public long CurrentOperationDurationMs => CurrentOperation is null ? 0 : Environment.TickCount64 - Interlocked.Read(ref _operationStartMs);
    public DateTimeOffset? RcwCreatedAt { get; private set; }
    public string? SdkVersion { get; private set; }
    public int LastRcwReleaseThreadId { get; private set; }

    public Task StartAsync(CancellationToken ct = default) => StartOwnerAsync(ct);

    private async Task StartOwnerAsync(CancellationToken ct)
    {
        var owner = new ComOwnerThread(name, TimeSpan.FromSeconds(heartbeatSeconds) / 4);
        owner.Start();
        _owner = owner;
        Interlocked.Increment(ref _ownerStarts);
        var generation = Generation;
        _zk = await owner.InvokeAsync(() =>
        {
            owner.AssertOwnerThread("COM_CREATE");
            var zk = new CZKEM();
            onCreated?.Invoke(zk, generation);
            return zk;
        }, "COM_CREATE", SetupTimeout).WaitAsync(ct);
        RcwCreatedAt = DateTimeOffset.UtcNow;
        SdkVersion = await InvokeAsync("GetSDKVersion", z => { var v = ""; return z.GetSDKVersion(ref v) ? v : null; }, SetupTimeout);
    }

    /// <summary>Runs an SDK call on the owner thread, tracked as the current operation.</summary>
    public Task<T> InvokeAsync<T>(string operation, Func<CZKEM, T> call, TimeSpan timeout)
    {
        var owner = _owner ?? throw new InvalidOperationException($"{name} is not started: {operation} refused");
        return owner.InvokeAsync(() =>
        {
            owner.AssertOwnerThread(operation);
            Interlocked.Exchange(ref _operationStartMs, Environment.TickCount64);
            Volatile.Write(ref _currentOperation, operation);
            try { return call(_zk!); }
            finally { Volatile.Write(ref _currentOperation, null); }
        }, operation, timeout);
    }

    /// <summary>Queues work on the owner thread without waiting; false when the owner has stopped.</summary>
    public bool TryPost(Action work) => _owner?.TryPost(work) ?? false;

    /// <summary>Connect_Net with the comm key; 0 when connected, else the SDK's error code (never 0).</summary>
    public Task<int> ConnectAsync(string ip, int port, int commKey, TimeSpan timeout)
        => InvokeAsync("Connect_Net", z =>
        {
            z.SetCommPassword(commKey);
            if (z.Connect_Net(ip, port)) return 0;
            var error = LastError(z);
            return error == 0 ? -1 : error;
        }, timeout);

    /// <summary>
    /// Releases the CZKEM on its old owner, starts a new owner thread under the next generation,
    /// creates a new CZKEM there and connects it; a failed Connect_Net throws ZkSdkException.
    /// </summary>
    public async Task RecreateAsync(string ip, int port, int commKey, CancellationToken ct)
    {
        Interlocked.Increment(ref _generation);
        var old = _owner;
        if (old is not null) await ReleaseAsync(old);
        await StartOwnerAsync(ct);
        if (old is not null)
        {
            _pastViolations += old.CrossThreadAccessViolations;
            await old.DisposeAsync();
        }
        var error = await ConnectAsync(ip, port, commKey, SetupTimeout).WaitAsync(ct);
        if (error != 0) throw new ZkSdkException("Connect_Net", $"Connect_Net {ip}:{port} failed with SDK error {error}");
    }

    internal static int LastError(CZKEM z)
    {
        var error = 0;
        z.GetLastError(ref error);
        return error;
    }

    /// <summary>Disconnects and releases the CZKEM on the owner that created it.</summary>
    private async Task ReleaseAsync(ComOwnerThread owner)
    {
        var zk = _zk;
        _zk = null;
        try
        {
            await owner.InvokeAsync(() =>
            {
                if (zk is not null)
                {
                    zk.Disconnect();
                    if (Marshal.IsComObject(zk)) Marshal.FinalReleaseComObject(zk);
                }
                LastRcwReleaseThreadId = Environment.CurrentManagedThreadId;
                return 0;
            }, "COM_RELEASE", SetupTimeout);
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidOperationException) { /* a wedged owner: its object dies with it */ }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0 || _owner is not { } owner) return;
        await ReleaseAsync(owner);
        await owner.DisposeAsync();
    }
}
