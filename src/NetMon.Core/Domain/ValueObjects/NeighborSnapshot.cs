using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.ValueObjects;

/// <summary>
/// One neighbor observation (LLDP / CDP / Huawei NDP) collected for a device. The
/// polling stage upserts these into the <c>device_neighbors</c> table — see
/// <see cref="Entities.DeviceNeighbor"/>.
/// </summary>
public sealed record NeighborSnapshot
{
    /// <summary>
    /// The only required member; any or all of the local and remote fields may be null.
    /// </summary>
    public required TopologyProtocol Protocol { get; init; }

    /// <summary>
    /// The local port may be given by index, by name, both or neither.
    /// </summary>
    public int? LocalIfIndex { get; init; }
    public string? LocalPortName { get; init; }

    public string? RemoteChassisId { get; init; }
    public string? RemotePortName { get; init; }
    public string? RemotePortDescription { get; init; }
    public string? RemoteSystemName { get; init; }
    public string? RemoteSystemDescription { get; init; }
    public string? RemoteManagementAddress { get; init; }
    public string? RemotePlatform { get; init; }
}
