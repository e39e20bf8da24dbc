using Microsoft.EntityFrameworkCore;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;

namespace NetMon.Infrastructure.Data;

/// <summary>
/// The ARP, route, routing-neighbour and VLAN tables collected from devices. Rows are kept for
/// history: a write matches each given row to the stored row with the same key, refreshes it
/// (fields, LastSeenUtc from the given row, IsActive) or adds the given row, and a Replace also
/// clears IsActive on the device's stored rows that the new table no longer holds. Keys: ARP
/// address + MAC, route destination + prefix length + next hop + routing table, VLAN id,
/// routing neighbour protocol + neighbour id (MAC and protocol ignoring case). A repeated key in
/// the given list counts once. The writers leave saving to <see cref="IUnitOfWork"/>. The per-device
/// lists return the active rows; the MAC and IP searches return history too, newest first.
/// </summary>
public sealed class NetworkTableRepository(NetMonDbContext db) : INetworkTableRepository
{
    public async Task ReplaceArpAsync(int deviceId, IReadOnlyList<ArpEntry> entries, CancellationToken ct = default)
    {
        var stored = await db.ArpEntries.Where(a => a.DeviceId == deviceId).ToListAsync(ct);
        Merge(deviceId, stored, entries, a => (a.IpAddress, a.MacAddress.ToLowerInvariant()),
            (row, given) =>
            {
                row.IfIndex = given.IfIndex;
                row.InterfaceId = given.InterfaceId;
                row.EntryType = given.EntryType;
                row.Vendor = given.Vendor;
                row.LastSeenUtc = given.LastSeenUtc;
                row.IsActive = true;
            },
            (row, id) => row.DeviceId = id,
            row => row.IsActive = false);
    }

    public async Task ReplaceRoutesAsync(int deviceId, IReadOnlyList<RouteEntry> entries, CancellationToken ct = default)
    {
        var stored = await db.Routes.Where(r => r.DeviceId == deviceId).ToListAsync(ct);
        Merge(deviceId, stored, entries, r => (r.Destination, r.PrefixLength, r.NextHop ?? string.Empty, r.RoutingTable ?? string.Empty),
            (row, given) =>
            {
                row.IfIndex = given.IfIndex;
                row.InterfaceId = given.InterfaceId;
                row.Protocol = given.Protocol;
                row.Metric = given.Metric;
                row.AdministrativeDistance = given.AdministrativeDistance;
                row.LastSeenUtc = given.LastSeenUtc;
                row.IsActive = true;
            },
            (row, id) => row.DeviceId = id,
            row => row.IsActive = false);
    }

    /// <summary>
    /// Neighbours the list leaves out are not touched. On a stored neighbour, PreviousState takes the
    /// state it had, and StateChangedUtc the given LastSeenUtc when the state differs.
    /// </summary>
    public async Task UpsertRoutingNeighborsAsync(int deviceId, IReadOnlyList<RoutingNeighbor> neighbors, CancellationToken ct = default)
    {
        var stored = await db.RoutingNeighbors.Where(n => n.DeviceId == deviceId).ToListAsync(ct);
        Merge(deviceId, stored, neighbors, n => (n.Protocol.ToLowerInvariant(), n.NeighborId),
            (row, given) =>
            {
                if (row.State != given.State) row.StateChangedUtc = given.LastSeenUtc;
                row.PreviousState = row.State;
                row.State = given.State;
                row.StateName = given.StateName;
                row.NeighborAddress = given.NeighborAddress;
                row.IfIndex = given.IfIndex;
                row.InterfaceId = given.InterfaceId;
                row.RemoteAsn = given.RemoteAsn;
                row.Area = given.Area;
                row.UptimeSeconds = given.UptimeSeconds;
                row.PrefixesReceived = given.PrefixesReceived;
                row.PrefixesSent = given.PrefixesSent;
                row.LastSeenUtc = given.LastSeenUtc;
                row.IsActive = true;
            },
            (row, id) => row.DeviceId = id,
            deactivate: null);
    }

    public async Task ReplaceVlansAsync(int deviceId, IReadOnlyList<VlanEntry> vlans, CancellationToken ct = default)
    {
        var stored = await db.Vlans.Where(v => v.DeviceId == deviceId).ToListAsync(ct);
        Merge(deviceId, stored, vlans, v => v.VlanId,
            (row, given) =>
            {
                row.Name = given.Name;
                row.Status = given.Status;
                row.TaggedPorts = given.TaggedPorts;
                row.UntaggedPorts = given.UntaggedPorts;
                row.LastSeenUtc = given.LastSeenUtc;
                row.IsActive = true;
            },
            (row, id) => row.DeviceId = id,
            row => row.IsActive = false);
    }

    /// <summary>Ordered by address.</summary>
    public async Task<IReadOnlyList<ArpEntry>> ListArpAsync(int deviceId, CancellationToken ct = default) =>
        await db.ArpEntries.Where(a => a.DeviceId == deviceId && a.IsActive)
            .OrderBy(a => a.IpAddress).ThenBy(a => a.MacAddress)
            .ToListAsync(ct);

    /// <summary>Ordered by destination and prefix length.</summary>
    public async Task<IReadOnlyList<RouteEntry>> ListRoutesAsync(int deviceId, CancellationToken ct = default) =>
        await db.Routes.Where(r => r.DeviceId == deviceId && r.IsActive)
            .OrderBy(r => r.Destination).ThenBy(r => r.PrefixLength).ThenBy(r => r.NextHop)
            .ToListAsync(ct);

    /// <summary>Ordered by protocol and neighbour id.</summary>
    public async Task<IReadOnlyList<RoutingNeighbor>> ListRoutingNeighborsAsync(int deviceId, CancellationToken ct = default) =>
        await db.RoutingNeighbors.Where(n => n.DeviceId == deviceId && n.IsActive)
            .OrderBy(n => n.Protocol).ThenBy(n => n.NeighborId)
            .ToListAsync(ct);

    /// <summary>Ordered by VLAN id.</summary>
    public async Task<IReadOnlyList<VlanEntry>> ListVlansAsync(int deviceId, CancellationToken ct = default) =>
        await db.Vlans.Where(v => v.DeviceId == deviceId && v.IsActive)
            .OrderBy(v => v.VlanId)
            .ToListAsync(ct);

    /// <summary>Every device that has seen this MAC (ignoring case), with the device, newest first.</summary>
    public async Task<IReadOnlyList<ArpEntry>> FindMacAsync(string macAddress, CancellationToken ct = default)
    {
        var mac = macAddress.Trim().ToLower();
        return await db.ArpEntries.Include(a => a.Device)
            .Where(a => a.MacAddress.ToLower() == mac)
            .OrderByDescending(a => a.LastSeenUtc).ThenByDescending(a => a.Id)
            .ToListAsync(ct);
    }

    /// <summary>Every device that has seen this address, with the device, newest first.</summary>
    public async Task<IReadOnlyList<ArpEntry>> FindIpAsync(string ipAddress, CancellationToken ct = default)
    {
        var ip = ipAddress.Trim();
        return await db.ArpEntries.Include(a => a.Device)
            .Where(a => a.IpAddress == ip)
            .OrderByDescending(a => a.LastSeenUtc).ThenByDescending(a => a.Id)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Refreshes the stored row of each given key or adds the given row to the device; with
    /// <paramref name="deactivate"/>, applies it to the stored rows whose key was not given.
    /// </summary>
    private void Merge<TRow, TKey>(int deviceId, List<TRow> stored, IReadOnlyList<TRow> given, Func<TRow, TKey> key,
        Action<TRow, TRow> refresh, Action<TRow, int> setDevice, Action<TRow>? deactivate)
        where TRow : class where TKey : notnull
    {
        var byKey = new Dictionary<TKey, TRow>();
        foreach (var row in stored) byKey.TryAdd(key(row), row);

        var seen = new HashSet<TKey>();
        foreach (var row in given)
        {
            var rowKey = key(row);
            if (!seen.Add(rowKey)) continue;
            if (byKey.TryGetValue(rowKey, out var existing))
            {
                refresh(existing, row);
            }
            else
            {
                setDevice(row, deviceId);
                db.Add(row);
            }
        }

        if (deactivate is null) return;
        foreach (var row in stored)
        {
            if (!seen.Contains(key(row))) deactivate(row);
        }
    }
}
