using AttendanceHub.Sync.Domain;

namespace AttendanceHub.Sync.Upload;

/// <summary>The attendance backend, as the uploader sees it.</summary>
public interface IUploadApiClient
{
    Task<UploadHttpResult> UploadBatchAsync(string batchId, IReadOnlyList<UploadRecord> records, CancellationToken cancellationToken = default);
}

/// <summary>One outbox row on its way out.</summary>
public record UploadRecord(long LocalId, PunchIdentity Identity);

public enum RecordOutcome
{
    Accepted, Duplicate, Success, AlreadyExists, Inserted,
    Failed, Invalid,
    Retryable,
}

public record RecordAck(PunchIdentity Identity, RecordOutcome Outcome, string? Message, string? ReceiptId, DateTimeOffset? ProcessedAt);

public record BatchAck(string BatchId, DateTimeOffset ProcessedAt, IReadOnlyList<RecordAck> Records);

/// <summary>
/// What one batch call came back with. Responded is false when no HTTP answer arrived at all
/// (timeout, refused connection); Ack is null when the answer carried no per-record acks.
/// </summary>
public record UploadHttpResult(bool Responded, int StatusCode, BatchAck? Ack, FailureClass Failure, string? Error = null);

public enum FailureClass
{
    None, BatchRejected, HttpUnavailable, TransientNetwork, TransientServer, Throttled, PermanentValidation, AuthExpired,
}
