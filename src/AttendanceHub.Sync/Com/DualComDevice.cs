using AttendanceHub.Sync.Domain;
using Microsoft.Extensions.Logging;

namespace AttendanceHub.Sync.Com;

/// <summary>
/// The two sessions of one terminal, each with its own owner thread: Live ("&lt;device&gt;:live") and
/// Read ("&lt;device&gt;:read").
/// </summary>
public sealed class DualComDevice : IAsyncDisposable
{
    /// <param name="sdkWorkerCount">SDK owner threads per session; a CZKEM lives on exactly one.</param>
    public DualComDevice(string deviceId, string ip, int port, int machineNumber, int sdkWorkerCount,
        int commKey = 0, SessionConfig? session = null, ILoggerFactory? loggerFactory = null)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(sdkWorkerCount, 1);
        var logger = loggerFactory?.CreateLogger<ComSession>();
        Live = new ComSession($"{deviceId}:live", SessionRole.Live, ip, port, machineNumber, commKey, session, logger);
        Read = new ComSession($"{deviceId}:read", SessionRole.Read, ip, port, machineNumber, commKey, session, logger);
    }

    public ComSession Live { get; }
    public ComSession Read { get; }

    public async ValueTask DisposeAsync()
    {
        await Live.DisposeAsync();
        await Read.DisposeAsync();
    }
}
