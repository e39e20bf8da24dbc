/*
 * Builds the network map from inventory devices, saved layout positions, open alerts, discovered
 * links and enabled device dependencies, and lets operators add, relabel and remove map links.
 * Each public method opens its own DI scope and resolves the repositories it needs there, so no
 * data is kept between calls. Map edges are deduplicated per unordered device pair, and discovered
 * links win over edges that come only from dependencies. Seeding walks active links between
 * managed devices and records a dependency from the lower-tier device to the higher-tier one,
 * saving once at the end.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Topology;

/// <summary>
/// Holds only the scope factory and logger; every repository is resolved inside the calling
/// method's scope and released when that method returns.
/// </summary>
public sealed class TopologyService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<TopologyService> _logger;

    public TopologyService(IServiceScopeFactory scopeFactory, ILogger<TopologyService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>Build the map model from devices, pinned positions and discovered links. Neighbours that
    /// discovery reported but that are not in the inventory are returned as unmanaged neighbours.</summary>
    public async Task<NetworkMap> BuildMapAsync(string layout = "main", string? site = null, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var devices = scope.ServiceProvider.GetRequiredService<IDeviceRepository>();
        var topology = scope.ServiceProvider.GetRequiredService<ITopologyRepository>();
        var alerts = scope.ServiceProvider.GetRequiredService<IAlertRepository>();
        var interfaces = scope.ServiceProvider.GetRequiredService<IInterfaceRepository>();

        // The site filter is case-insensitive, and a null site keeps every non-deleted device;
        // later steps use the ids collected here to drop links and dependencies whose ends fall
        // outside the map.
        var all = (await devices.FindAsync(d => !d.IsDeleted, ct))
            .Where(d => site == null || string.Equals(d.Site, site, StringComparison.OrdinalIgnoreCase)).ToList();
        var ids = all.Select(d => d.Id).ToHashSet();
        var positions = (await topology.ListPositionsAsync(layout, ct)).ToDictionary(p => p.DeviceId);
        // Alerts without a device id are ignored; devices with no open alerts are absent from this
        // dictionary and get a count of 0 below.
        var openByDevice = (await alerts.ListOpenAsync(null, ct)).Where(a => a.DeviceId.HasValue)
            .GroupBy(a => a.DeviceId!.Value).ToDictionary(g => g.Key, g => g.Count());
        var links = await topology.ListAsync(true, ct);

        // Dependencies also feed topology edges - the operator's chosen paths show on the map.
        var deps = new HashSet<(int, int)>();
        // Details are loaded one device at a time to reach its dependencies; only enabled ones are
        // kept, stored as directed (device, depends-on) pairs.
        foreach (var d in all)
        {
            var full = await devices.GetWithDetailsAsync(d.Id, ct);
            if (full == null) continue;
            foreach (var dep in full.Dependencies.Where(x => x.IsEnabled))
                deps.Add((dep.DeviceId, dep.DependsOnDeviceId));
        }

        var nodes = new List<MapNode>();
        // The count of devices with no saved position fixes the ring's size and spacing before any
        // of them is placed.
        var unplaced = all.Where(d => !positions.ContainsKey(d.Id)).ToList();
        int ringIndex = 0;
        foreach (var d in all)
        {
            bool pinned = false;
            double x, y;
            // Saved positions keep their own pinned flag; auto-placed devices are always unpinned.
            if (positions.TryGetValue(d.Id, out var pos)) { x = pos.X; y = pos.Y; pinned = pos.IsPinned; }
            else
            {
                // Auto-layout: place devices without a saved position on a ring.
                double angle = 2 * Math.PI * ringIndex / Math.Max(1, unplaced.Count);
                // The ring is centred at (500, 400) and grows with the square root of the count.
                // With 4 unplaced devices the radius is 200 + 40 * 2 = 280 and the angles are 0,
                // 90, 180 and 270 degrees, so the first lands at (780, 400) and the second at
                // (500, 680).
                double radius = 200 + 40 * Math.Sqrt(unplaced.Count);
                x = 500 + radius * Math.Cos(angle);
                y = 400 + radius * Math.Sin(angle);
                // Only auto-placed devices advance the index, so they share the ring evenly in
                // inventory order.
                ringIndex++;
            }
            nodes.Add(new MapNode(d.Id, d.Name, d.IpAddress, d.Status, d.Vendor, d.Category, d.Site, x, y, pinned,
                openByDevice.TryGetValue(d.Id, out var open) ? open : 0));
        }

        var edges = new List<MapEdge>();
        var seen = new HashSet<(int, int)>();
        var unmanaged = new List<UnmanagedNeighbor>();

        foreach (var l in links)
        {
            // Links whose local end is not on this map (deleted, or another site) are dropped
            // entirely.
            if (!ids.Contains(l.LocalDeviceId)) continue;
            if (l.RemoteDeviceId.HasValue && ids.Contains(l.RemoteDeviceId.Value))
            {
                // The pair key puts the smaller id first, so a link reported from both ends maps
                // to one key and only the first one seen becomes an edge, with its ports and
                // interface.
                var key = l.LocalDeviceId < l.RemoteDeviceId.Value
                    ? (l.LocalDeviceId, l.RemoteDeviceId.Value) : (l.RemoteDeviceId.Value, l.LocalDeviceId);
                if (!seen.Add(key)) continue;

                double? util = null;
                var status = InterfaceOperStatus.Unknown;
                // Utilisation and status come only from the local interface; a missing percentage
                // counts as 0, so in 30 and out null gives 30.
                if (l.LocalInterfaceId.HasValue && await interfaces.GetByIdAsync(l.LocalInterfaceId.Value, ct) is { } iface)
                {
                    util = Math.Max(iface.InUtilizationPercent ?? 0, iface.OutUtilizationPercent ?? 0);
                    status = iface.OperStatus;
                }
                // The edge is flagged as a dependency when an enabled dependency exists between
                // the two devices in either direction.
                edges.Add(new MapEdge(l.Id, l.LocalDeviceId, l.RemoteDeviceId.Value, l.LocalPortName, l.RemotePortName,
                    l.Protocol, deps.Contains((l.LocalDeviceId, l.RemoteDeviceId.Value)) || deps.Contains((l.RemoteDeviceId.Value, l.LocalDeviceId)),
                    util, status));
            }
            else if (!l.RemoteDeviceId.HasValue)
            {
                // Unmanaged neighbours are not deduplicated; each link with no remote device adds
                // its own entry.
                unmanaged.Add(new UnmanagedNeighbor(l.LocalDeviceId, l.RemoteSystemName, l.RemoteChassisId,
                    l.RemoteManagementAddress, l.RemotePlatform, l.LocalPortName, l.RemotePortName));
            }
        }

        // Dependency edges that have no discovered link still belong on the map.
        foreach (var (a, b) in deps)
        {
            // Both ends must be on this map, since dependencies were collected without the site
            // filter applied to their targets.
            if (!ids.Contains(a) || !ids.Contains(b)) continue;
            var key = a < b ? (a, b) : (b, a);
            // An id of 0 and the Manual protocol mark an edge drawn only from a dependency; the
            // shared key set also keeps a-to-b and b-to-a dependencies from drawing two edges.
            if (seen.Add(key)) edges.Add(new MapEdge(0, a, b, null, null, TopologyProtocol.Manual, true, null, InterfaceOperStatus.Unknown));
        }

        return new NetworkMap(nodes, edges, unmanaged);
    }

    public async Task SavePositionsAsync(string layout, IReadOnlyList<MapNodePosition> positions, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        await scope.ServiceProvider.GetRequiredService<ITopologyRepository>().SavePositionsAsync(layout, positions, ct);
    }

    public async Task<IReadOnlyList<TopologyLink>> ListLinksAsync(bool activeOnly, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<ITopologyRepository>().ListAsync(activeOnly, ct);
    }

    /// <summary>
    /// Draw a connection on the map that discovery did not report. Manual links are flagged
    /// <see cref="TopologyLink.IsManual"/>.
    /// </summary>
    public async Task<Result<TopologyLink>> AddManualLinkAsync(
        int localDeviceId, int remoteDeviceId, string? localPort, string? remotePort, string? notes,
        CancellationToken ct = default)
    {
        // Ids of zero or below count as no device chosen.
        if (localDeviceId <= 0 || remoteDeviceId <= 0)
            return Result<TopologyLink>.Failure("Choose a device at each end of the link.", ResultErrorKind.Validation);
        if (localDeviceId == remoteDeviceId)
            return Result<TopologyLink>.Failure("A link needs two different devices.", ResultErrorKind.Validation);

        using var scope = _scopeFactory.CreateScope();
        var devices = scope.ServiceProvider.GetRequiredService<IDeviceRepository>();
        var topology = scope.ServiceProvider.GetRequiredService<ITopologyRepository>();
        var audit = scope.ServiceProvider.GetRequiredService<IAuditService>();

        var local = await devices.GetByIdAsync(localDeviceId, ct);
        var remote = await devices.GetByIdAsync(remoteDeviceId, ct);
        if (local == null || remote == null)
            return Result<TopologyLink>.Failure("One of those devices is no longer in the inventory.", ResultErrorKind.Validation);

        // An active link in either direction refuses the pair. An inactive one, which the map no
        // longer draws, becomes the manual link in place, keeping its id and first-seen time.
        var pair = (await topology.ListAsync(activeOnly: false, ct)).Where(l =>
            (l.LocalDeviceId == localDeviceId && l.RemoteDeviceId == remoteDeviceId)
         || (l.LocalDeviceId == remoteDeviceId && l.RemoteDeviceId == localDeviceId)).ToList();
        if (pair.Any(l => l.IsActive))
            return Result<TopologyLink>.Failure($"{local.Name} and {remote.Name} are already linked on the map.", ResultErrorKind.Validation);

        // With no active link in the pair, any match is inactive and is reused; otherwise a new
        // link starts with first-seen set to now.
        var link = pair.FirstOrDefault() ?? new TopologyLink { FirstSeenUtc = DateTime.UtcNow };
        // The ends are rewritten in the order the operator gave, even when a reused link was
        // stored the other way round.
        link.LocalDeviceId = localDeviceId;
        link.RemoteDeviceId = remoteDeviceId;
        link.LocalPortName = Clean(localPort);
        link.RemotePortName = Clean(remotePort);
        // The remote's name and address are copied from the inventory device onto the link.
        link.RemoteSystemName = remote.Name;
        link.RemoteManagementAddress = remote.IpAddress;
        link.Protocol = TopologyProtocol.Manual;
        link.IsManual = true;
        link.IsActive = true;
        link.LastSeenUtc = DateTime.UtcNow;
        link.Notes = Clean(notes);
        // A zero id means a new entity to add; a reused link was loaded through this scope's
        // repository, and the update call is passed only the token.
        if (link.Id == 0) await topology.AddLinkAsync(link, ct); else await topology.UpdateLinkAsync(ct);
        await audit.RecordAsync(AuditAction.Create, $"Added a map link between {local.Name} and {remote.Name}",
            "TopologyLink", link.Id.ToString(), ct: ct);
        _logger.LogInformation("Manual topology link added between {Local} and {Remote}.", local.Name, remote.Name);

        return Result<TopologyLink>.Success(link);
    }

    /// <summary>Correct a link's port labels or notes.</summary>
    public async Task<Result> UpdateLinkAsync(int linkId, string? localPort, string? remotePort, string? notes, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var topology = scope.ServiceProvider.GetRequiredService<ITopologyRepository>();
        var audit = scope.ServiceProvider.GetRequiredService<IAuditService>();

        var link = await topology.GetLinkAsync(linkId, ct);
        if (link == null) return Result.NotFound($"Map link {linkId}");

        // Every call overwrites all three fields, so a null or blank argument clears the stored
        // value.
        link.LocalPortName = Clean(localPort);
        link.RemotePortName = Clean(remotePort);
        link.Notes = Clean(notes);
        await topology.UpdateLinkAsync(ct);
        // When the remote end has no managed device, the reported remote system name is used in
        // the audit text.
        await audit.RecordAsync(AuditAction.Update,
            $"Edited the map link between {link.LocalDevice?.Name} and {link.RemoteDevice?.Name ?? link.RemoteSystemName}",
            "TopologyLink", linkId.ToString(), ct: ct);
        return Result.Success();
    }

    public async Task<Result> DeleteLinkAsync(int linkId, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var topology = scope.ServiceProvider.GetRequiredService<ITopologyRepository>();
        var audit = scope.ServiceProvider.GetRequiredService<IAuditService>();

        var link = await topology.GetLinkAsync(linkId, ct);
        if (link == null) return Result.NotFound($"Map link {linkId}");
        // The description and manual flag are captured before deletion, because the log and audit
        // lines after it still need them.
        var description = $"{link.LocalDevice?.Name} to {link.RemoteDevice?.Name ?? link.RemoteSystemName ?? "an unmanaged neighbour"}";
        var manual = link.IsManual;

        // A false result from the delete is reported as not found, the same as a missing link.
        if (!await topology.DeleteLinkAsync(linkId, ct)) return Result.NotFound($"Map link {linkId}");
        await audit.RecordAsync(AuditAction.Delete, $"Removed the map link {description}",
            "TopologyLink", linkId.ToString(), ct: ct);
        _logger.LogInformation("Topology link {Link} removed (manual: {Manual}).", description, manual);
        return Result.Success();
    }

    /// <summary>
    /// Trims and turns null, empty or whitespace-only text into null, so "  Gi0/1 " becomes "Gi0/1"
    /// and "   " becomes null.
    /// </summary>
    private static string? Clean(string? value)
    {
        value = value?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Turn discovered topology into device dependencies, so "upstream is down" suppression and impact analysis
    /// reflect the real network. A device on a lower tier (an access point) depends on the one above it (a switch).
    /// </summary>
    public async Task<int> SeedDependenciesFromTopologyAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var devices = scope.ServiceProvider.GetRequiredService<IDeviceRepository>();
        var topology = scope.ServiceProvider.GetRequiredService<ITopologyRepository>();
        var depRepo = scope.ServiceProvider.GetRequiredService<IRepository<DeviceDependency>>();
        var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        var events = scope.ServiceProvider.GetRequiredService<IEventBus>();

        var all = (await devices.FindAsync(d => !d.IsDeleted, ct)).ToDictionary(d => d.Id);
        var links = await topology.ListAsync(activeOnly: true, ct);
        // Existing pairs are checked in both directions below, so a dependency already recorded
        // either way blocks seeding that pair.
        var existing = (await depRepo.ListAsync(ct)).Select(d => (d.DeviceId, d.DependsOnDeviceId)).ToHashSet();

        int created = 0;
        foreach (var link in links.Where(l => l.RemoteDeviceId != null))
        {
            // Both ends must be non-deleted inventory devices; links to unmanaged neighbours were
            // already filtered out above.
            if (!all.TryGetValue(link.LocalDeviceId, out var a) || !all.TryGetValue(link.RemoteDeviceId!.Value, out var b))
                continue;
            int ta = Tier(a), tb = Tier(b);
            // Equal tiers include a router with a firewall (both 3) and two devices of
            // uncategorised kinds (both 0).
            if (ta == tb) continue; // peers - neither depends on the other
            // The lower tier becomes the child. An access point (1) local and a switch (2) remote
            // gives ta = 1, tb = 2, so the access point depends on the switch.
            var (child, parent) = ta > tb ? (b, a) : (a, b);

            if (existing.Contains((child.Id, parent.Id)) || existing.Contains((parent.Id, child.Id))) continue;

            await depRepo.AddAsync(new DeviceDependency
            {
                DeviceId = child.Id,
                DependsOnDeviceId = parent.Id,
                ViaInterfaceId = child.Id == link.LocalDeviceId ? link.RemoteInterfaceId : link.LocalInterfaceId,
                IsAutoDiscovered = true,
                IsEnabled = true,
                Notes = $"Seeded from {link.Protocol} link {link.LocalPortName} <-> {link.RemotePortName}",
            }, ct);
            // Recording the new pair stops a second link between the same two devices from seeding
            // it again.
            existing.Add((child.Id, parent.Id));
            created++;
        }

        // Changes are saved and the rules-changed event is published only when something was
        // added; otherwise 0 is returned with nothing saved.
        if (created > 0)
        {
            await uow.SaveChangesAsync(ct);
            events.Publish(new RulesChangedEvent("dependency"));
            _logger.LogInformation("Seeded {Count} device dependencies from topology.", created);
        }
        return created;
    }

    /// <summary>Infrastructure tier - lower tiers depend on higher ones.</summary>
    internal static int Tier(Device d) => d.Category switch
    {
        DeviceCategory.Router => 3,
        DeviceCategory.Switch => 2,
        DeviceCategory.Firewall => 3,
        DeviceCategory.AccessPoint => 1,
        DeviceCategory.WirelessController => 1,
        _ => 0,
    };
}
