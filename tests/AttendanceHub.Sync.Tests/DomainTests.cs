/*
 * Tests identity equality, time classification and watermark candidate selection, and supplies an
 * in-memory upload backend. The backend stores each identity key once under a lock, acknowledging
 * first sightings as accepted and repeats as duplicates, unless a Handler takes over the whole
 * call.
 */
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Upload;
using Xunit;

namespace AttendanceHub.Sync.Tests;

public class DomainTests
{
    [Fact]
    public void PunchType_Is_Not_Identity()
    {
        var t = new DateTimeOffset(2026, 9, 22, 10, 0, 0, TimeSpan.Zero);
        var a = new PunchIdentity("d", "1", t);
        var b = new PunchIdentity("d", "1", t);
        // Two identities built from identical arguments must compare equal.
        Assert.Equal(a, b);
    }

    [Fact]
    public void Future_Timestamp_Classified()
    {
        // One captured instant is passed to every call, so the expected status does not drift with
        // the clock.
        var now = DateTimeOffset.UtcNow;
        // Three hours ahead is past the five-minute tolerance, while one minute back is within it.
        Assert.Equal(PunchTimeStatus.FutureTimestamp,
            NormalizedPunch.ClassifyTime(now.AddHours(3), now, TimeSpan.FromMinutes(5)));
        Assert.Equal(PunchTimeStatus.Valid,
            NormalizedPunch.ClassifyTime(now.AddMinutes(-1), now, TimeSpan.FromMinutes(5)));
        // Both the default value and a 1990 timestamp are expected to be Improbable.
        Assert.Equal(PunchTimeStatus.Improbable,
            NormalizedPunch.ClassifyTime(default(DateTimeOffset), now, TimeSpan.FromMinutes(5)));
        Assert.Equal(PunchTimeStatus.Improbable,
            NormalizedPunch.ClassifyTime(new DateTimeOffset(1990, 1, 1, 0, 0, 0, TimeSpan.Zero), now, TimeSpan.FromMinutes(5)));
    }

    [Fact]
    public void Watermark_Candidate_Ignores_FutureHold()
    {
        var valid = new NormalizedPunch(new PunchIdentity("d", "1", new DateTimeOffset(2026, 9, 22, 10, 0, 0, TimeSpan.Zero)),
            PunchSource.DataRecord, 0, 1, 0, false, 1, "x", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1,
            PunchTimeStatus.Valid, 2026, 9, 22, 10, 0, 0);
        var future = new NormalizedPunch(new PunchIdentity("d", "2", new DateTimeOffset(2026, 9, 22, 20, 0, 0, TimeSpan.Zero)),
            PunchSource.DataRecord, 0, 1, 0, false, 1, "x", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1,
            PunchTimeStatus.FutureTimestamp, 2026, 9, 22, 20, 0, 0);

        // The future-held punch is later, yet the candidate must be the valid punch's time.
        var candidate = ReconciliationWatermark.ComputeAdvanceCandidate(new[] { valid, future });
        Assert.Equal(valid.PunchTime, candidate);
    }
}

/// <summary>In-memory backend for durable-delivery tests.</summary>
public sealed class FakeBackend : IUploadApiClient
{
    /// <summary>
    /// Ordinal set of committed keys; Add returning false marks a repeat.
    /// </summary>
    private readonly HashSet<string> _rows = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    /// <summary>
    /// Counts only first-time keys and is incremented inside the lock.
    /// </summary>
    public int CommitCount;
    public Func<IReadOnlyList<UploadRecord>, UploadHttpResult>? Handler { get; set; }

    public Task<UploadHttpResult> UploadBatchAsync(string batchId, IReadOnlyList<UploadRecord> records, CancellationToken cancellationToken = default)
    {
        // A set Handler skips the key set and CommitCount entirely.
        if (Handler is not null) return Task.FromResult(Handler(records));
        var acks = new List<RecordAck>();
        lock (_gate)
        {
            foreach (var r in records)
            {
                if (_rows.Add(r.Identity.Key)) { CommitCount++; acks.Add(new RecordAck(r.Identity, RecordOutcome.Accepted, null, Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow)); }
                else acks.Add(new RecordAck(r.Identity, RecordOutcome.Duplicate, null, null, DateTimeOffset.UtcNow));
            }
        }
        // Acks follow the input order.
        return Task.FromResult(new UploadHttpResult(true, 200, new BatchAck(batchId, DateTimeOffset.UtcNow, acks), FailureClass.BatchRejected));
    }
}
