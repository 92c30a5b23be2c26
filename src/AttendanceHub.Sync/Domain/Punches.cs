using AttendanceHub.Sync.Persistence;
using AttendanceHub.Sync.Reconciliation;

namespace AttendanceHub.Sync.Domain;

/// <summary>
/// One attendance row as the terminal gives it. Date and time are the terminal's wall clock.
/// For a live event the first field carries the generation of the session that raised it.
/// </summary>
public record RawAttendanceEvent(
    int MachineNumber, string Pin, bool VerifyModeIsCode, int VerifyCode, int Workcode,
    int Year, int Month, int Day, int Hour, int Minute, int Second,
    int Format, string ReadMethod, DateTimeOffset ReadAtUtc)
{
    public string PersonnelCode => Pin;
}

/// <summary>What makes a punch the same punch: device, person and time, nothing else.</summary>
public record PunchIdentity(string DeviceId, string PersonnelCode, DateTimeOffset PunchTime)
{
    public string Key => string.Join('|', DeviceId, PersonnelCode, PunchTime.UtcDateTime.ToString("O"));
}

public enum PunchSource
{
    DataRecord, Reconciliation, Realtime, RealTime, LiveRealtime, VerInOutCom, Checkin, Checkout, Unknown,
}

/// <summary>
/// How a punch time stands against the clock. The two naming schemes name one rule:
/// Valid/Normal, FutureTimestamp/FutureTime and Improbable/MissingTime share their values.
/// </summary>
public enum PunchTimeStatus
{
    Valid = 0, Normal = 0,
    FutureTimestamp = 1, FutureTime = 1,
    Improbable = 2, MissingTime = 2,
    Parsed = 3, Trusted = 4, Exact = 5,
    TooOld = 6,
}

public record NormalizedPunch(
    PunchIdentity Identity, PunchSource Source, int MachineNumber, int Workcode, int VerifyCode,
    bool VerifyModeIsCode, int Format, string ReadMethod, DateTimeOffset ReadAtUtc,
    DateTimeOffset FirstSeenAtUtc, int SeenCount, PunchTimeStatus TimeStatus,
    int PunchYear, int PunchMonth, int PunchDay, int PunchHour, int PunchMinute, int PunchSecond)
{
    private static readonly DateTimeOffset Earliest = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public string PersonnelCode => Identity.PersonnelCode;
    public DateTimeOffset PunchTime => Identity.PunchTime;

    public static PunchTimeStatus ClassifyTime(DateTimeOffset punchTime, DateTimeOffset now, TimeSpan futureSkew)
        => ClassifyTime(punchTime, now, futureSkew, null);

    /// <summary>
    /// Unset or before 2000 is MissingTime; beyond now plus the skew is FutureTime; older than the
    /// retention window (RetentionPolicy.PunchRetention when none is given) is TooOld.
    /// </summary>
    public static PunchTimeStatus ClassifyTime(DateTimeOffset punchTime, DateTimeOffset now, TimeSpan futureSkew, TimeSpan? retention)
    {
        if (punchTime < Earliest) return PunchTimeStatus.MissingTime;
        if (punchTime > now + futureSkew) return PunchTimeStatus.FutureTime;
        if (punchTime < now - (retention ?? RetentionPolicy.PunchRetention)) return PunchTimeStatus.TooOld;
        return PunchTimeStatus.Normal;
    }

    /// <summary>Builds the stored form of a terminal row, classifying its time.</summary>
    public static NormalizedPunch FromRaw(string deviceId, RawAttendanceEvent raw, PunchSource source, int machineNumber,
        DateTimeOffset now, TimeSpan futureSkew, TimeSpan? retention)
    {
        var time = NormalizedReadResult.PunchTime(raw);
        return new NormalizedPunch(new PunchIdentity(deviceId, raw.PersonnelCode, time), source, machineNumber,
            raw.Workcode, raw.VerifyCode, raw.VerifyModeIsCode, raw.Format, raw.ReadMethod, raw.ReadAtUtc, now, 1,
            ClassifyTime(time, now, futureSkew, retention),
            raw.Year, raw.Month, raw.Day, raw.Hour, raw.Minute, raw.Second);
    }
}
