namespace AttendanceHub.Sync.Reconciliation;

public record WatermarkState(
    string DeviceId, DateTimeOffset LastProcessed, DateTimeOffset LastEventMachineTime,
    TimeSpan ManualOverlap, TimeSpan SafetyMargin, DateTimeOffset ComputedNextWindowStart);

public record WatermarkPlan(WatermarkState State, IReadOnlyList<string>? Rules, IReadOnlyList<string> OpenQuestions);

/// <summary>Designs the read-session watermark for a device from what a probe saw.</summary>
public static class ReadApiProbeService
{
    public static WatermarkPlan DesignWatermark(string deviceId, DateTimeOffset lastProcessed,
        DateTimeOffset lastEventMachineTime, TimeSpan manualOverlap, TimeSpan safetyMargin)
    {
        // The earlier of the two, so the window covers whichever clock lags. For example, 10:05
        // and 10:00 with a 10 min overlap start the window at 09:50.
        var anchor = lastProcessed < lastEventMachineTime ? lastProcessed : lastEventMachineTime;
        var next = anchor - manualOverlap;
        var state = new WatermarkState(deviceId, lastProcessed, lastEventMachineTime, manualOverlap, safetyMargin, next);
        var rules = new List<string>
        {
            $"Next window starts at {next:O}: the overlap of {manualOverlap} before the earlier of last processed and last event machine time.",
            $"Rows stamped later than now + {safetyMargin} are held as future and never move the watermark.",
            "Only a complete read (Success, TrueEmpty, TrueNoRows) may move the watermark; a failed read never does.",
        };
        var questions = new List<string>
        {
            $"Does the terminal clock of {deviceId} drift by more than the safety margin of {safetyMargin}?",
        };
        var gap = lastProcessed - lastEventMachineTime;
        // Duration makes the check symmetric: a 15 min gap either way, with a 10 min overlap, adds
        // the question.
        if (gap.Duration() > manualOverlap)
            questions.Add($"Last processed and the last event machine time differ by {gap}, more than the overlap: which clock is off?");
        return new WatermarkPlan(state, rules, questions);
    }
}
