/*
 * Verifies that uploads can present a configured device identity to the server while local storage
 * keeps the acquisition identity. Each test gets its own temp SQLite store from InitializeAsync,
 * seeds punches through Punch, and drives UploadWorker.RunOnceAsync through HttpUploadApiClient
 * over an HttpClient backed by CaptureHandler. The handler records the last request body and
 * answers with an ack that LaravelAck builds from that body, so every entry echoes the device_id,
 * personnel_code and punch_time that were sent. Assertions then read both the captured wire JSON
 * and the store's rows and stats. The config tests parse a generated JSON file or the repository's
 * device config.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using AttendanceHub.Sync.Configuration;
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Host;
using AttendanceHub.Sync.Persistence;
using AttendanceHub.Sync.Persistence.Sqlite;
using AttendanceHub.Sync.Upload;

namespace AttendanceHub.Sync.Tests;

/// <summary>
/// 上传设备身份回归：
///   - <c>upload.deviceId</c> 可配置，未配置时为 null；
///   - 上传载荷 <c>records[].device_id</c> 使用配置的上传身份，本机 SQLite/配置保持采集身份 <c>phase1-test-01</c>；
///   - Laravel 设备反查命中注册 IP(如 172.24.30.9)，ack 回传生效。
/// </summary>
public class UploadDeviceIdentityTests : IAsyncLifetime
{
    /// <summary>
    /// Acquisition identity, used for stored punches and hard-coded in the device section of every
    /// generated config.
    /// </summary>
    private const string LocalDevice = "phase1-test-01";
    /// <summary>
    /// Upload identity the simulated server has registered; the generated config also uses it as
    /// the device ip.
    /// </summary>
    private const string LaravelDevice = "172.24.30.9";

    /// <summary>
    /// Assigned in InitializeAsync; the null-forgiving initializers only silence nullable warnings
    /// until then.
    /// </summary>
    private string _dbPath = null!;
    private SQLiteSyncStore _store = null!;

    public async Task InitializeAsync()
    {
        // A GUID file name under a shared temp subfolder gives each test its own database.
        _dbPath = Path.Combine(
            Path.GetTempPath(),
            "ahub-upload-identity",
            Guid.NewGuid().ToString("N") + ".db");
        Directory.CreateDirectory(Path.GetDirectoryName(_dbPath)!);
        // xUnit awaits InitializeAsync before each test, so the schema is ready by the time a test
        // seeds punches.
        _store = new SQLiteSyncStore(_dbPath, null, enableWal: false);
        await _store.InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        await _store.DisposeAsync();
        // Deletion errors are ignored so cleanup cannot fail a test; only the path in _dbPath is
        // removed.
        try { File.Delete(_dbPath); } catch { }
    }

    private static string FindRepoConfig()
    {
        // walk from assembly location up to find repo root containing config/phase1.device.json
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null)
        {
            var candidate = Path.Combine(dir.FullName, "config", "phase1.device.json");
            if (File.Exists(candidate)) return candidate;
            dir = dir.Parent;
        }

        throw new FileNotFoundException("config/phase1.device.json not found above " + AppContext.BaseDirectory);
    }

    /// <summary>
    /// Identity is device, pin and a UTC time on a fixed day at the given hour; the other
    /// constructor arguments are the same for every punch.
    /// </summary>
    private static NormalizedPunch Punch(string pin, int hour, string device = LocalDevice)
    {
        var serverTime = new DateTimeOffset(2026, 9, 24, hour, 0, 0, TimeSpan.Zero);
        return new NormalizedPunch(
            new PunchIdentity(device, pin, serverTime),
            PunchSource.Unknown, 0, 1, 0, false, 1, "SSR",
            DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, 1,
            PunchTimeStatus.Valid, 2026, 9, 24, hour, 0, 0);
    }

    private static string WriteTmpConfig(string? uploadDeviceId)
    {
        var path = Path.Combine(
            Path.GetTempPath(),
            "ahub-upload-identity",
            Guid.NewGuid().ToString("N") + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // With an id, a deviceId property plus trailing comma is spliced into the upload object;
        // with null the slot is empty, so the key is absent rather than null.
        var deviceIdLine = uploadDeviceId is null ? "" : "\"deviceId\": \"" + uploadDeviceId + "\",";
        // Verbatim string with doubled quotes; apart from that optional line it is identical on
        // every call, with upload enabled and a token set.
        File.WriteAllText(path, @"{
  ""device"": { ""deviceId"": ""phase1-test-01"", ""displayName"": ""t"", ""ip"": ""172.24.30.9"", ""port"": 4370, ""machineNumber"": 1, ""commKey"": 0 },
  ""sdk"": { ""commTimeoutSeconds"": 5, ""expectedSdkVersion"": ""6.3.1.45"" },
  ""session"": { ""operationTimeoutMs"": 30000, ""connectTimeoutMs"": 15000 },
  ""realtime"": { ""eventMask"": 1, ""channelCapacity"": 256 },
  ""read"": { ""mode"": ""Auto"", ""lookbackMinutes"": 1440, ""maxRecordsPerRead"": 1000000, ""failureRetryLimit"": 3, ""failureRetryBackoffMs"": 15000 },
  ""supervisor"": { ""reconnectDelayMs"": 5000, ""healthIntervalMs"": 30000, ""readIntervalMs"": 60000 },
  ""upload"": {
    ""enabled"": true,
    ""baseAddress"": ""http://localhost/AttendanceHub/public"",
    ""batchPath"": ""/api/v1/sync/punches"",
    ""apiToken"": ""unit-only-token"",
    " + deviceIdLine + @"
    ""timeoutSeconds"": 30,
    ""batchSize"": 200,
    ""maxConcurrency"": 1,
    ""pollingIntervalMs"": 15000
  }
}");
        return path;
    }

    /// <summary>
    /// Builds the server's reply from the request body: each sent record is echoed by device_id,
    /// personnel_code and punch_time into accepted or rejected.
    /// </summary>
    private static string LaravelAck(string requestBody, bool authorize)
    {
        using var doc = JsonDocument.Parse(requestBody);
        var accepted = new JsonArray();
        var rejected = new JsonArray();
        foreach (var rec in doc.RootElement.GetProperty("records").EnumerateArray())
        {
            var node = new JsonObject
            {
                ["device_id"] = rec.GetProperty("device_id").GetString(),
                ["personnel_code"] = rec.GetProperty("personnel_code").GetString(),
                ["punch_time"] = rec.GetProperty("punch_time").GetString(),
            };
            if (authorize)
            {
                // The receipt id embeds the raw JSON text of local_id, e.g. local_id 1 gives r:1,
                // so a record without local_id makes this throw.
                node["server_receipt_id"] = "r:" + rec.GetProperty("local_id").GetRawText();
                node["processed_at"] = "2026-09-30T00:00:00Z";
                accepted.Add(node);
            }
            else
            {
                // Rejections are marked non-retryable; the deny pass expects such a record to end
                // in the DLQ within one run.
                node["reason"] = "device_not_authorized";
                node["retryable"] = false;
                rejected.Add(node);
            }
        }

        // already_exists is always empty, so each record lands in exactly one of accepted or
        // rejected.
        return new JsonObject
        {
            ["batch_id"] = "b",
            ["accepted"] = accepted,
            ["already_exists"] = new JsonArray(),
            ["rejected"] = rejected,
            ["processed_at"] = "2026-09-30T00:00:00Z",
        }.ToJsonString();
    }

    // ----------------------------- 配置 -----------------------------

    [Fact]
    public void Repo_Config_Keeps_Acquisition_Identity_And_Upload_Disabled()
    {
        // 采集身份保持不变；config/phase1.device.json 的 upload 段本就默认 disabled、未配置 apiToken。
        var cfg = ConfigLoader.Load(FindRepoConfig());
        // ConfigLoader and UploadRuntime parse the same file separately; one is checked for the
        // device section, the other for the upload section.
        Assert.Equal(LocalDevice, cfg.Device.DeviceId);
        var up = UploadRuntime.ParseFromFile(FindRepoConfig());
        // Null means the repository file yields no upload runtime at all.
        Assert.Null(up);
    }

    [Fact]
    public void Upload_DeviceId_Parsed_When_Configured()
    {
        // Each config test writes its own temp file and deletes it in finally, ignoring deletion
        // errors.
        var path = WriteTmpConfig(LaravelDevice);
        try
        {
            var up = UploadRuntime.ParseFromFile(path);
            Assert.NotNull(up);
            // The parsed DeviceId equals the value WriteTmpConfig spliced in, not the device
            // section's id.
            Assert.Equal(LaravelDevice, up!.DeviceId);
            // 采集身份保持不变。
            var cfg = ConfigLoader.Load(path);
            Assert.Equal(LocalDevice, cfg.Device.DeviceId);
        }
        finally { try { File.Delete(path); } catch { } }
    }

    [Fact]
    public void Missing_Upload_DeviceId_Falls_Back_To_Null()
    {
        // Null omits the deviceId key entirely; the upload section must still parse, just with a
        // null DeviceId.
        var path = WriteTmpConfig(null);
        try
        {
            var up = UploadRuntime.ParseFromFile(path);
            Assert.NotNull(up);
            Assert.Null(up!.DeviceId);
        }
        finally { try { File.Delete(path); } catch { } }
    }

    // ----------------------------- 载荷 -----------------------------

    [Fact]
    public async Task Payload_Uses_Upload_DeviceId_While_Local_Records_Keep_Acquisition_Identity()
    {
        // Seeds one punch stored under the acquisition identity.
        await _store.UpsertPunchAsync(Punch("96625", 6));

        // Every request gets an all-accepted ack built from the exact body the worker sent.
        var handler = new CaptureHandler { AckBodyFactory = body => LaravelAck(body, true) };
        // PayloadDeviceId lives only on the client options; the store is never given the upload
        // identity.
        var wire = new HttpUploadApiClient(new HttpClient(handler), new UploadClientOptions
            {
                BaseAddress = new Uri("http://localhost/AttendanceHub/public"),
                ApiToken = "unit-only-token",
                PayloadDeviceId = LaravelDevice,
            });

        var loop = new UploadWorker(_store, wire, RetryPolicy.Default);
        // Rows are selected by the acquisition id, which differs from what goes on the wire.
        var result = await loop.RunOnceAsync([LocalDevice], 100, CancellationToken.None);
        Assert.Equal(1, result.TotalSuccess);

        // 关键断言：外发 payload 的 device_id 是配置为上传身份 "172.24.30.9"。
        Assert.NotNull(handler.LastBody);
        using var wiredoc = JsonDocument.Parse(handler.LastBody!);
        var rec0 = wiredoc.RootElement.GetProperty("records")[0];
        Assert.Equal(LaravelDevice, rec0.GetProperty("device_id").GetString());
        Assert.Equal("96625", rec0.GetProperty("personnel_code").GetString());
        // punch_time goes out as a space-separated wall-clock string; hour 6 from Punch appears as
        // 06:00:00.
        Assert.Equal("2026-09-24 06:00:00", rec0.GetProperty("punch_time").GetString());
        // local_id has to be present because LaravelAck reads it to build the receipt id.
        Assert.True(rec0.TryGetProperty("local_id", out _));

        // 本机 SQLite 记录的 device_id 保持采集身份 "phase1-test-01"。
        var rows = await _store.ListPunchesAsync(LocalDevice, 100);
        var row = Assert.Single(rows);
        Assert.Equal(LocalDevice, row.Identity.DeviceId);
        // The accepted ack moves the row to Sent while its stored device id stays the acquisition
        // identity.
        Assert.Equal("Sent", row.UploadState);

        // Looking up by the acquisition identity still finds the row, so its identity key was not
        // rewritten.
        var found = await _store.FindPunchAsync(
            new PunchIdentity(LocalDevice, "96625", new DateTimeOffset(2026, 9, 24, 6, 0, 0, TimeSpan.Zero)));
        Assert.NotNull(found);
    }

    [Fact]
    public async Task Payload_Falls_Back_To_Local_DeviceId_Without_Override()
    {
        await _store.UpsertPunchAsync(Punch("5140", 7));

        var handler = new CaptureHandler { AckBodyFactory = body => LaravelAck(body, true) };
        // Without PayloadDeviceId, device_id on the wire falls back to the record's own identity.
        var wire = new HttpUploadApiClient(new HttpClient(handler), new UploadClientOptions
            {
                BaseAddress = new Uri("http://localhost/AttendanceHub/public"),
                ApiToken = "unit-only-token",
            });

        var loop = new UploadWorker(_store, wire, RetryPolicy.Default);
        var result = await loop.RunOnceAsync([LocalDevice], 100, CancellationToken.None);
        Assert.Equal(1, result.TotalSuccess);

        Assert.NotNull(handler.LastBody);
        using var wiredoc = JsonDocument.Parse(handler.LastBody!);
        var devId = wiredoc.RootElement.GetProperty("records")[0].GetProperty("device_id").GetString();
        Assert.Equal(LocalDevice, devId); // 未配置时回退本机采集身份
    }

    [Fact]
    public async Task Laravel_Device_Lookup_Resolves_Payload_DeviceId_Not_Acquisition_Id()
    {
        await _store.UpsertPunchAsync(Punch("7083", 8));

        // Laravel 设备库只注册 IP 172.24.30.9。
        // 若 payload 回退到本机采集身份 → 服务端拒绝；配置 172.24.30.9 后必须被接受。
        var devicesIp = new Dictionary<string, int> { [LaravelDevice] = 1 };

        // First pass: no override and an all-rejecting ack, modelling a server that does not know
        // the acquisition id.
        var denyHandler = new CaptureHandler { AckBodyFactory = body => LaravelAck(body, false) };
        var wireWrong = new HttpUploadApiClient(new HttpClient(denyHandler), new UploadClientOptions
            {
                BaseAddress = new Uri("http://localhost/AttendanceHub/public"),
                ApiToken = "unit-only-token",
            });
        // 无 override 即回退本机采集身份。
        var denyLoop = new UploadWorker(_store, wireWrong, RetryPolicy.Default);
        var denyResult = await denyLoop.RunOnceAsync([LocalDevice], 100, CancellationToken.None);
        // The non-retryable rejection sends the single record to the DLQ in one run, and nothing
        // counts as success.
        Assert.Equal(1, denyResult.TotalDlq);
        Assert.Equal(0, denyResult.TotalSuccess);

        using (var d = JsonDocument.Parse(denyHandler.LastBody!))
        {
            var sentDeviceId = d.RootElement.GetProperty("records")[0].GetProperty("device_id").GetString();
            Assert.Equal(LocalDevice, sentDeviceId);
            // The acquisition id is neither numeric nor a registered key, so Lookup returns null.
            Assert.Null(Lookup(sentDeviceId!, devicesIp)); // 按本机采集身份反查失败
        }

        // 重置为 Pending，供下一段重新上传。
        foreach (var row in await _store.ListPunchesAsync(LocalDevice, 10))
        {
            // Resetting every row to Pending lets the second pass upload the same row again.
            await _store.SetUploadStateAsync(row.LocalId, OutboxUploadState.Pending);
        }

        var allowHandler = new CaptureHandler { AckBodyFactory = body => LaravelAck(body, true) };
        var wireRight = new HttpUploadApiClient(new HttpClient(allowHandler), new UploadClientOptions
            {
                BaseAddress = new Uri("http://localhost/AttendanceHub/public"),
                ApiToken = "unit-only-token",
                PayloadDeviceId = LaravelDevice,
            });
        var okLoop = new UploadWorker(_store, wireRight, RetryPolicy.Default);

        // 配置的上传身份按设备库反查能命中注册 IP。
        using (var probe = JsonDocument.Parse("{\"batch_id\":\"x\",\"records\":[{\"device_id\":\"172.24.30.9\",\"personnel_code\":\"7083\",\"punch_time\":\"2026-09-24 08:00:00\",\"local_id\":1}]}"))
        {
            var probeDeviceId = probe.RootElement.GetProperty("records")[0].GetProperty("device_id").GetString();
            Assert.NotNull(Lookup(probeDeviceId!, devicesIp));
        }

        // Second pass sends the same row with the override and an all-accepting ack.
        var okResult = await okLoop.RunOnceAsync([LocalDevice], 100, CancellationToken.None);
        Assert.Equal(1, okResult.TotalSuccess);
        Assert.Equal(0, okResult.TotalDlq);

        using (var d2 = JsonDocument.Parse(allowHandler.LastBody!))
        {
            var sentDeviceId = d2.RootElement.GetProperty("records")[0].GetProperty("device_id").GetString();
            Assert.Equal(LaravelDevice, sentDeviceId);
            Assert.NotNull(Lookup(sentDeviceId!, devicesIp)); // 按配置 IP 反查成功
        }

        var okRows = await _store.ListPunchesAsync(LocalDevice, 100);
        // Even after a DLQ round trip and a successful resend, every stored row keeps the
        // acquisition identity.
        Assert.All(okRows, r => Assert.Equal(LocalDevice, r.Identity.DeviceId));
    }

    [Fact]
    public async Task Ack_Echoing_Payload_DeviceId_Maps_Back_To_Local_Record()
    {
        await _store.UpsertPunchAsync(Punch("96625", 9));

        var handler = new CaptureHandler { AckBodyFactory = body => LaravelAck(body, true) };
        var wire = new HttpUploadApiClient(new HttpClient(handler), new UploadClientOptions
            {
                BaseAddress = new Uri("http://localhost/AttendanceHub/public"),
                ApiToken = "unit-only-token",
                PayloadDeviceId = LaravelDevice,
            });
        var loop = new UploadWorker(_store, wire, RetryPolicy.Default);
        var result = await loop.RunOnceAsync([LocalDevice], 100, CancellationToken.None);
        Assert.Equal(1, result.TotalSuccess);
        // The ack echoes the upload id, not the stored id; one success and no retry show the row
        // was still matched to it.
        Assert.Equal(0, result.TotalRetry);

        // Store stats cross-check the worker's counters: one Sent and nothing in Retry or Dlq.
        var stats = await _store.GetUploadStatsAsync(LocalDevice);
        Assert.Equal(1, stats.Sent);
        Assert.Equal(0, stats.Retry);
        Assert.Equal(0, stats.Dlq);
    }

    /// <summary>
    /// Mimics the server's device lookup: a numeric string counts only if it equals one of the
    /// dictionary's values, any other string must be a key. For example "1" returns 1, the upload
    /// id returns 1 (it is not a valid int, so the key path runs), and the acquisition id returns
    /// null.
    /// </summary>
    private static int? Lookup(string deviceId, Dictionary<string, int> devicesIp)
    {
        if (int.TryParse(deviceId, out var id))
        {
            return devicesIp.ContainsValue(id) ? id : null;
        }

        if (devicesIp.TryGetValue(deviceId, out var real))
        {
            return real;
        }

        return null;
    }

    /// <summary>
    /// In-process transport: nothing reaches the network and every reply is HTTP 200 with a JSON
    /// body.
    /// </summary>
    private sealed class CaptureHandler : HttpMessageHandler
    {
        /// <summary>
        /// Public fields set by the test; each request overwrites LastBody, so only the most recent
        /// body is kept.
        /// </summary>
        public string? LastBody;
        public Func<string, string>? AckBodyFactory;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The body is read before building the reply because the ack factory needs it; a
            // request without content leaves LastBody null.
            LastBody = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
            // With no factory set, the reply is an ack that lists nothing as accepted, already
            // existing or rejected.
            var body = AckBodyFactory?.Invoke(LastBody ?? "{}") ?? "{\"batch_id\":\"b\",\"accepted\":[],\"already_exists\":[],\"rejected\":[],\"processed_at\":\"2026-09-30T00:00:00Z\"}";
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
        }
    }
}
