using AttendanceHub.Sync.Com;
using AttendanceHub.Sync.Domain;
using Microsoft.Extensions.Logging;

namespace AttendanceHub.Sync.Oversight;

/// <summary>A configured terminal's live and read sessions, as DualComDevice makes them.</summary>
public sealed class DeviceRuntime(DeviceConfig config, DualComDevice device)
{
    public DeviceConfig Config => config;
    public ComSession LiveSession => device.Live;
    public ComSession ReadSession => device.Read;

    /// <summary>
    /// Both sessions come from one DualComDevice, built from the device section and the config's
    /// session settings.
    /// </summary>
    public static DeviceRuntime Create(DeviceConfig config, ILoggerFactory loggerFactory)
    {
        var d = config.Device;
        return new DeviceRuntime(config, new DualComDevice(d.DeviceId, d.Ip, d.Port, d.MachineNumber, 1, d.CommKey, config.Session, loggerFactory));
    }
}
