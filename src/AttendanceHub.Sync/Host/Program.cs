using AttendanceHub.Sync.Configuration;
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Ingestion;
using AttendanceHub.Sync.Oversight;
using AttendanceHub.Sync.Persistence;
using AttendanceHub.Sync.Persistence.Sqlite;
using AttendanceHub.Sync.Upload;
using AttendanceHub.Sync.Workers;
using Microsoft.Extensions.Logging;

namespace AttendanceHub.Sync.Host;

/// <summary>
/// The program's start: one host that joins every part for the configured terminal, until Ctrl+C.
/// Usage: AttendanceHub.Sync [config path, config/phase1.device.json by default]
/// </summary>
public static class Program
{
    private const string DatabasePath = "data/attendancehub-sync.db";
    private const string LogPath = "logs/attendancehub-sync.log";
    private static readonly TimeSpan FutureSkew = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan WatchdogInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan PruneInterval = TimeSpan.FromHours(6);

    public static async Task<int> Main(string[] args)
    {
        // A missing or malformed config file throws here, before logging is set up.
        var configPath = args.Length > 0 ? args[0] : "config/phase1.device.json";
        var config = ConfigLoader.Load(configPath);
        var deviceId = config.Device.DeviceId;

        // The log directory is created first, because FileStream does not create missing
        // directories.
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
        using var logFile = new RotatingFileWriter(LogPath, 10 * 1024 * 1024, 5);
        using var loggerFactory = LoggerFactory.Create(b => b
            .AddSimpleConsole(o => { o.SingleLine = true; o.TimestampFormat = "HH:mm:ss "; })
            .AddProvider(new RotatingFileLoggerProvider(logFile)));
        var log = loggerFactory.CreateLogger("AttendanceHub.Sync");

        using var stop = new CancellationTokenSource();
        // Cancelling the event keeps the process alive, so the loops end and every await-using
        // disposal runs.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        var ct = stop.Token;

        await using var store = new SQLiteSyncStore(DatabasePath, loggerFactory.CreateLogger<SQLiteSyncStore>());
        await store.InitializeAsync(ct);

        var runtime = DeviceRuntime.Create(config, loggerFactory);
        // Await-using disposes in reverse order: watchdog, then worker, then ingress, then store.
        // The worker stops before the ingress it feeds, which goes before the store.
        await using var ingress = new LivePunchIngress(store, deviceId, FutureSkew, config.Realtime.ChannelCapacity,
            loggerFactory.CreateLogger<LivePunchIngress>());
        await using var worker = new DeviceWorker(runtime.LiveSession, runtime.ReadSession, config,
            new ReconciliationPersistence(store, FutureSkew, loggerFactory.CreateLogger<ReconciliationPersistence>()),
            ingress, loggerFactory.CreateLogger<DeviceWorker>());
        await worker.StartAsync(ct);
        log.LogInformation("Device {Device} at {Ip}:{Port} started; ledger {Db}, log {Log}", deviceId, config.Device.Ip,
            config.Device.Port, Path.GetFullPath(DatabasePath), Path.GetFullPath(LogPath));

        // The watchdog is always created but started only with upload. Disposing an unstarted one
        // awaits a completed task.
        await using var watchdog = new DeliveryWatchdog(store, () => [deviceId], loggerFactory.CreateLogger<DeliveryWatchdog>());

        var tasks = new List<Task>
        {
            DrainRealtimeAsync(worker, log, ct),
            EveryAsync(TimeSpan.FromMilliseconds(config.Supervisor.HealthIntervalMs), c => worker.TryReconnectAsync(c), log, ct),
            EveryAsync(PruneInterval, c => store.PruneLedgerAsync(RetentionPolicy.PunchRetention, RetentionPolicy.PunchRetention, 64 * 1024 * 1024, c), log, ct),
        };

        // One HttpClient is shared by upload and heartbeat. Its Timeout must be set before it
        // sends its first request.
        using var http = new HttpClient();
        UploadRuntime? uploads = null;
        if (UploadRuntime.ParseFromFile(configPath) is { } upload)
        {
            http.Timeout = upload.Timeout;
            var client = new HttpUploadApiClient(http, new UploadClientOptions
            {
                BaseAddress = upload.BaseAddress, BatchPath = upload.BatchPath, ApiToken = upload.ApiToken, PayloadDeviceId = upload.DeviceId,
            });
            uploads = new UploadRuntime(store, client, RetryPolicy.Default, loggerFactory.CreateLogger<UploadRuntime>());
            tasks.Add(uploads.RunAsync(deviceId, upload.PollingIntervalMs, upload.BatchSize, ct));
            // Without upload the backlog only grows, so the watchdog would alarm without cause.
            watchdog.Start(WatchdogInterval);
            log.LogInformation("Upload to {Base} every {Interval} ms", upload.BaseAddress, upload.PollingIntervalMs);

            var heartbeat = HeartbeatConfig.ParseFromFile(configPath);
            if (heartbeat.Enabled)
            {
                var reporter = new HeartbeatReporter(http, HeartbeatReporter.BuildBeatUri(upload.BaseAddress), upload.ApiToken,
                    loggerFactory.CreateLogger<HeartbeatReporter>());
                tasks.Add(reporter.RunAsync(c => BeatAsync(runtime, worker, c), TimeSpan.FromSeconds(heartbeat.IntervalSeconds), ct));
            }
        }
        else log.LogInformation("Upload is off: punches stay in the ledger");

        // The EveryAsync loops swallow failures and end only on cancellation, so this waits for
        // Ctrl+C.
        await Task.WhenAll(tasks);
        log.LogInformation("Stopping");
        if (uploads is not null) await uploads.DisposeAsync();
        return 0;
    }

    /// <summary>The terminal's state as the worker and the read session see it now.</summary>
    private static async Task<DeviceHeartbeat> BeatAsync(DeviceRuntime runtime, DeviceWorker worker, CancellationToken ct)
    {
        FunctionalHealth? device = null;
        // Cancellation still propagates. Any other failure leaves the device fields null and
        // DeviceResponsive false.
        try { device = await runtime.ReadSession.GetFunctionalHealthAsync(ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { /* the terminal does not answer: unknown fields stay out */ }
        var h = worker.Health;
        var d = runtime.Config.Device;
        // The heartbeat reports connected only while both the live and the read session are
        // connected.
        return HeartbeatReporter.Build(d.Ip, d.Port, runtime.LiveSession.IsConnected && runtime.ReadSession.IsConnected,
            device?.DeviceResponsive ?? false, device?.FirmwareVersion, device?.UserCount, device?.LogCount, h.LastReadSuccessAt,
            h.LastReadFailureAt, h.LastReadError, h.ConsecutiveReadFailures, h.ReconnectCount, h.ReadSuccesses);
    }

    /// <summary>Reads the realtime channel so that it never fills unread; the punches themselves are stored by LivePunchIngress.</summary>
    private static async Task DrainRealtimeAsync(DeviceWorker worker, ILogger log, CancellationToken ct)
    {
        try
        {
            await foreach (var punch in worker.RealtimeReader.ReadAllAsync(ct))
                log.LogInformation("Punch {Pin} at {Year:0000}-{Month:00}-{Day:00} {Hour:00}:{Minute:00}:{Second:00}",
                    punch.Pin, punch.Year, punch.Month, punch.Day, punch.Hour, punch.Minute, punch.Second);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The delay comes first, so the first run is one interval after start. Failures other than
    /// shutdown are logged and the loop goes on.
    /// </summary>
    private static async Task EveryAsync(TimeSpan interval, Func<CancellationToken, Task> action, ILogger log, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(interval, ct);
                await action(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception ex) { log.LogError(ex, "Periodic task failed"); }
        }
    }
}
