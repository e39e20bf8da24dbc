using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>
/// A link between a device's port and a neighbour, discovered (LLDP, CDP, MNDP, ...) or drawn by
/// hand on the map. The remote end may be a device NetMon does not manage.
/// </summary>
public class TopologyLink : EntityBase
{
    public int LocalDeviceId { get; set; }
    public Device? LocalDevice { get; set; }
    public int? LocalInterfaceId { get; set; }
    public string? LocalPortName { get; set; }

    public int? RemoteDeviceId { get; set; }
    public Device? RemoteDevice { get; set; }
    public int? RemoteInterfaceId { get; set; }
    public string? RemotePortName { get; set; }
    public string? RemoteSystemName { get; set; }
    public string? RemoteChassisId { get; set; }
    public string? RemotePlatform { get; set; }
    public string? RemoteManagementAddress { get; set; }

    public TopologyProtocol Protocol { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsManual { get; set; }
    public DateTime FirstSeenUtc { get; set; } = DateTime.UtcNow;
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
    public string? Notes { get; set; }
}
