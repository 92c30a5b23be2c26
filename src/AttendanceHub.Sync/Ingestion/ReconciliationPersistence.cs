using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Persistence;
using Microsoft.Extensions.Logging;

namespace AttendanceHub.Sync.Ingestion;

public record ReconciliationOutcome(
    BatchUpsertResult Batch, bool WatermarkAdvanced, DateTimeOffset? WatermarkAfter,
    int FutureHoldCount, int ExpiredCount);

/// <summary>
/// Persists the rows of one log read: classifies each, writes the batch (future-dated rows are stored and
/// uploaded like the others), drops expired ones, and moves the device's watermark only from kept,
/// non-future rows and only when the whole batch committed.
/// </summary>
public sealed class ReconciliationPersistence(ISyncStore store, TimeSpan futureSkew, ILogger? logger = null, TimeSpan? punchRetention = null)
{
    public async Task<ReconciliationOutcome> PersistReadAsync(string deviceId, IReadOnlyList<RawAttendanceEvent> events,
        PunchSource source, int sessionGeneration, TimeSpan syncInterval, TimeSpan reconciliationWindow, bool logProgress,
        CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        var punches = events.Select(e => NormalizedPunch.FromRaw(deviceId, e, source, e.MachineNumber, now, futureSkew, punchRetention)).ToList();
        var batch = await store.UpsertBatchAsync(punches, ct);
        var before = await GetSavedWatermarkAsync(deviceId, ct);
        var candidate = ReconciliationWatermark.ComputeAdvanceCandidate(punches);
        var advance = batch.AllCommitted && candidate is not null && (before is null || candidate > before);
        if (advance)
            await store.SaveWatermarkAsync(new ReconciliationWatermark(deviceId, candidate, syncInterval, reconciliationWindow, now, sessionGeneration), ct);
        var outcome = new ReconciliationOutcome(batch, advance, advance ? candidate : before,
            punches.Count(p => p.TimeStatus == PunchTimeStatus.FutureTime), batch.Expired);
        logger?.Log(logProgress ? LogLevel.Information : LogLevel.Debug,
            "Read of {Device} (gen {Generation}): {Rows} rows, {Inserted} new, {Duplicates} repeats, {Expired} expired, {Rejected} rejected, {Future} future; watermark {Before} -> {After}",
            deviceId, sessionGeneration, punches.Count, batch.Inserted, batch.Duplicates, batch.Expired, batch.Rejected,
            outcome.FutureHoldCount, before, outcome.WatermarkAfter);
        return outcome;
    }

    /// <summary>The device's saved watermark, where the next read resumes after a restart.</summary>
    public async Task<DateTimeOffset?> GetSavedWatermarkAsync(string deviceId, CancellationToken ct = default)
        => (await store.GetWatermarkAsync(deviceId, ct))?.LastPersistedPunchTime;
}
