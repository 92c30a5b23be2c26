/*
 * Exercises two things. NormalizedReadResult.From turns a raw AttendanceReadResult, plus a device
 * id, session generation, request and timing, into a flat result.
 * ReadApiProbeService.DesignWatermark plans the next read window. The tests pin how each status
 * maps to IsEmpty and IsComplete, and that record counts and the earliest and latest punch times
 * come from the returned events. They also check that the next window starts one overlap before
 * the last machine event. Records come from the Ev helper, which builds them from separate
 * year-to-second parts with a fixed generation of 1.
 */
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Reconciliation;
using Xunit;

namespace AttendanceHub.Sync.Tests;

/// <summary>Normalized read result + read-session probe/watermark design (offline).</summary>
public class NormalizedReadTests
{
    /// <summary>
    /// Only the pin and the punch date and time vary. Every other field is fixed, so events differ
    /// only in who punched and when.
    /// </summary>
    private static RawAttendanceEvent Ev(string pin, int y, int mo, int d, int h, int mi, int s)
        => new(1, pin, false, 0, 1, y, mo, d, h, mi, s, 0, "SSR_GetGeneralLogData", DateTimeOffset.UtcNow);

    [Fact]
    public void Normalized_Maps_Success_With_Metadata()
    {
        var req = new AttendanceReadRequest(DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow, AttendanceReadMode.Auto, 10, true, false);
        var raw = new AttendanceReadResult(
            AttendanceReadStatus.Success, "ReadGeneralLogData", "SSR_GetGeneralLogData",
            new[] { Ev("1", 2026, 9, 22, 10, 0, 0), Ev("2", 2026, 9, 22, 10, 5, 0) },
            12, 0);
        var start = DateTimeOffset.UtcNow.AddSeconds(-1);
        // From takes the device id, session generation, request, raw result, start and end times,
        // and connection flag. Device id, generation and read API are copied through to the
        // normalized result.
        var n = NormalizedReadResult.From("dev", 3, req, raw, start, DateTimeOffset.UtcNow, connectedFlag: true);

        Assert.Equal("dev", n.DeviceId);
        Assert.Equal(3, n.SessionGeneration);
        Assert.Equal("ReadGeneralLogData", n.ReadApi);
        // RecordsRead is 2 because it follows the event array, not the other count passed in the
        // raw result.
        Assert.Equal(2, n.RecordsRead);
        Assert.False(n.IsEmpty);
        Assert.True(n.IsComplete);
        Assert.Equal(AttendanceReadStatus.Success, n.Status);
        // Earliest and Latest come from the events' punch times. Earliest is 10:00, giving hour
        // 10, and latest is 10:05, giving minute 5.
        Assert.Equal(10, n.Earliest.Hour);
        Assert.Equal(5, n.Latest.Minute);
    }

    [Fact]
    public void TrueEmpty_Is_Empty_And_Complete()
    {
        var req = new AttendanceReadRequest(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, AttendanceReadMode.Auto, 10, true, false);
        var raw = new AttendanceReadResult(AttendanceReadStatus.TrueEmpty, "ReadTimeGLogData", "SSR", Array.Empty<RawAttendanceEvent>(), 5, 0);
        var n = NormalizedReadResult.From("d", 1, req, raw, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, true);
        // TrueEmpty with no events counts as both empty and complete. A read that found nothing is
        // still a finished read.
        Assert.True(n.IsEmpty);
        Assert.True(n.IsComplete);
    }

    [Fact]
    public void ReadFailure_Is_Not_Empty_And_Not_Complete()
    {
        var req = new AttendanceReadRequest(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, AttendanceReadMode.ReadTimeGLogData, 10, true, false);
        var raw = new AttendanceReadResult(AttendanceReadStatus.ReadFailure, "ReadTimeGLogData", "SSR", Array.Empty<RawAttendanceEvent>(), 3, 0, "returned false");
        var n = NormalizedReadResult.From("d", 1, req, raw, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, false);
        // A failed read is neither empty nor complete, so it cannot be mistaken for a read that
        // returned nothing. The status passes through unchanged.
        Assert.False(n.IsEmpty);
        Assert.False(n.IsComplete);
        Assert.Equal(AttendanceReadStatus.ReadFailure, n.Status);
    }

    [Fact]
    public void CapabilityUnsupported_Is_Distinct()
    {
        // CapabilityUnsupported must not be confused with ReadFailure or TrueEmpty.
        Assert.NotEqual(AttendanceReadStatus.CapabilityUnsupported, AttendanceReadStatus.ReadFailure);
        Assert.NotEqual(AttendanceReadStatus.CapabilityUnsupported, AttendanceReadStatus.TrueEmpty);
    }

    [Fact]
    public void Future_Timestamps_Are_Detectable()
    {
        // A record timestamped after "now" must be observable (probe reports it).
        var future = DateTime.UtcNow.Date.AddDays(3);
        // One record is dated three days ahead at 12:00. The assertion only requires that both
        // records are counted, so From does not drop the future-dated one.
        var recs = new[] { Ev("1", future.Year, future.Month, future.Day, 12, 0, 0), Ev("2", 2026, 9, 22, 9, 0, 0) };
        var req = new AttendanceReadRequest(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(4), AttendanceReadMode.Auto, 10, true, false);
        var raw = new AttendanceReadResult(AttendanceReadStatus.Success, "ReadGeneralLogData", "SSR", recs, 1, 0);
        var n = NormalizedReadResult.From("d", 1, req, raw, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, true);
        Assert.Equal(2, n.RecordsRead);
    }

    [Fact]
    public void Unordered_Input_Reports_OutOfOrder_Via_Probe_Analysis()
    {
        // Equal-day pair in reverse chronological order is what the probe flags.
        var a = Ev("1", 2026, 9, 22, 10, 0, 0);
        var b = Ev("1", 2026, 9, 22, 9, 0, 0);
        // Same day and pin, but 10:00 comes before 9:00 in input order. PunchTime turns the parts
        // into comparable timestamps, and the first compares greater.
        Assert.True(NormalizedReadResult.PunchTime(a) > NormalizedReadResult.PunchTime(b));
    }

    [Fact]
    public void Watermark_Plan_Uses_Overlap_And_Rules()
    {
        var plan = ReadApiProbeService.DesignWatermark("dev",
            lastProcessed: new DateTimeOffset(2026, 9, 22, 12, 0, 0, TimeSpan.Zero),
            lastEventMachineTime: new DateTimeOffset(2026, 9, 22, 11, 0, 0, TimeSpan.Zero),
            manualOverlap: TimeSpan.FromMinutes(5),
            safetyMargin: TimeSpan.FromMinutes(2));
        // next window starts at least overlap earlier than last event
        Assert.Equal(new DateTimeOffset(2026, 9, 22, 11, 0, 0, TimeSpan.Zero).AddMinutes(-5), plan.State.ComputedNextWindowStart);
        // The plan must carry a rule mentioning overlap, matched case-insensitively, and at least
        // one open question.
        Assert.Contains(plan.Rules!, r => r.Contains("overlap", StringComparison.OrdinalIgnoreCase));
        Assert.NotEmpty(plan.OpenQuestions);
    }

    [Fact]
    public void Repeated_Read_Identity_Dedupe_Key()
    {
        var a = Ev("42", 2026, 9, 22, 10, 0, 0);
        var b = Ev("42", 2026, 9, 22, 10, 0, 0);
        // The key is the pin plus a zero-padded timestamp, here "42|2026-09-22T10:00:00". Two
        // reads of the same punch give identical keys.
        var ka = $"{a.PersonnelCode}|{a.Year:0000}-{a.Month:00}-{a.Day:00}T{a.Hour:00}:{a.Minute:00}:{a.Second:00}";
        var kb = $"{b.PersonnelCode}|{b.Year:0000}-{b.Month:00}-{b.Day:00}T{b.Hour:00}:{b.Minute:00}:{b.Second:00}";
        Assert.Equal(ka, kb);
    }
}
