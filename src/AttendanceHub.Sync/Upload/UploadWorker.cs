/*
 * Moves pending outbox rows to the backend one device at a time: RunOnceAsync hands each device id
 * in order to RunDeviceAsync, which claims up to limit rows under a lease, uploads them under a
 * fresh batch id, and then asks the store to apply an outcome to every claimed row. The state the
 * store returns for each row is what gets counted, and UploadRunResult sums those counts across
 * devices. A client exception becomes a failed result unless the token was cancelled, in which
 * case it propagates and no outcomes are applied.
 */
using AttendanceHub.Sync.Persistence;
using Microsoft.Extensions.Logging;

namespace AttendanceHub.Sync.Upload;

public record DeviceUploadResult(string DeviceId, int Claimed, int Success, int Retry, int Dlq);

public record UploadRunResult(IReadOnlyList<DeviceUploadResult> Devices)
{
    public int TotalSuccess => Devices.Sum(d => d.Success);
    public int TotalRetry => Devices.Sum(d => d.Retry);
    public int TotalDlq => Devices.Sum(d => d.Dlq);
}

/// <summary>
/// Moves the outbox to the backend: per device it claims a batch, sends it, and applies each
/// record's ack. A record without an ack (HTTP failure, a reply with no acks, a record the reply
/// does not mention) goes to Retry.
/// </summary>
public sealed class UploadWorker(ISyncStore store, IUploadApiClient client, RetryPolicy policy, ILogger? logger = null)
{
    /// <summary>
    /// Lease length handed to ClaimPendingBatchAsync with the claim time; RecoverStaleSendingAsync
    /// below passes only the current time to the store.
    /// </summary>
    private static readonly TimeSpan Lease = TimeSpan.FromMinutes(5);

    public async Task<UploadRunResult> RunOnceAsync(IReadOnlyList<string> deviceIds, int limit, CancellationToken ct = default)
    {
        var devices = new List<DeviceUploadResult>();
        foreach (var deviceId in deviceIds) devices.Add(await RunDeviceAsync(deviceId, limit, ct));
        return new UploadRunResult(devices);
    }

    public Task<int> RecoverStaleSendingAsync(CancellationToken ct = default) => store.RecoverStaleSendingAsync(DateTimeOffset.UtcNow, ct);

    private async Task<DeviceUploadResult> RunDeviceAsync(string deviceId, int limit, CancellationToken ct)
    {
        var claimed = await store.ClaimPendingBatchAsync(deviceId, limit, Lease, DateTimeOffset.UtcNow, ct);
        if (claimed.Count == 0) return new DeviceUploadResult(deviceId, 0, 0, 0, 0);

        var batchId = Guid.NewGuid().ToString("N");
        UploadHttpResult result;
        try { result = await client.UploadBatchAsync(batchId, claimed, ct); }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // The filter lets cancellation escape, so a cancelled run applies no outcomes; any
            // other exception is treated as a network failure with status code 0 and no ack.
            result = new UploadHttpResult(false, 0, null, FailureClass.TransientNetwork, ex.Message);
        }

        var acks = new Dictionary<string, RecordAck>();
        // Acks are keyed by record identity; a null Ack or null Records gives an empty map, and a
        // key repeated in the reply keeps its last ack.
        foreach (var ack in result.Ack?.Records ?? []) acks[ack.Identity.Key] = ack;
        // With no ack object the text carries failure class, status code and error, e.g.
        // "TransientNetwork 0: <message>"; otherwise it is used only for records the reply left
        // out.
        var error = result.Ack is null ? $"{result.Failure} {result.StatusCode}: {result.Error}" : "no ack for this record";
        int success = 0, retry = 0, dlq = 0;
        var now = DateTimeOffset.UtcNow;
        foreach (var record in claimed)
        {
            // Every row in the batch shares one timestamp when an ack has no ProcessedAt, and the
            // retry policy goes to the store, which decides the resulting state.
            var state = acks.TryGetValue(record.Identity.Key, out var ack)
                ? await store.ApplyAckAsync(record.LocalId, ack.Outcome, ack.Message, ack.ReceiptId, ack.ProcessedAt ?? now, policy, ct)
                : await store.ApplyAckAsync(record.LocalId, RecordOutcome.Retryable, error, null, now, policy, ct);
            // Any state other than Sent or Dlq is counted as a retry.
            if (state == OutboxUploadState.Sent) success++;
            else if (state == OutboxUploadState.Dlq) dlq++;
            else retry++;
        }
        logger?.Log(retry + dlq > 0 ? LogLevel.Warning : LogLevel.Information,
            "Upload {Device} batch {Batch}: {Claimed} sent, {Success} delivered, {Retry} to retry, {Dlq} to DLQ{Error}",
            deviceId, batchId, claimed.Count, success, retry, dlq, result.Ack is null ? " (" + error + ")" : "");
        return new DeviceUploadResult(deviceId, claimed.Count, success, retry, dlq);
    }
}
