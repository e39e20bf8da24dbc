using Microsoft.EntityFrameworkCore;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;

namespace NetMon.Infrastructure.Data;

/// <summary>
/// Topology links and map node positions. Unlike the other repositories, every writer here saves
/// its own change: the callers (topology service, collectors, the maintenance sweep) follow it with
/// no <see cref="IUnitOfWork"/> call, and read the new link's id straight away.
/// </summary>
public sealed class TopologyRepository(NetMonDbContext db) : ITopologyRepository
{
    public async Task<IReadOnlyList<TopologyLink>> ListAsync(bool activeOnly = true, CancellationToken ct = default) =>
        await db.TopologyLinks.Where(l => !activeOnly || l.IsActive)
            .OrderBy(l => l.LocalDeviceId).ThenBy(l => l.Id)
            .ToListAsync(ct);

    /// <summary>Links at either end of which the device sits, active or not; active first.</summary>
    public async Task<IReadOnlyList<TopologyLink>> ListByDeviceAsync(int deviceId, CancellationToken ct = default) =>
        await db.TopologyLinks.Where(l => l.LocalDeviceId == deviceId || l.RemoteDeviceId == deviceId)
            .OrderByDescending(l => l.IsActive).ThenBy(l => l.LocalPortName).ThenBy(l => l.Id)
            .ToListAsync(ct);

    /// <summary>
    /// Matches each given link to a stored discovered (not manual) link of the local device with the
    /// same protocol, local port (interface id, else port name), remote identity (chassis id, else
    /// system name, else management address) and remote port; ports and names ignore case. A match
    /// takes the given link's port, remote and platform fields and is marked active and seen at
    /// <paramref name="seenUtc"/>; any other link is added as seen first and last then. Stored
    /// links the list leaves out are not touched (<see cref="DeactivateStaleAsync"/> retires them).
    /// Saves.
    /// </summary>
    public async Task UpsertLinksAsync(int localDeviceId, IReadOnlyList<TopologyLink> links, DateTime seenUtc, CancellationToken ct = default)
    {
        var stored = await db.TopologyLinks.Where(l => l.LocalDeviceId == localDeviceId && !l.IsManual).ToListAsync(ct);
        var byKey = new Dictionary<string, TopologyLink>();
        foreach (var link in stored.OrderByDescending(l => l.IsActive).ThenByDescending(l => l.LastSeenUtc))
        {
            byKey.TryAdd(Key(link), link);
        }

        foreach (var given in links)
        {
            var key = Key(given);
            if (byKey.TryGetValue(key, out var existing))
            {
                existing.LocalInterfaceId = given.LocalInterfaceId;
                existing.LocalPortName = given.LocalPortName;
                existing.RemoteDeviceId = given.RemoteDeviceId;
                existing.RemoteInterfaceId = given.RemoteInterfaceId;
                existing.RemotePortName = given.RemotePortName;
                existing.RemoteSystemName = given.RemoteSystemName;
                existing.RemoteChassisId = given.RemoteChassisId;
                existing.RemotePlatform = given.RemotePlatform;
                existing.RemoteManagementAddress = given.RemoteManagementAddress;
                existing.IsActive = true;
                existing.LastSeenUtc = seenUtc;
                continue;
            }

            given.LocalDeviceId = localDeviceId;
            given.IsManual = false;
            given.IsActive = true;
            given.FirstSeenUtc = seenUtc;
            given.LastSeenUtc = seenUtc;
            db.TopologyLinks.Add(given);
            byKey[key] = given;
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>With both end devices, whose names the audit text uses; tracked for <see cref="UpdateLinkAsync"/>.</summary>
    public Task<TopologyLink?> GetLinkAsync(int linkId, CancellationToken ct = default) =>
        db.TopologyLinks.Include(l => l.LocalDevice).Include(l => l.RemoteDevice).FirstOrDefaultAsync(l => l.Id == linkId, ct);

    /// <summary>Saves, so the link's id is set on return.</summary>
    public async Task AddLinkAsync(TopologyLink link, CancellationToken ct = default)
    {
        db.TopologyLinks.Add(link);
        await db.SaveChangesAsync(ct);
    }

    public Task UpdateLinkAsync(CancellationToken ct = default) => db.SaveChangesAsync(ct);

    /// <summary>
    /// One DELETE, so a link that went between the caller's read and this call gives false; a
    /// tracked copy of the link stops being tracked.
    /// </summary>
    public async Task<bool> DeleteLinkAsync(int linkId, CancellationToken ct = default)
    {
        if (db.TopologyLinks.Local.FirstOrDefault(l => l.Id == linkId) is { } tracked)
        {
            db.Entry(tracked).State = EntityState.Detached;
        }

        return await db.TopologyLinks.Where(l => l.Id == linkId).ExecuteDeleteAsync(ct) > 0;
    }

    /// <summary>
    /// Discovered links only: manual links are never re-seen by discovery, so they keep IsActive.
    /// The links are changed as tracked rows, so a scope that already holds them sees the change.
    /// Saves; returns how many links it cleared.
    /// </summary>
    public async Task<int> DeactivateStaleAsync(DateTime olderThanUtc, CancellationToken ct = default)
    {
        var stale = await db.TopologyLinks.Where(l => l.IsActive && !l.IsManual && l.LastSeenUtc < olderThanUtc).ToListAsync(ct);
        foreach (var link in stale) link.IsActive = false;
        await db.SaveChangesAsync(ct);
        return stale.Count;
    }

    public async Task<IReadOnlyList<MapNodePosition>> ListPositionsAsync(string layout, CancellationToken ct = default) =>
        await db.MapNodePositions.Where(p => p.Layout == layout).OrderBy(p => p.DeviceId).ToListAsync(ct);

    /// <summary>
    /// Adds or overwrites the position of each given device under <paramref name="layout"/> (the
    /// positions' own Layout is not used); positions of other devices stay, as the map may show
    /// only one site. For a device given twice, the last position wins. Saves.
    /// </summary>
    public async Task SavePositionsAsync(string layout, IReadOnlyList<MapNodePosition> positions, CancellationToken ct = default)
    {
        var wanted = new Dictionary<int, MapNodePosition>();
        foreach (var position in positions) wanted[position.DeviceId] = position;
        var ids = wanted.Keys.ToList();
        var stored = await db.MapNodePositions.Where(p => p.Layout == layout && ids.Contains(p.DeviceId))
            .ToDictionaryAsync(p => p.DeviceId, ct);

        foreach (var (deviceId, position) in wanted)
        {
            if (!stored.TryGetValue(deviceId, out var row))
            {
                row = new MapNodePosition { Layout = layout, DeviceId = deviceId };
                db.MapNodePositions.Add(row);
            }

            row.X = position.X;
            row.Y = position.Y;
            row.IsPinned = position.IsPinned;
        }

        await db.SaveChangesAsync(ct);
    }

    private static string Key(TopologyLink link)
    {
        var localPort = link.LocalInterfaceId is { } interfaceId ? $"#{interfaceId}" : link.LocalPortName ?? string.Empty;
        var remote = link.RemoteChassisId ?? link.RemoteSystemName ?? link.RemoteManagementAddress ?? string.Empty;
        return string.Join('\u001f', (int)link.Protocol, localPort, remote, link.RemotePortName ?? string.Empty)
            .ToLowerInvariant();
    }
}
