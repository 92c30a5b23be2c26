/*
 * These tests pin down the heartbeat side of the sync host. DeriveStatus turns the acquisition
 * snapshot into a status string. Build assembles a DeviceHeartbeat, whose ToJson output is parsed
 * back and checked by its snake_case property names. HeartbeatConfig.ParseFromFile reads JSON
 * files written to a temp directory, and BuildBeatUri appends the heartbeat route to a base
 * address. Each config test writes its own uniquely named file and deletes it in a finally block.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using AttendanceHub.Sync.Configuration;
using AttendanceHub.Sync.Host;
using Xunit;

namespace AttendanceHub.Sync.Tests;

/// <summary>
/// Heartbeat tests: the acquisition snapshot must drive the reported status,
/// the sender must keep the application path, and absent configuration must
/// leave reporting off.
/// </summary>
public class HeartbeatReporterTests
{
    // ---------------------------------------------------- status ground truth

    [Theory]
    [InlineData(true,  true,  0, "online")]
    [InlineData(true,  true,  1, "error")]
    [InlineData(true,  true,  6, "error")]
    [InlineData(false, true,  0, "offline")]
    [InlineData(false, false, 0, "offline")]
    [InlineData(true,  false, 0, "offline")]
    [InlineData(true,  false, 9, "offline")]   // disconnected ≠ error
    public void Status_Comes_From_The_Acquisition_Snapshot_Not_From_Hope(
        bool workerPresent, bool connected, int consecutiveFailures, string expected)
    {
        // The table gives "offline" whenever the worker is absent or not connected, whatever the
        // failure count, so (true, false, 9) is offline. "error" needs a connection plus at least
        // one consecutive failure, and "online" needs a connection with zero failures.
        Assert.Equal(expected,
            HeartbeatReporter.DeriveStatus(workerPresent, connected, consecutiveFailures));
    }

    // ---------------------------------------------------------------- payload

    private static DeviceHeartbeat FullBeat() => HeartbeatReporter.Build(
        ip: "172.24.30.9",
        port: 4370,
        connected: true,
        deviceResponsive: true,
        firmwareVersion: "Ver 6.60 Aug 18 2018",
        userCount: 466,
        logCount: 49084,
        lastSuccessfulReadAt: new DateTimeOffset(2026, 10, 14, 3, 45, 12, TimeSpan.Zero),
        lastReadErrorAt: null,
        lastReadError: null,
        consecutiveReadFailures: 0,
        reconnectCount: 2,
        readSuccessCount: 1234);

    /// <summary>
    /// Round-trips a heartbeat through its own JSON, so the assertions see exactly what would be
    /// sent.
    /// </summary>
    private static JsonElement AsJson(DeviceHeartbeat beat)
    {
        // The document is disposed when this method returns.
        using var doc = JsonDocument.Parse(beat.ToJson());
        // Clone detaches the element from the pooled document memory, so the caller can still read
        // it after the dispose above.
        return doc.RootElement.Clone();
    }

    [Fact]
    public void Json_Carries_The_Identity_Laravel_Looks_Up()
    {
        // FullBeat is connected with zero read failures, so the expected status is "online".
        var j = AsJson(FullBeat());

        Assert.Equal("172.24.30.9", j.GetProperty("device_ip").GetString());
        Assert.Equal(4370, j.GetProperty("device_port").GetInt32());
        Assert.Equal("online", j.GetProperty("status").GetString());
    }

    [Fact]
    public void Json_Omits_Unknown_Optional_Fields_Instead_Of_Faking_Them()
    {
        var j = AsJson(FullBeat());
        // FullBeat passes null for both error fields, and the keys must be absent altogether
        // rather than present with a null value.
        Assert.False(j.TryGetProperty("last_read_error", out _));
        Assert.False(j.TryGetProperty("last_read_error_at", out _));
    }

    [Fact]
    public void Json_Sends_Telemetry_The_Panel_Displays()
    {
        var j = AsJson(FullBeat());

        Assert.Equal("Ver 6.60 Aug 18 2018", j.GetProperty("firmware_version").GetString());
        Assert.Equal(466, j.GetProperty("user_count").GetInt32());
        Assert.Equal(49084, j.GetProperty("log_count").GetInt32());
        // A zero count is still emitted. Only unknown optional fields are dropped, not zero
        // values.
        Assert.Equal(0, j.GetProperty("consecutive_read_failures").GetInt32());
        Assert.Equal(1234, j.GetProperty("read_success_count").GetInt32());
        Assert.Equal(2, j.GetProperty("reconnect_count").GetInt32());
    }

    [Fact]
    public void Json_Sends_The_Last_Successful_Read_As_Parseable_DateTime()
    {
        var j = AsJson(FullBeat());
        var raw = j.GetProperty("last_successful_read_at").GetString()!;

        // RoundtripKind accepts ISO 8601 text, including an offset or a trailing Z.
        Assert.True(DateTime.TryParse(raw, null, DateTimeStyles.RoundtripKind, out _),
            $"last_successful_read_at must be a string the backend can parse as a date");
    }

    [Fact]
    public void Dates_Cross_The_Boundary_As_Local_Wall_Clock_Not_Utc()
    {
        // the date must carry the local offset while still naming the same instant
        var instant = new DateTimeOffset(2026, 10, 15, 9, 22, 57, TimeSpan.Zero);
        // The arguments go in the order of the named call in FullBeat: firmware, user count and
        // log count are null, only lastSuccessfulReadAt is set, and all counters are 0.
        var beat = HeartbeatReporter.Build("172.24.30.9", 4370, true, true, null, null, null,
            instant, null, null, 0, 0, 0);
        var j = AsJson(beat);
        var raw = j.GetProperty("last_successful_read_at").GetString()!;
        // The text is parsed as a DateTimeOffset so that the serialized offset survives and can be
        // compared.
        var parsed = DateTimeOffset.Parse(raw, null, DateTimeStyles.RoundtripKind);

        // The offset the local zone has at the instant itself, which in a daylight-saving zone
        // may differ from the offset in force now.
        Assert.Equal(TimeZoneInfo.Local.GetUtcOffset(instant), parsed.Offset);
        // In a +03:00 zone the raw text would read 12:22:57+03:00, which is still 09:22:57 in UTC,
        // so the instant is unchanged.
        Assert.Equal(instant.ToUniversalTime(), parsed.ToUniversalTime());
    }

    [Fact]
    public void An_Empty_Read_Error_Is_Omitted_But_A_Real_One_Is_Kept()
    {
        // A whitespace-only error counts as empty and is omitted like null.
        var quiet = HeartbeatReporter.Build("172.24.30.9", 4370, true, true, null, null, null,
            null, null, "   ", 0, 0, 0);
        Assert.False(AsJson(quiet).TryGetProperty("last_read_error", out _));

        // With connected true and 4 consecutive failures, the status table above gives "error", so
        // Build derives status from these same inputs.
        var failing = HeartbeatReporter.Build("172.30.70.5", 4370, true, true, null, null, null,
            null, new DateTimeOffset(2026, 10, 14, 3, 0, 0, TimeSpan.Zero),
            "ReadTimeGLogData not supported by firmware", 4, 0, 0);
        var j = AsJson(failing);
        Assert.Equal("error", j.GetProperty("status").GetString());
        Assert.Equal("ReadTimeGLogData not supported by firmware",
            j.GetProperty("last_read_error").GetString());
    }

    [Fact]
    public void A_Very_Long_Read_Error_Is_Truncated_Rather_Than_Unbounded()
    {
        // The device is marked unresponsive with one failure, and a 5000-character error must come
        // out cut to exactly 500 characters.
        var beat = HeartbeatReporter.Build("172.24.30.9", 4370, true, false, null, null, null,
            null, null, new string('x', 5000), 1, 0, 0);
        var j = AsJson(beat);

        var value = j.GetProperty("last_read_error").GetString()!;
        Assert.Equal(500, value.Length);
    }

    // -------------------------------------------------------------- config

    private static string WriteConfig(string json)
    {
        // All config tests share this directory. The GUID "N" form gives 32 hex digits, so
        // parallel tests never collide on a file name.
        var dir = Path.Combine(Path.GetTempPath(), "ahub-heartbeat");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"{Guid.NewGuid():N}.json");
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public void A_Missing_Heartbeat_Section_Means_Disabled_Not_Default_On()
    {
        // The file has an upload section but no heartbeat section, so the heartbeat defaults must
        // apply.
        var path = WriteConfig("{ \"upload\": { \"enabled\": true } }");
        try
        {
            var config = HeartbeatConfig.ParseFromFile(path);

            Assert.False(config.Enabled, "absent configuration must not enable reporting on its own");
            // The 60-second default interval holds even while reporting is disabled.
            Assert.Equal(60, config.IntervalSeconds);
        }
        finally
        {
            // A failed cleanup is swallowed so it cannot hide the test's own result.
            try { File.Delete(path); } catch { }
        }
    }

    [Fact]
    public void An_Enabled_Section_Is_Parsed_With_Its_Exact_Cadence()
    {
        var path = WriteConfig("{ \"heartbeat\": { \"enabled\": true, \"intervalSeconds\": 45 } }");
        try
        {
            var config = HeartbeatConfig.ParseFromFile(path);
            Assert.True(config.Enabled);
            Assert.Equal(45, config.IntervalSeconds);
        }
        finally
        {
            try { File.Delete(path); } catch { }
        }
    }

    [Fact]
    public void An_Enabled_Section_Without_A_Cadence_Falls_Back_To_60s()
    {
        var path = WriteConfig("{ \"heartbeat\": { \"enabled\": true } }");
        try
        {
            Assert.Equal(60, HeartbeatConfig.ParseFromFile(path).IntervalSeconds);
        }
        finally
        {
            try { File.Delete(path); } catch { }
        }
    }

    [Fact]
    public void An_Explicitly_Disabled_Section_Stays_Disabled()
    {
        // An explicit false wins even when an interval is supplied.
        var path = WriteConfig("{ \"heartbeat\": { \"enabled\": false, \"intervalSeconds\": 30 } }");
        try
        {
            Assert.False(HeartbeatConfig.ParseFromFile(path).Enabled);
        }
        finally
        {
            try { File.Delete(path); } catch { }
        }
    }

    [Fact]
    public void An_Unreadable_File_Does_Not_Throw_Or_Enable_Itself()
    {
        // Malformed JSON must give a disabled config instead of an exception.
        var path = WriteConfig("this is not json {{{");
        try
        {
            var config = HeartbeatConfig.ParseFromFile(path);
            Assert.False(config.Enabled);
        }
        finally
        {
            try { File.Delete(path); } catch { }
        }
    }

    // --------------------------------------------------------------- routing

    [Theory]
    [InlineData("http://localhost/AttendanceHub/public",
                "http://localhost/AttendanceHub/public/api/v1/sync/heartbeat")]
    [InlineData("http://localhost/AttendanceHub/public/",
                "http://localhost/AttendanceHub/public/api/v1/sync/heartbeat")]
    [InlineData("http://localhost",
                "http://localhost/api/v1/sync/heartbeat")]
    [InlineData("http://localhost:8080",
                "http://localhost:8080/api/v1/sync/heartbeat")]
    [InlineData("https://sync.example.com/tenant/a/",
                "https://sync.example.com/tenant/a/api/v1/sync/heartbeat")]
    public void The_Beat_Uri_Keeps_The_Application_Prefix(string baseAddress, string expected)
    {
        // Without a trailing slash, plain relative resolution with new Uri(base, relative) would
        // drop the last segment ("public"). The cases with and without a slash both expect that
        // segment to be kept, with exactly one slash before "api".
        var uri = HeartbeatReporter.BuildBeatUri(new Uri(baseAddress));
        Assert.Equal(expected, uri.AbsoluteUri);
    }

    [Fact]
    public void The_Beat_Uri_Points_At_The_Route_The_Backend_Actually_Serves()
    {
        // the backend route is /api/v1/sync/heartbeat
        var uri = HeartbeatReporter.BuildBeatUri(new Uri("http://localhost/AttendanceHub/public"));
        // AbsolutePath leaves out the scheme and host, so this checks only the prefix and the
        // route.
        Assert.Equal("/AttendanceHub/public/api/v1/sync/heartbeat", uri.AbsolutePath);
    }
}
