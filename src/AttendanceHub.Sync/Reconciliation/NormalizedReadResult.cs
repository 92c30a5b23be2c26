using AttendanceHub.Sync.Domain;

namespace AttendanceHub.Sync.Reconciliation;

/// <summary>One read of a device's log, with what the caller needs to decide on the read position.</summary>
public record NormalizedReadResult(
    string DeviceId, int SessionGeneration, AttendanceReadRequest Request, AttendanceReadStatus Status,
    string ReadApi, string SdkMethod, IReadOnlyList<RawAttendanceEvent> Events, long RawCount,
    DateTimeOffset Earliest, DateTimeOffset Latest, DateTimeOffset StartedAt, DateTimeOffset FinishedAt,
    bool Connected, string? Detail)
{
    public int RecordsRead => Events.Count;

    /// <summary>The device holds no rows for the request: a confirmed empty, not a failure.</summary>
    public bool IsEmpty => Status is AttendanceReadStatus.TrueEmpty or AttendanceReadStatus.TrueNoRows
        || (Status == AttendanceReadStatus.Success && Events.Count == 0);

    /// <summary>Only a complete read may move the read position.</summary>
    public bool IsComplete => Status is AttendanceReadStatus.Success or AttendanceReadStatus.TrueEmpty or AttendanceReadStatus.TrueNoRows;

    public static NormalizedReadResult From(string deviceId, int sessionGeneration, AttendanceReadRequest request,
        AttendanceReadResult raw, DateTimeOffset startedAt, DateTimeOffset finishedAt, bool connectedFlag)
    {
        var times = raw.Events.Select(PunchTime).ToList();
        return new NormalizedReadResult(deviceId, sessionGeneration, request, raw.Status, raw.ReadApi, raw.SdkMethod,
            raw.Events, raw.RawCount, times.Count > 0 ? times.Min() : default, times.Count > 0 ? times.Max() : default,
            startedAt, finishedAt, connectedFlag, raw.Detail);
    }

    /// <summary>The punch time from the row's own date and time fields; unset when they name no date.</summary>
    public static DateTimeOffset PunchTime(RawAttendanceEvent e)
    {
        try { return new DateTimeOffset(e.Year, e.Month, e.Day, e.Hour, e.Minute, e.Second, TimeSpan.Zero); }
        catch (ArgumentOutOfRangeException) { return default; }
    }
}
