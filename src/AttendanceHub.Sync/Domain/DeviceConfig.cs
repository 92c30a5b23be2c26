/*
 * Immutable settings records, one per section of the config file, grouped under DeviceConfig;
 * ConfigLoader fills them positionally with its defaults.
 */
namespace AttendanceHub.Sync.Domain;

public record DeviceConfig(
    DeviceEndpoint Device, SdkConfig Sdk, SessionConfig Session, RealtimeConfig Realtime,
    ReadConfig Read, SupervisorConfig Supervisor);

public record DeviceEndpoint(string DeviceId, string DisplayName, string Ip, int Port, int MachineNumber, int CommKey);

public record SdkConfig(int CommTimeoutSeconds, string ExpectedSdkVersion);

public record SessionConfig(int OperationTimeoutMs, int ConnectTimeoutMs);

public record RealtimeConfig(int EventMask, int ChannelCapacity);

/// <summary>
/// Method and OverlapMinutes are filled from the file's read.mode and read.lookbackMinutes.
/// </summary>
public record ReadConfig(
    string Method, int OverlapMinutes, int MaxCallSeconds, int FailureRetryLimit, int FailureRetryBackoffMs,
    bool TryTimeWindow, int InFlightTimeoutMs, int EverEmptyStreakCircuit, int UnconfirmedEmptyCircuit);

public record SupervisorConfig(
    int ReconnectDelayMs, int HealthIntervalMs, int ReadIntervalMs, int StaleReadAfterMs,
    int ReconnectBackoffFactor, int MaxReconnectAttempts, int MaxReconnectBackoffSeconds);
