namespace AttendanceHub.Sync.Domain;

/// <summary>
/// The outcome of one log read. Every member is its own value: "no rows" is never the same
/// value as a failure, so a failure can never move the read position.
/// </summary>
public enum AttendanceReadStatus
{
    Success,
    TrueNoRows,
    TrueEmpty,
    ReadFailure,
    ProtocolError,
    TransportError,
    RowSetUnavailable,
    CapabilityUnsupported,
    InvalidResult,
}

public enum AttendanceReadMode
{
    /// <summary>The time window when the terminal supports it, else the whole log.</summary>
    Auto,
    TimeWindowWithFallback,
    ReadTimeGLogData,
    ReadGeneralLogData,
}

public record AttendanceReadRequest(
    DateTimeOffset From, DateTimeOffset To, AttendanceReadMode Mode, int MaxCallSeconds,
    bool TryTimeWindow, bool ForceFullRead);

public record AttendanceReadResult(
    AttendanceReadStatus Status, string ReadApi, string SdkMethod, IReadOnlyList<RawAttendanceEvent> Events,
    long RawCount, int ErrorCode, string? Detail = null, bool FellBack = false);

/// <summary>How far a device's log has been persisted.</summary>
public record ReconciliationWatermark(
    string DeviceId, DateTimeOffset? LastPersistedPunchTime, TimeSpan SyncInterval,
    TimeSpan ReconciliationWindow, DateTimeOffset UpdatedAt, int LastSessionGeneration)
{
    /// <summary>
    /// The newest punch that may move the watermark: future-dated, expired and timeless punches never do.
    /// </summary>
    public static DateTimeOffset? ComputeAdvanceCandidate(IEnumerable<NormalizedPunch> punches)
    {
        DateTimeOffset? best = null;
        foreach (var p in punches)
        {
            if (p.TimeStatus is PunchTimeStatus.FutureTime or PunchTimeStatus.TooOld or PunchTimeStatus.MissingTime) continue;
            if (best is null || p.PunchTime > best) best = p.PunchTime;
        }
        return best;
    }
}
