using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AttendanceHub.Sync.Com;
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Host;
using AttendanceHub.Sync.Ingestion;
using AttendanceHub.Sync.Persistence;
using AttendanceHub.Sync.Persistence.Sqlite;
using AttendanceHub.Sync.Upload;
using AttendanceHub.Sync.Workers;
using Xunit;

namespace AttendanceHub.Sync.Tests;

/// <summary>
/// Upload activation only: the repository config keeps upload disabled; with enabled=true
/// a pending SQLite record becomes Sending then Sent through a fake API
/// backend; with the backend unavailable the record returns to Retry without stopping ingestion.
///
/// No reference to the proprietary COM object or hardware anywhere in these tests;
/// only local synthetic fixture PINs are used.
/// </summary>
public class HostUploadActivationTests : IAsyncLifetime
{
    private string _dbPath = null!;
    private SQLiteSyncStore _store = null!;

    public async Task InitializeAsync()
    {
        // Each test gets its own database file under a fresh GUID name, so parallel tests never
        // share rows.
        _dbPath = Path.Combine(Path.GetTempPath(), "ahub-activation", Guid.NewGuid().ToString("N") + ".db");
        Directory.CreateDirectory(Path.GetDirectoryName(_dbPath)!);
        _store = new SQLiteSyncStore(_dbPath);
        // The schema must exist before any upsert or stats call in the tests.
        await _store.InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        await _store.DisposeAsync();
        // Deletes only this test's file, since other tests and runs share the directory; failures
        // are swallowed.
        try { File.Delete(_dbPath); } catch { }
    }

    private static NormalizedPunch Punch(string pin, int hour, string device = "act-dev")
    {
        var at = new DateTimeOffset(2026, 9, 23, hour, 0, 0, TimeSpan.Zero);
        return new NormalizedPunch(
            new PunchIdentity(device, pin, at), PunchSource.RealTime, 0, 1, 0, false, 1,
            "SSR", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1, PunchTimeStatus.Trusted,
            2026, 9, 23, hour, 0, 0);
    }

    // =======================================================================
    // UploadConfig.ParseFromFile + enabled false default
    // Proof: repo config/phase1.device.json must have enabled false; enabled true activation parameters correct.
    // =======================================================================


    private static string FindRepoConfig()
    {
        // Locate /config by walking up from the compiled output directory
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent!)
        {
            // Walks from the build output toward the drive root, so the test finds the checked-in
            // config wherever the build output sits.
            var candidate = Path.Combine(d.FullName, "config", "phase1.device.json");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // Reached only when no ancestor holds the file; the test then fails instead of silently
        // passing on a null result.
        throw new FileNotFoundException("config/phase1.device.json not found above " + AppContext.BaseDirectory);
    }

    [Fact]
    public void Upload_Repo_Config_Is_Disabled_By_Default()
    {
        var cfg = UploadRuntime.ParseFromFile(FindRepoConfig());
        // A null result is how the parser signals that upload is disabled, so the checked-in
        // config must keep upload off.
        Assert.Null(cfg);
    }

    [Fact]
    public void Upload_Enabled_Config_Parses_Exact_Activation_Fields()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ahub-activation");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, @"
{
  ""upload"": {
    ""enabled"": true,
    ""baseAddress"": ""http://localhost/AttendanceHub/public"",
    ""batchPath"": ""/api/v1/sync/punches"",
    ""apiToken"": ""unit-only-token"",
    ""timeoutSeconds"": 30,
    ""batchSize"": 200,
    ""maxConcurrency"": 1,
    ""pollingIntervalMs"": 15000
  }
}");
        try
        {
            var cfg = UploadRuntime.ParseFromFile(path);
            Assert.NotNull(cfg);
            Assert.Equal("http://localhost/AttendanceHub/public", cfg!.BaseAddress.AbsoluteUri);
            Assert.Equal("/api/v1/sync/punches", cfg.BatchPath);
            // The integer cast truncates, so a fractional timeout would still pass if its whole
            // seconds are 30.
            Assert.Equal(30, (int)cfg.Timeout.TotalSeconds);
            Assert.Equal(200, cfg.BatchSize);
            Assert.Equal(1, cfg.MaxConcurrency);
            Assert.Equal(15000, cfg.PollingIntervalMs);
            Assert.Equal("unit-only-token", cfg.ApiToken);
        }
        finally
        {
            try { File.Delete(path); } catch { }
        }
    }

    // =======================================================================
    // enabled=true: pending → Sending → Sent end to end (UploadRuntime + fake backend)
    // Proof: mid-flight observation of Sending; after later updates, Pending=0, Sent=1, Dlq=0;
    // duplicates accepted as success.
    // =======================================================================

    /// <summary>
    /// Loopback backend able to observe whether SQLite rows are in Sending while post(..) executes. SQLite cache only;
    /// no real network, no secure link, no proprietary COM call.
    /// </summary>
    private sealed class CheckingBackend : IUploadApiClient
    {
        private readonly ISyncStore _store;
        public bool SawSendingWithPendingZero;
        public int Commits;
        public FailureClass? ForceFailure { get; set; }
        private readonly HashSet<string> _seen = new(StringComparer.Ordinal);

        public CheckingBackend(ISyncStore store) => _store = store;

        public async Task<UploadHttpResult> UploadBatchAsync(
            string batchId, IReadOnlyList<UploadRecord> records,
            CancellationToken ct = default)
        {
            // A forced failure returns before any stats are read or acks built, so nothing counts
            // as committed.
            if (ForceFailure.HasValue)
            {
                return new UploadHttpResult(false, 0, null, ForceFailure.Value, "simulated_unavailable");
            }

            // Stats are read while the upload call is still in progress, so this sees the store
            // state mid-flight.
            var stats = await _store.GetUploadStatsAsync(records[0].Identity.DeviceId, ct);
            // Sending with nothing left Pending proves the runtime claimed the rows before calling
            // the backend.
            if (stats.Sending >= 1 && stats.Pending == 0)
            {
                SawSendingWithPendingZero = true;
            }

            var acks = new List<RecordAck>();
            foreach (var r in records)
            {
                // HashSet.Add returns false for a key already seen, so a resend is acknowledged as
                // Duplicate and not counted again.
                if (_seen.Add(r.Identity.Key))
                {
                    Commits++;
                    acks.Add(new RecordAck(r.Identity, RecordOutcome.Accepted, null, Guid.NewGuid().ToString("N"),
                        DateTimeOffset.UtcNow));
                }
                else
                {
                    acks.Add(new RecordAck(r.Identity, RecordOutcome.Duplicate, null, null, DateTimeOffset.UtcNow));
                }
            }

            var body = new BatchAck(batchId, DateTimeOffset.UtcNow, acks);
            // A duplicate still arrives inside a successful 200 response; only the per-record
            // outcome differs.
            return new UploadHttpResult(true, 200, body, FailureClass.None, null);
        }
    }

    [Fact]
    public async Task Pending_Sending_Sent_End_To_End_Through_UploadRuntime()
    {
        // One punch gives exactly one Pending row, which the counts below depend on.
        await _store.UpsertPunchAsync(Punch("A", 9, "act-dev"));
        var before = await _store.GetUploadStatsAsync("act-dev");
        Assert.Equal(1, before.Pending);

        var backend = new CheckingBackend(_store);
        await using var runtime = new UploadRuntime(_store, backend);

        // enabled=true + success → rows pass through Sending
        var result = await runtime.RunOnceAsync("act-dev", limit: 100);
        Assert.True(backend.SawSendingWithPendingZero, "rows must pass through Sending mid-flight");
        Assert.Equal(1, result.TotalSuccess);

        var after = await _store.GetUploadStatsAsync("act-dev");
        Assert.Equal(0, after.Pending);
        Assert.Equal(1, after.Sent);
        Assert.Equal(0, after.Dlq);

        // duplicate: mark the same punch back to Pending; acknowledgement duplicate keeps
        // Sent=1, and the backend commit count remains 1.
        var records = await _store.ListPunchesAsync("act-dev", 100);
        // Forces a resend of a row the backend already holds, to check the duplicate path.
        await _store.SetUploadStateAsync(records[0].LocalId, OutboxUploadState.Pending);
        var result2 = await runtime.RunOnceAsync("act-dev", limit: 100);
        Assert.Equal(1, result2.TotalSuccess); // duplicate reported as success acknowledgement (duplicates as-is)
        // The backend committed only the first send; the resend added no commit.
        Assert.Equal(1, backend.Commits); // still only committed 1 time

        var stats2 = await _store.GetUploadStatsAsync("act-dev");
        Assert.Equal(1, stats2.Sent);
    }

    [Fact]
    public async Task Http_Unavailable_Returns_To_Retry_Without_Throwing()
    {
        await _store.UpsertPunchAsync(Punch("B", 10, "act-dev"));
        var backend = new CheckingBackend(_store) { ForceFailure = FailureClass.HttpUnavailable };
        await using var runtime = new UploadRuntime(_store, backend);

        var result = await runtime.RunOnceAsync("act-dev", limit: 100);
        // An unavailable backend is reported as a retry in the result rather than thrown.
        Assert.Equal(1, result.TotalRetry);

        var stats = await _store.GetUploadStatsAsync("act-dev");
        // The row leaves Pending for Retry and never reaches the dead-letter queue after one
        // outage.
        Assert.Equal(0, stats.Pending);
        Assert.Equal(1, stats.Retry);
        Assert.Equal(0, stats.Sent);
        Assert.Equal(0, stats.Dlq);
    }

    // =======================================================================
    // Uploader failure MUST NOT stop acquisition (by construction + behavioral):
    // UploadRuntime/UploadWorker have no COM dependency; failed uploads do not recreate sessions.
    // Proof: (1) reflection confirms UploadRuntime/UploadWorker constructors take no IZkComSession / ComSession / COM host; (2) behaviorally, when
    // Laravel is unavailable, DeviceWorker reads still advance with no reconnect.
    // =======================================================================

    [Fact]
    public async Task Uploader_Failure_Never_Stops_Acquisition_And_Has_No_COM_Dependency()
    {
        // (1) by construction: both upload components do not reference the COM object type
        var types = new[] { typeof(UploadRuntime), typeof(UploadWorker) };
        foreach (var t in types)
        {
            foreach (var ctor in t.GetConstructors())
            {
                // Checks constructor parameters only: no session interface, concrete session, or
                // class whose name contains the COM type name.
                Assert.DoesNotContain(ctor.GetParameters(), p =>
                    typeof(IZkComSession).IsAssignableFrom(p.ParameterType) ||
                    typeof(ComSession).IsAssignableFrom(p.ParameterType) ||
                    (p.ParameterType.IsClass && p.ParameterType.Name.Contains("CZKEM")));
            }
        }

        // (2) behavioral: DeviceWorker runs normally when Laravel (backend) is unavailable.
        await _store.UpsertPunchAsync(Punch("AC", 11, "act-acq"));

        // Separate scripted live and read sessions let reconnects be counted for each one.
        var live = new DeviceWorkerTests.ScriptedSession("act:live");
        var read = new DeviceWorkerTests.ScriptedSession("act:read");
        await using var worker = new DeviceWorker(
            live, read, DeviceWorkerTests.Config("act-acq", 120, 0, 50, true));

        // the upload runtime is independent of the device worker; the device worker starts regardless of Laravel state.
        await using var runtime = new UploadRuntime(_store, new CheckingBackend(_store) { ForceFailure = FailureClass.HttpUnavailable });

        using var cts = new CancellationTokenSource();

        // This test deliberately does not call TryReconnectAsync.
        await worker.StartAsync();

        // Short 10 ms interval so retries pile up while the worker reads; the token ends the loop
        // in finally.
        var uploadTask = Task.Run(() => runtime.RunAsync("act-acq", intervalMs: 10, limit: 100, cts.Token));

        try
        {
            await DeviceWorkerTests.WaitUntil(() => worker.Health.ReadsCompleted >= 1, timeoutMs: 5000);
            await DeviceWorkerTests.WaitUntil(async () =>
            {
                var stats = await _store.GetUploadStatsAsync("act-acq");
                return stats.Retry >= 1;
            }, timeoutMs: 5000);

            // acquisition still normal and without reconnect (uploader failure ≠ COM session failure)
            Assert.True(worker.Health.ReadsCompleted >= 1, "reads must continue while Laravel is down");
            // Zero recreations and generation 1 mean upload failures never caused a session
            // rebuild.
            Assert.Equal(0, live.RecreateCount);
            Assert.Equal(0, read.RecreateCount);
            Assert.Equal(1, live.Generation);
            Assert.Equal(1, read.Generation);
        }
        finally
        {
            cts.Cancel();
            // Waits a bounded time for the loop to stop; cancellation exceptions are expected and
            // ignored.
            try { await uploadTask.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
        }
    }
}
