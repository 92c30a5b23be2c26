using AttendanceHub.Sync.Configuration;
using AttendanceHub.Sync.Persistence;
using AttendanceHub.Sync.Upload;
using Microsoft.Extensions.Logging;

namespace AttendanceHub.Sync.Host;

/// <summary>The config file's upload section, when upload is on.</summary>
public record UploadConfig(
    Uri BaseAddress, string BatchPath, TimeSpan Timeout, int BatchSize, int MaxConcurrency, int PollingIntervalMs,
    string ApiToken, string? DeviceId);

/// <summary>
/// Runs the uploader for the host. A backend failure never escapes the loop: its rows wait in
/// Retry, and acquisition goes on regardless.
/// </summary>
public sealed class UploadRuntime(ISyncStore store, IUploadApiClient client, RetryPolicy? policy = null, ILogger? logger = null)
    : IAsyncDisposable
{
    /// <summary>
    /// Built once, so every pass shares the same worker and retry policy; a null policy means
    /// RetryPolicy.Default.
    /// </summary>
    private readonly UploadWorker _worker = new(store, client, policy ?? RetryPolicy.Default, logger);
    private readonly CancellationTokenSource _stop = new();

    public Task<UploadRunResult> RunOnceAsync(string deviceId, int limit, CancellationToken ct = default)
        => _worker.RunOnceAsync([deviceId], limit, ct);

    /// <summary>Recovers stale Sending rows and uploads, every intervalMs, until cancelled or disposed.</summary>
    public async Task RunAsync(string deviceId, int intervalMs, int limit, CancellationToken ct)
    {
        // Either the caller's token or DisposeAsync stops the loop, whichever comes first.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
        var token = linked.Token;
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Lapsed leases are recovered before each pass, so those rows can be claimed again
                // in the same pass.
                var recovered = await _worker.RecoverStaleSendingAsync(token);
                if (recovered > 0) logger?.LogWarning("Upload: {Count} rows left in Sending by a lapsed lease went back to Retry", recovered);
                await RunOnceAsync(deviceId, limit, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception ex) { logger?.LogError(ex, "Upload pass for {Device} failed; retrying in {Interval} ms", deviceId, intervalMs); }
            // The wait also follows a failed pass, so a failing backend is retried every
            // intervalMs rather than in a tight loop.
            try { await Task.Delay(intervalMs, token); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Null when upload is disabled or has no apiToken or base address.</summary>
    public static UploadConfig? ParseFromFile(string path)
    {
        using var doc = ConfigLoader.Parse(path);
        var upload = ConfigLoader.Section(doc.RootElement, "upload");
        var token = ConfigLoader.Str(upload, "apiToken");
        // All three are required: enabled, a non-blank apiToken and an absolute baseAddress.
        if (!ConfigLoader.Bool(upload, "enabled", false) || string.IsNullOrWhiteSpace(token)
            || !Uri.TryCreate(ConfigLoader.Str(upload, "baseAddress"), UriKind.Absolute, out var baseAddress))
            return null;
        // Defaults: batchPath "/api/v1/sync/punches", 30 s timeout, batches of 200, concurrency 1,
        // polling every 15000 ms.
        return new UploadConfig(baseAddress, ConfigLoader.Str(upload, "batchPath") ?? "/api/v1/sync/punches",
            TimeSpan.FromSeconds(ConfigLoader.Int(upload, "timeoutSeconds", 30)), ConfigLoader.Int(upload, "batchSize", 200),
            ConfigLoader.Int(upload, "maxConcurrency", 1), ConfigLoader.Int(upload, "pollingIntervalMs", 15000),
            token, ConfigLoader.Str(upload, "deviceId"));
    }

    public ValueTask DisposeAsync()
    {
        // Cancelled before disposal, so a running RunAsync leaves its loop.
        _stop.Cancel();
        _stop.Dispose();
        return ValueTask.CompletedTask;
    }
}
