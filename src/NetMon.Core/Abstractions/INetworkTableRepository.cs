/*
 * Storage contract for per-device network tables. Each table has a write method keyed by device id
 * and a per-device list method, plus lookups by MAC and IP across stored ARP entries.
 */
using NetMon.Core.Domain.Entities;

namespace NetMon.Core.Abstractions;

/// <summary>ARP, route, routing neighbor and VLAN tables collected from devices.</summary>
public interface INetworkTableRepository
{
    /// <summary>
    /// Takes the whole ARP list for one device; the name marks it as a replace of that device's
    /// stored set.
    /// </summary>
    Task ReplaceArpAsync(int deviceId, IReadOnlyList<ArpEntry> entries, CancellationToken ct = default);
    Task ReplaceRoutesAsync(int deviceId, IReadOnlyList<RouteEntry> entries, CancellationToken ct = default);
    /// <summary>
    /// Routing neighbors are named as an upsert rather than a replace, unlike the ARP, route and
    /// VLAN writes.
    /// </summary>
    Task UpsertRoutingNeighborsAsync(int deviceId, IReadOnlyList<RoutingNeighbor> neighbors, CancellationToken ct = default);
    Task ReplaceVlansAsync(int deviceId, IReadOnlyList<VlanEntry> vlans, CancellationToken ct = default);

    Task<IReadOnlyList<ArpEntry>> ListArpAsync(int deviceId, CancellationToken ct = default);
    Task<IReadOnlyList<RouteEntry>> ListRoutesAsync(int deviceId, CancellationToken ct = default);
    Task<IReadOnlyList<RoutingNeighbor>> ListRoutingNeighborsAsync(int deviceId, CancellationToken ct = default);
    Task<IReadOnlyList<VlanEntry>> ListVlansAsync(int deviceId, CancellationToken ct = default);

    /// <summary>
    /// Has no device id parameter, so the search covers ARP entries of every device.
    /// </summary>
    Task<IReadOnlyList<ArpEntry>> FindMacAsync(string macAddress, CancellationToken ct = default);
    /// <summary>
    /// Same as FindMacAsync, but matches on IP address across all devices.
    /// </summary>
    Task<IReadOnlyList<ArpEntry>> FindIpAsync(string ipAddress, CancellationToken ct = default);
}
