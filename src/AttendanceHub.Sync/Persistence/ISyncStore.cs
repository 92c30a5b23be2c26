using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Upload;

namespace AttendanceHub.Sync.Persistence;

/// <summary>The local ledger: one row per punch, its outbox state, the client DLQ and the watermarks.</summary>
public interface ISyncStore : IAsyncDisposable
{
    Task InitializeAsync(CancellationToken ct = default);
    Task<PunchUpsertResult> UpsertPunchAsync(NormalizedPunch punch, CancellationToken ct = default);
    Task<BatchUpsertResult> UpsertBatchAsync(IReadOnlyList<NormalizedPunch> punches, CancellationToken ct = default);
    Task<StoredPunch?> FindPunchAsync(PunchIdentity identity, CancellationToken ct = default);
    /// <summary>
    /// A limit of zero or less lists every row of the device.
    /// </summary>
    Task<IReadOnlyList<StoredPunch>> ListPunchesAsync(string deviceId, int limit = default, CancellationToken ct = default);
    Task<UploadStats> GetUploadStatsAsync(string deviceId, CancellationToken ct = default);
    Task SetUploadStateAsync(long localId, OutboxUploadState state, CancellationToken ct = default);
    /// <summary>
    /// Claimed rows stay in Sending until acked; if the lease lapses first,
    /// RecoverStaleSendingAsync returns them to Retry.
    /// </summary>
    Task<IReadOnlyList<UploadRecord>> ClaimPendingBatchAsync(string deviceId, int limit, TimeSpan lease, DateTimeOffset now, CancellationToken ct = default);
    Task<OutboxUploadState> ApplyAckAsync(long localId, RecordOutcome outcome, string? message, string? receiptId, DateTimeOffset at, RetryPolicy policy, CancellationToken ct = default);
    Task MoveToClientDlqAsync(long localId, string category, string? reason, DateTimeOffset at, CancellationToken ct = default);
    Task<int> RecoverStaleSendingAsync(DateTimeOffset now, CancellationToken ct = default);
    Task<PruneResult> PruneLedgerAsync(TimeSpan punchRetention, TimeSpan dlqRetention, long minFreelistBytesForVacuum, CancellationToken ct = default);
    Task<StoreStats> GetStatsAsync(CancellationToken ct = default);
    Task SaveWatermarkAsync(ReconciliationWatermark watermark, CancellationToken ct = default);
    Task<ReconciliationWatermark?> GetWatermarkAsync(string deviceId, CancellationToken ct = default);
}

/// <summary>
/// Stored by name in a text column, and SQL matches the names as literals, so renaming a member
/// strands existing rows.
/// </summary>
public enum OutboxUploadState { Pending, Sending, Sent, Retry, Dlq }

/// <summary>
/// Expired is a TooOld punch and Rejected one without a time; neither is written.
/// </summary>
public enum PunchUpsertKind { Inserted, Duplicate, Expired, Rejected }

public static class RetentionPolicy
{
    /// <summary>One window for both: punches older than this are neither taken in nor kept once delivered.</summary>
    public static readonly TimeSpan PunchRetention = TimeSpan.FromDays(90);
}

/// <summary>
/// Any outcome not listed, including members added later, goes to Retry, so an unknown outcome is
/// neither dropped nor dead-lettered.
/// </summary>
public static class OutboxTransitions
{
    /// <summary>The outbox state a backend outcome leads to.</summary>
    public static OutboxUploadState After(RecordOutcome outcome) => outcome switch
    {
        RecordOutcome.Accepted or RecordOutcome.Duplicate or RecordOutcome.Success
            or RecordOutcome.AlreadyExists or RecordOutcome.Inserted => OutboxUploadState.Sent,
        RecordOutcome.Failed or RecordOutcome.Invalid => OutboxUploadState.Dlq,
        _ => OutboxUploadState.Retry,
    };
}

public record PunchUpsertResult(PunchUpsertKind Kind);

/// <summary>AllCommitted: the batch was written whole, with no row rejected.</summary>
public record BatchUpsertResult(int Inserted, int Duplicates, int Expired, int Rejected, bool AllCommitted);

/// <summary>
/// UploadState is the stored text, not parsed into OutboxUploadState.
/// </summary>
public record StoredPunch(long LocalId, PunchIdentity Identity, PunchSource Source, int OccurrenceCount, string UploadState);

public record UploadStats(long Pending, long Sending, long Sent, long Retry, long Dlq);

/// <summary>
/// In the SQLite store, BatchesCommitted counts commits of this instance only and starts at zero.
/// </summary>
public record StoreStats(long PunchCount, long FutureHoldCount, long BatchesCommitted);

public record PruneResult(int PunchesDeleted, int DlqDeleted, long FreelistBytesBefore, bool Vacuumed);
