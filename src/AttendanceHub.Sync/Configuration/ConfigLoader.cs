/*
 * Builds a DeviceConfig from one JSON file, reading six optional sections through helpers that
 * return a fallback whenever a section or key is absent or of the wrong JSON kind. Parsing accepts
 * comments and trailing commas. A missing file or invalid JSON is not caught here, so that
 * exception reaches the caller. The helpers are internal, so HeartbeatConfig reads its own section
 * from the same file the same way.
 */
using System.Text.Json;
using AttendanceHub.Sync.Domain;

namespace AttendanceHub.Sync.Configuration;

/// <summary>Reads the device config file; a key missing from the file takes a plain default.</summary>
public static class ConfigLoader
{
    public static DeviceConfig Load(string path)
    {
        using var doc = Parse(path);
        var root = doc.RootElement;
        JsonElement device = Section(root, "device"), sdk = Section(root, "sdk"), session = Section(root, "session"),
            realtime = Section(root, "realtime"), read = Section(root, "read"), supervisor = Section(root, "supervisor");
        // The device id doubles as the display name when displayName is absent.
        var deviceId = Str(device, "deviceId") ?? "device-1";
        // Arguments are positional and must follow each record's parameter order; read.mode lands
        // in ReadConfig.Method and read.lookbackMinutes in OverlapMinutes.
        return new DeviceConfig(
            new DeviceEndpoint(deviceId, Str(device, "displayName") ?? deviceId, Str(device, "ip") ?? "127.0.0.1",
                Int(device, "port", 4370), Int(device, "machineNumber", 1), Int(device, "commKey", 0)),
            new SdkConfig(Int(sdk, "commTimeoutSeconds", 5), Str(sdk, "expectedSdkVersion") ?? ""),
            new SessionConfig(Int(session, "operationTimeoutMs", 30000), Int(session, "connectTimeoutMs", 15000)),
            new RealtimeConfig(Int(realtime, "eventMask", 1), Int(realtime, "channelCapacity", 256)),
            new ReadConfig(Str(read, "mode") ?? "Auto", Int(read, "lookbackMinutes", 1440), Int(read, "maxCallSeconds", 120),
                Int(read, "failureRetryLimit", 3), Int(read, "failureRetryBackoffMs", 15000), Bool(read, "tryTimeWindow", true),
                Int(read, "inFlightTimeoutMs", 180000), Int(read, "everEmptyStreakCircuit", 10), Int(read, "unconfirmedEmptyCircuit", 10)),
            new SupervisorConfig(Int(supervisor, "reconnectDelayMs", 5000), Int(supervisor, "healthIntervalMs", 30000),
                Int(supervisor, "readIntervalMs", 60000), Int(supervisor, "staleReadAfterMs", 600000),
                Int(supervisor, "reconnectBackoffFactor", 2), Int(supervisor, "maxReconnectAttempts", 6),
                Int(supervisor, "maxReconnectBackoffSeconds", 300)));
    }

    internal static JsonDocument Parse(string path)
        => JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });

    /// <summary>
    /// A missing or non-object section yields default(JsonElement), whose kind is Undefined, so
    /// every helper then returns its fallback.
    /// </summary>
    internal static JsonElement Section(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var s) && s.ValueKind == JsonValueKind.Object ? s : default;

    /// <summary>
    /// A key holding a non-string, such as 4370 instead of "4370", counts as missing.
    /// </summary>
    internal static string? Str(JsonElement section, string name)
        => section.ValueKind == JsonValueKind.Object && section.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// A number that does not fit an int or has a fraction, such as 4370.5, fails TryGetInt32 and
    /// gives the fallback.
    /// </summary>
    internal static int Int(JsonElement section, string name, int fallback)
        => section.ValueKind == JsonValueKind.Object && section.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : fallback;

    internal static bool Bool(JsonElement section, string name, bool fallback)
        => section.ValueKind == JsonValueKind.Object && section.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean() : fallback;
}
