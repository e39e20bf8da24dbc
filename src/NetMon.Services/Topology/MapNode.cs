using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Topology;

/// <summary>
/// One laid-out node on the map: the device's identity, its state, its position on the canvas
/// and the number of open alerts against it.
/// </summary>
public sealed record MapNode(
    int DeviceId,
    string Name,
    string? IpAddress,
    DeviceStatus Status,
    DeviceVendor Vendor,
    DeviceCategory Category,
    string? Site,
    double X,
    double Y,
    bool Pinned,
    int OpenAlerts);

/// <summary>
/// One rendered line between two devices, with each endpoint's port, the protocol it was
/// discovered by, whether it is a dependency edge, an optional utilization and its status.
/// </summary>
public sealed record MapEdge(
    int LinkId,
    int FromDeviceId,
    int ToDeviceId,
    string? FromPort,
    string? ToPort,
    TopologyProtocol Protocol,
    bool IsDependency,
    double? Utilization,
    InterfaceOperStatus Status);
