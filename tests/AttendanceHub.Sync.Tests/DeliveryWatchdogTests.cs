using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Host;
using AttendanceHub.Sync.Persistence;
using AttendanceHub.Sync.Persistence.Sqlite;
using AttendanceHub.Sync.Upload;
using Microsoft.Extensions.Logging;
using Xunit;

namespace AttendanceHub.Sync.Tests;

/// <summary>
/// The watchdog must raise the alarm from DATABASE state alone, with no
/// cooperation from the uploader it is checking on.
/// </summary>
public class DeliveryWatchdogTests : IAsyncLifetime
{
    /// <summary>
    /// Test logger that records every entry, so assertions can search the text actually written
    /// rather than mocking the watchdog's log calls.
    /// </summary>
    private sealed class CapturingLogger : ILogger
    {
        public readonly List<(LogLevel Level, string Text)> Entries = new();
        /// <summary>
        /// Scopes are ignored; returning null is enough because nothing here disposes or reads a
        /// scope.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null!;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
            => Entries.Add((logLevel, formatter(state, exception)));
        /// <summary>
        /// Ordinal substring match, so "UPLOAD_STALL" also matches "UPLOAD_STALL_CLEARED" at a
        /// different level; callers tell them apart by level.
        /// </summary>
        public bool Has(LogLevel level, string fragment)
            => Entries.Any(e => e.Level == level && e.Text.Contains(fragment, StringComparison.Ordinal));
    }

    private string _dbPath = null!;
    private SQLiteSyncStore _store = null!;
    private const string Device = "watch-dev";

    public async Task InitializeAsync()
    {
        // A fresh directory and file per test instance, so tests never share outbox state and can
        // run in parallel.
        _dbPath = Path.Combine(Path.GetTempPath(), "ahub-watchdog", Guid.NewGuid().ToString("N") + ".db");
        Directory.CreateDirectory(Path.GetDirectoryName(_dbPath)!);
        _store = new SQLiteSyncStore(_dbPath);
        await _store.InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        await _store.DisposeAsync();
        // Cleanup is best effort; a locked or missing file must not fail a test that already
        // passed.
        try { File.Delete(_dbPath); } catch { }
    }

    private async Task SeedAsync(int count, int startSecond)
    {
        for (var i = 0; i < count; i++)
        {
            // Each punch gets its own second, so identities never collide and every upsert adds a
            // row. Seconds run to 35 at most here, within the 0-59 the constructor accepts.
            var occurredAt = new DateTimeOffset(2026, 9, 23, 8, 0, startSecond + i, TimeSpan.Zero);
            var punch = new NormalizedPunch(
                new PunchIdentity(Device, $"pin-{startSecond}-{i}", occurredAt),
                PunchSource.VerInOutCom, 0, 1, 0, false, 1, "SSR",
                DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1, PunchTimeStatus.Parsed,
                2026, 9, 23, 8, 0, startSecond + i);
            await _store.UpsertPunchAsync(punch);
        }
    }

    private static IReadOnlyList<string> Devices() => new[] { Device };

    /// <summary>
    /// A successful upload, simulated exactly as the store sees one:
    /// claim every pending row, then mark each Sent.
    /// </summary>
    private async Task DrainAsync()
    {
        var now = DateTimeOffset.UtcNow;
        // Upper bound on batches, so a store that keeps handing back the same rows fails the test
        // instead of hanging it.
        for (var guard = 0; guard < 1000; guard++)
        {
            // Claims up to 200 rows with a 5-minute lease. Each claimed row is marked Sent before
            // the next claim, so the loop ends once nothing is pending.
            var batch = await _store.ClaimPendingBatchAsync(Device, 200, TimeSpan.FromMinutes(5), now);
            if (batch.Count == 0) return;
            foreach (var record in batch)
                await _store.SetUploadStateAsync(record.LocalId, OutboxUploadState.Sent);
        }
        Assert.Fail("drain never emptied the outbox — outbox state machine is stuck");
    }

    // ---------------------------------------------------------------
    // Outbox grows, Sent stays 0: the watchdog must alarm.
    // ---------------------------------------------------------------
    [Fact]
    public async Task Growing_Backlog_With_No_Delivery_Raises_Upload_Stall()
    {
        var log = new CapturingLogger();
        await using var watchdog = new DeliveryWatchdog(_store, Devices, log);

        // Backlog grows every sample window; nothing is ever marked Sent.
        var second = 0;
        // Twelve windows of three rows: the backlog rises 3, 6, ... 36 with Sent at 0 throughout,
        // which is the growth the watchdog is expected to call a stall.
        for (var window = 0; window < 12; window++)
        {
            await SeedAsync(3, second);
            second += 3;
            // One sample per window, so every sample sees a larger backlog than the one before.
            await watchdog.SampleAsync();
        }

        Assert.True(log.Has(LogLevel.Warning, "UPLOAD_STALL"),
            "a backlog that grows every sample with nothing delivered must raise " +
            "UPLOAD_STALL. Captured: " + string.Join(" | ",
                log.Entries.Select(e => e.Level + ":" + e.Text)));
    }

    /// <summary>
    /// Counterpart to the growth test: the alarm must be tied to growth, not to a backlog being
    /// non-zero.
    /// </summary>
    [Fact]
    public async Task Constant_Backlog_Never_Alarms()
    {
        // 27 rows that are simply there and not moving. The watchdog must not
        // guess; there is no data to base that on.
        var log = new CapturingLogger();
        await using var watchdog = new DeliveryWatchdog(_store, Devices, log);
        await SeedAsync(27, 0);
        // Forty samples of the same 27 rows; no number of repeats of a flat backlog may raise the
        // alarm.
        for (var i = 0; i < 40; i++) await watchdog.SampleAsync();

        Assert.False(log.Has(LogLevel.Warning, "UPLOAD_STALL"),
            "a fixed backlog is not a stall; only growth is. Alarmed on: " +
            string.Join(" | ", log.Entries.Where(e => e.Level == LogLevel.Warning).Select(e => e.Text)));
    }

    [Fact]
    public async Task Draining_Backlog_Clears_The_Alarm()
    {
        var log = new CapturingLogger();
        await using var watchdog = new DeliveryWatchdog(_store, Devices, log);

        var second = 0;
        for (var window = 0; window < 12; window++)
        {
            await SeedAsync(2, second);
            second += 2;
            await watchdog.SampleAsync();
        }
        // Clearing can only be tested after a stall has fired, so this is checked before draining.
        Assert.True(log.Has(LogLevel.Warning, "UPLOAD_STALL"), "precondition: stall must have fired");

        // Delivery resumes fully.
        await DrainAsync();
        // Several samples after the drain give the watchdog time to see the emptied outbox before
        // clearing is checked.
        for (var i = 0; i < 12; i++) await watchdog.SampleAsync();

        // Clearing is reported at Information level, separate from the Warning that raised the
        // stall.
        Assert.True(log.Has(LogLevel.Information, "UPLOAD_STALL_CLEARED"),
            "clearing must be reported so an operator knows the incident ended. Captured: "
            + string.Join(" | ", log.Entries.Select(e => e.Level + ":" + e.Text)));
    }

    // ---------------------------------------------------------------
    // Retry backlog must alarm too.
    // ---------------------------------------------------------------

    /// <summary>
    /// Claim every pending row and mark it Retry — delivery genuinely tried,
    /// genuinely failed, endpoint refused.
    /// </summary>
    private async Task FailDeliveryAsync()
    {
        // Rows are claimed and then parked in Retry, so the Pending count stays low while
        // undelivered work keeps growing.
        var batch = await _store.ClaimPendingBatchAsync(Device, 200, TimeSpan.FromMinutes(5), DateTimeOffset.UtcNow);
        foreach (var record in batch)
            await _store.SetUploadStateAsync(record.LocalId, OutboxUploadState.Retry);
    }

    [Fact]
    public async Task Backlog_Stuck_In_Retry_Still_Alarms()
    {
        // Outbox climbing, and the uploader has at least TRIED — every row
        // parked in Retry, endpoint refusing. A watchdog counting only Pending
        // would call this a successfully draining outbox.
        var log = new CapturingLogger();
        await using var watchdog = new DeliveryWatchdog(_store, Devices, log);

        var second = 0;
        for (var window = 0; window < 12; window++)
        {
            await SeedAsync(3, second);
            second += 3;
            // Rows go to Retry before sampling, so at sample time the new rows are already out of
            // Pending.
            await FailDeliveryAsync();               // Retry, every window, forever
            await watchdog.SampleAsync();
        }

        Assert.True(log.Has(LogLevel.Warning, "UPLOAD_STALL"),
            "rows parked in Retry are undelivered work and must alarm; a watchdog " +
            "counting only Pending would report a draining backlog while attendance " +
            "piled up. Captured: " + string.Join(" | ",
                log.Entries.Select(e => e.Level + ":" + e.Text)));
        // Beyond raising the stall, the warning must tag it as Retry-dominated.
        Assert.True(log.Has(LogLevel.Warning, "RETRY_DOMINATED"),
            "a Retry-dominated stall must name its own shape, so the operator can " +
            "tell 'endpoint refused' from 'uploader not running' without opening the database.");
    }

    [Fact]
    public void Watchdog_Has_No_Com_Dependency()
    {
        // A wedged COM object can freeze its own caller. The watchdog must
        // depend only on the store and the logger.
        foreach (var method in typeof(DeliveryWatchdog).GetMethods()
                     .Where(m => m.DeclaringType == typeof(DeliveryWatchdog)))
        {
            // Checks public method signatures by name only. A COM type reached through a field or
            // private member would not be caught here.
            Assert.DoesNotContain("ZkCom", method.ToString() ?? "", StringComparison.OrdinalIgnoreCase);
            Assert.DoesNotContain("ComSession", method.ToString() ?? "", StringComparison.OrdinalIgnoreCase);
        }
    }
}
