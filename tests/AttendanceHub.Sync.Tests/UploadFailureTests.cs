/*
 * Runs UploadWorker and HttpUploadApiClient over a real SQLite outbox and a handler whose reply is
 * built from the request body. UploadAsync seeds punches, calls the client once directly to
 * capture its raw result, then runs one worker pass, so each reply function serves at least two
 * requests. The tests check how failures are classified and which upload state each row ends in.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Persistence.Sqlite;
using AttendanceHub.Sync.Upload;
using Xunit;

namespace AttendanceHub.Sync.Tests;

/// <summary>How the HTTP client's failures and partial replies land in the outbox.</summary>
public class UploadFailureTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own database file, deleted
    /// in DisposeAsync with any error ignored.
    /// </summary>
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), "ahub-upload-failure", Guid.NewGuid().ToString("N") + ".db");
    private SQLiteSyncStore _store = null!;

    public async Task InitializeAsync()
    {
        _store = new SQLiteSyncStore(_dbPath);
        await _store.InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        await _store.DisposeAsync();
        try { File.Delete(_dbPath); } catch { }
    }

    private sealed class Handler(Func<string, HttpResponseMessage> reply) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => reply(await request.Content!.ReadAsStringAsync(ct));
    }

    private async Task<(UploadRunResult Run, UploadHttpResult Http)> UploadAsync(Func<string, HttpResponseMessage> reply, params string[] pins)
    {
        foreach (var pin in pins)
        {
            // Each pin's time is offset by its position: pins A, B, C, D get 08:00, 08:01, 08:02
            // and 08:03; IndexOf finds the first match, so repeated pins would share a time.
            var t = new DateTimeOffset(2026, 12, 14, 8, 0, 0, TimeSpan.Zero).AddMinutes(Array.IndexOf(pins, pin));
            await _store.UpsertPunchAsync(new NormalizedPunch(new PunchIdentity("dev", pin, t), PunchSource.LiveRealtime, 1, 0, 1, false, 0,
                "OnAttTransactionEx", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1, PunchTimeStatus.Normal, t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second));
        }
        var client = new HttpUploadApiClient(new HttpClient(new Handler(reply)),
            new UploadClientOptions { BaseAddress = new Uri("http://backend.test/app"), ApiToken = "t" });
        var rows = await _store.ListPunchesAsync("dev");
        // This direct call only produces the HTTP result returned to the test; the row states
        // asserted afterwards come from the worker pass on the next line.
        var http = await client.UploadBatchAsync("probe", rows.Select(r => new UploadRecord(r.LocalId, r.Identity)).ToList());
        return (await new UploadWorker(_store, client, RetryPolicy.Default).RunOnceAsync(["dev"], 100), http);
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, FailureClass.AuthExpired)]
    [InlineData(HttpStatusCode.TooManyRequests, FailureClass.Throttled)]
    [InlineData(HttpStatusCode.UnprocessableEntity, FailureClass.PermanentValidation)]
    [InlineData(HttpStatusCode.BadGateway, FailureClass.TransientServer)]
    public async Task An_Http_Failure_Is_Classified_And_Leaves_The_Rows_To_Retry(HttpStatusCode status, FailureClass expected)
    {
        var (run, http) = await UploadAsync(_ => new HttpResponseMessage(status), "1");
        // Every status here still counts as a response and keeps its code: 401 is AuthExpired, 429
        // Throttled, 422 PermanentValidation, 502 TransientServer, and none carries an Ack.
        Assert.Equal((true, (int)status, expected), (http.Responded, http.StatusCode, http.Failure));
        Assert.Null(http.Ack);
        Assert.Equal(1, run.TotalRetry);
        // Even the 422 case leaves the row in Retry rather than Dlq when the whole request fails.
        Assert.Equal("Retry", (await _store.ListPunchesAsync("dev"))[0].UploadState);
    }

    [Fact]
    public async Task No_Answer_At_All_Is_Unavailable_Or_A_Timeout()
    {
        // An exception before any response means Responded is false and StatusCode is 0, and a
        // refused connection is classed HttpUnavailable.
        var (refusedRun, refused) = await UploadAsync(_ => throw new HttpRequestException("connection refused"), "1");
        Assert.Equal((false, 0, FailureClass.HttpUnavailable), (refused.Responded, refused.StatusCode, refused.Failure));
        Assert.Equal(1, refusedRun.TotalRetry);

        // The row goes back to Pending so the second pass, which seeds no new pins, sends the same
        // row again.
        await _store.SetUploadStateAsync((await _store.ListPunchesAsync("dev"))[0].LocalId, Persistence.OutboxUploadState.Pending);
        // A cancelled request is classed TransientNetwork instead of HttpUnavailable.
        var (_, timedOut) = await UploadAsync(_ => throw new TaskCanceledException("timed out"));
        Assert.Equal((false, FailureClass.TransientNetwork), (timedOut.Responded, timedOut.Failure));
    }

    [Fact]
    public async Task Each_Record_Takes_Its_Own_Ack_And_An_Unmentioned_One_Retries()
    {
        // Answers by position in the request: record 0 accepted, record 1 rejected as "busy",
        // which is the only retryable reason, record 2 rejected as "unknown_personnel", and record
        // 3 never named. This relies on records going out in the order A, B, C, D.
        static HttpResponseMessage Reply(string body)
        {
            var records = JsonDocument.Parse(body).RootElement.GetProperty("records").EnumerateArray().ToList();
            object Echo(JsonElement r, object extra) => new Dictionary<string, object?>
            {
                ["device_id"] = r.GetProperty("device_id").GetString(), ["personnel_code"] = r.GetProperty("personnel_code").GetString(),
                ["punch_time"] = r.GetProperty("punch_time").GetString(), ["reason"] = extra, ["retryable"] = extra is "busy",
            };
            var reply = new { batch_id = "b", accepted = new[] { Echo(records[0], "") }, already_exists = Array.Empty<object>(),
                rejected = new[] { Echo(records[1], "busy"), Echo(records[2], "unknown_personnel") } };
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(reply), Encoding.UTF8, "application/json") };
        }

        var (run, _) = await UploadAsync(Reply, "A", "B", "C", "D");
        var states = (await _store.ListPunchesAsync("dev")).ToDictionary(r => r.Identity.PersonnelCode, r => r.UploadState);
        Assert.Equal("Sent", states["A"]);
        Assert.Equal("Retry", states["B"]);   // rejected, retryable
        Assert.Equal("Dlq", states["C"]);     // rejected for good
        Assert.Equal("Retry", states["D"]);   // the reply never mentions it
        // A is sent; B and D retry; C goes to the dead-letter state, giving totals of 1, 2 and 1.
        Assert.Equal((1, 2, 1), (run.TotalSuccess, run.TotalRetry, run.TotalDlq));
    }
}
