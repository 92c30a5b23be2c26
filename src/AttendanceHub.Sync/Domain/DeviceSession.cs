/*
 * Declares the contract a terminal session meets, which ComSession implements, and the records its
 * calls return. Callers initialize, then connect, and for a live session register events; after
 * RecreateSessionAsync, events must be registered again. The three event counters split live
 * punches into handled on the owner thread, handed to it, and dropped.
 */
namespace AttendanceHub.Sync.Domain;

/// <summary>
/// One SDK session with a terminal, bound to its own owner thread. Generation starts at 1 and
/// rises by one each time the session is recreated; a live event carries the generation that raised it.
/// </summary>
public interface IZkComSession : IAsyncDisposable
{
    int Generation { get; }
    ZkSessionInfo Info { get; }
    bool IsConnected { get; }
    bool PumpAlive { get; }
    long EventsDirectOnOwner { get; }
    long EventsHandedToOwner { get; }
    long EventsDropped { get; }

    event Action<RawAttendanceEvent>? AttendanceReceived;

    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<ConnectResult> ConnectAsync(CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    Task RegEventAsync(int eventMask, CancellationToken cancellationToken = default);
    Task<DeviceCapability> ProbeCapabilityAsync(CancellationToken cancellationToken = default);
    Task<FunctionalHealth> GetFunctionalHealthAsync(CancellationToken cancellationToken = default);
    Task<AttendanceReadResult> ReadAttendanceAsync(AttendanceReadRequest request, CancellationToken cancellationToken = default);
    Task RecreateSessionAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// The current operation and its duration default to null; ComSession passes the worker's values,
/// where the duration is 0 while no call runs.
/// </summary>
public record ZkSessionInfo(
    int ProcessId, string WorkerId, int OwnerThreadId, string ApartmentState, int SessionGeneration,
    string? SdkDllVersion, DateTimeOffset CreatedAt, string? CurrentOperation = null, long? CurrentOperationDurationMs = null);

/// <summary>
/// ComSession sets OnOwnerThread to true on every result; Message is null when the connect
/// succeeded.
/// </summary>
public record ConnectResult(bool Success, string ApiName, bool OnOwnerThread, int ErrorCode, int Generation, string? Message = null);

/// <summary>
/// ComSession fills HasGetAttLogData from whether a one-hour time-window read loaded, and sets
/// GetAttLogDataReturnValue to 1 only when that read returned rows.
/// </summary>
public record DeviceCapability(
    string SerialNumber, string MacAddress, string Platform, string FirmwareVersion, string Architecture,
    string SdkVersion, string ProductCode, string DeviceIp,
    bool HasGetAttLogData, int GetAttLogDataReturnValue, int RecordCountBefore, int RecordCountAfter,
    int BackendReadableCount, string AvailableMethod, string LiveRealtimeMethod, IReadOnlyList<string> Notes);

/// <summary>
/// The nullable counts and firmware are null when their device query failed; ReadPathAvailable
/// reflects the session's last read, not a new one.
/// </summary>
public record FunctionalHealth(
    bool Connected, bool DeviceResponsive, bool ReadPathAvailable, string ReadApi, int LastErrorCode, int? LogCount,
    string? FirmwareVersion, int? UserCount);
