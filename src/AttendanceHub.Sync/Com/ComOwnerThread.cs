using System.Collections.Concurrent;

namespace AttendanceHub.Sync.Com;

/// <summary>
/// One dedicated thread that owns a COM object: STA where the platform has COM apartments. Its work
/// queue is its pump; the loop ticks a heartbeat while idle and after every call, so a call that
/// blocks the thread shows as a stale tick.
/// </summary>
public sealed class ComOwnerThread(string name, TimeSpan? tickInterval = null) : IAsyncDisposable
{
    private readonly TimeSpan _tick = tickInterval ?? TimeSpan.FromMilliseconds(250);
    private readonly BlockingCollection<Action> _queue = new();
    private Thread? _thread;
    private int _violations;
    private long _lastTickMs;

    public int OwnerManagedThreadId { get; private set; }
    public bool IsRunning => _thread is { IsAlive: true } && !_queue.IsAddingCompleted;
    public long LastTickMs => Interlocked.Read(ref _lastTickMs);
    public int CrossThreadAccessViolations => Volatile.Read(ref _violations);

    /// <summary>The apartment the thread was created for; off Windows there are no apartments to set.</summary>
    public string ApartmentState => "STA";

    public void Start()
    {
        var started = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            OwnerManagedThreadId = Environment.CurrentManagedThreadId;
            Interlocked.Exchange(ref _lastTickMs, Environment.TickCount64);
            started.Set();
            Pump();
        }) { IsBackground = true, Name = name };
        if (OperatingSystem.IsWindows()) _thread.SetApartmentState(System.Threading.ApartmentState.STA);
        _thread.Start();
        started.Wait();
    }

    private void Pump()
    {
        while (!_queue.IsCompleted)
        {
            try
            {
                if (_queue.TryTake(out var work, _tick)) work();
            }
            catch (InvalidOperationException) when (_queue.IsCompleted) { }
            Interlocked.Exchange(ref _lastTickMs, Environment.TickCount64);
        }
    }

    /// <summary>Runs func on the owner thread; the returned task fails with TimeoutException when it takes longer than timeout.</summary>
    public async Task<T> InvokeAsync<T>(Func<T> func, string operation, TimeSpan timeout)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!TryPost(() =>
            {
                try { done.TrySetResult(func()); }
                catch (Exception ex) { done.TrySetException(ex); }
            }))
            throw new InvalidOperationException($"COM owner {name} is not running: {operation} refused");
        try { return await done.Task.WaitAsync(timeout); }
        catch (TimeoutException) when (!done.Task.IsCompleted)
        {
            throw new TimeoutException($"{operation} on COM owner {name} took longer than {timeout}");
        }
    }

    /// <summary>Queues work for the owner thread without waiting; false when the owner has stopped.</summary>
    public bool TryPost(Action work)
    {
        try { return !_queue.IsAddingCompleted && _queue.TryAdd(work); }
        catch (InvalidOperationException) { return false; }
    }

    public bool IsOwnerThread => Environment.CurrentManagedThreadId == OwnerManagedThreadId;

    public void AssertOwnerThread(string operation)
    {
        if (IsOwnerThread) return;
        Interlocked.Increment(ref _violations);
        throw new InvalidOperationException(
            $"COM_ACCESS_VIOLATION: {operation} on thread {Environment.CurrentManagedThreadId}, owner {name} is thread {OwnerManagedThreadId}");
    }

    /// <summary>Stops taking work, lets the queued work finish and waits (a bounded time) for the thread to end.</summary>
    public async ValueTask DisposeAsync()
    {
        _queue.CompleteAdding();
        if (_thread is { } thread && thread.ManagedThreadId != Environment.CurrentManagedThreadId)
            await Task.Run(() => thread.Join(TimeSpan.FromSeconds(10)));
    }
}
