/*
 * Reads the heartbeat section with ConfigLoader's helpers, defaulting to disabled and 60 seconds.
 */
namespace AttendanceHub.Sync.Configuration;

/// <summary>The config file's heartbeat section. Absent, or a file that cannot be read, means off.</summary>
public record HeartbeatConfig(bool Enabled, int IntervalSeconds)
{
    private const int DefaultIntervalSeconds = 60;

    public static HeartbeatConfig ParseFromFile(string path)
    {
        try
        {
            using var doc = ConfigLoader.Parse(path);
            var section = ConfigLoader.Section(doc.RootElement, "heartbeat");
            return new HeartbeatConfig(ConfigLoader.Bool(section, "enabled", false),
                ConfigLoader.Int(section, "intervalSeconds", DefaultIntervalSeconds));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Read and parse failures give the same off result as a missing section; other
            // exception types still propagate.
            return new HeartbeatConfig(false, DefaultIntervalSeconds);
        }
    }
}
