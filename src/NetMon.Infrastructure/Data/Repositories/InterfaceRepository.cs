using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Infrastructure.Data;

/// <summary>
/// Interface rows. The fleet-wide reads (search, top, down count) cover interfaces that are still
/// present on devices that are not deleted; the per-device list leaves absent ones out unless
/// asked.
/// </summary>
public sealed class InterfaceRepository(NetMonDbContext db) : Repository<NetworkInterface>(db), IInterfaceRepository
{
    /// <summary>With its device, whose name the interface views show.</summary>
    public override Task<NetworkInterface?> GetByIdAsync(int id, CancellationToken ct = default) =>
        Set.Include(i => i.Device).FirstOrDefaultAsync(i => i.Id == id, ct);

    /// <summary>Ordered by ifIndex.</summary>
    public async Task<IReadOnlyList<NetworkInterface>> ListByDeviceAsync(int deviceId, bool includeAbsent = false, CancellationToken ct = default) =>
        await Set.Where(i => i.DeviceId == deviceId && (includeAbsent || i.IsPresent))
            .OrderBy(i => i.IfIndex).ThenBy(i => i.Id)
            .ToListAsync(ct);

    public Task<NetworkInterface?> GetByIfIndexAsync(int deviceId, int ifIndex, CancellationToken ct = default) =>
        Set.Where(i => i.DeviceId == deviceId && i.IfIndex == ifIndex).OrderBy(i => i.Id).FirstOrDefaultAsync(ct);

    /// <summary>
    /// Filters, search (name, alias, description; case-insensitive), sort and paging run in SQL.
    /// ProblemsOnly keeps what the device page calls a problem: unexpectedly down (admin up, oper
    /// down or lower-layer down) or any counted in/out errors. MinSpeedMbps compares the effective
    /// speed. SortBy is a mapped property name in any case (Name when empty or unknown), except
    /// that "SpeedBps" sorts by the effective speed and "InUtilizationPercent" by the larger of
    /// in and out utilisation, the values the interface list shows in those columns. Rows come
    /// with their device.
    /// </summary>
    public async Task<PagedResult<NetworkInterface>> SearchAsync(InterfaceQuery query, CancellationToken ct = default)
    {
        var rows = Fleet();
        if (query.InstanceId is { } instanceId) rows = rows.Where(i => i.Device!.InstanceId == instanceId);
        if (query.DeviceId is { } deviceId) rows = rows.Where(i => i.DeviceId == deviceId);
        if (query.OperStatus is { } oper) rows = rows.Where(i => i.OperStatus == oper);
        if (query.AdminStatus is { } admin) rows = rows.Where(i => i.AdminStatus == admin);
        if (query.Monitored is { } monitored) rows = rows.Where(i => i.IsMonitored == monitored);
        if (query.UplinksOnly is { } uplinks) rows = rows.Where(i => i.IsUplink == uplinks);
        if (query.ProblemsOnly)
        {
            rows = rows.Where(i =>
                (i.AdminStatus == InterfaceAdminStatus.Up &&
                 (i.OperStatus == InterfaceOperStatus.Down || i.OperStatus == InterfaceOperStatus.LowerLayerDown)) ||
                i.TotalInErrors + i.TotalOutErrors > 0);
        }

        if (query.MinSpeedMbps is { } minMbps)
        {
            var minBps = minMbps * 1_000_000L;
            rows = rows.Where(i => (i.SpeedOverrideBps ?? i.SpeedBps) >= minBps);
        }

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var like = Paging.ContainsPattern(query.Search.Trim());
            rows = rows.Where(i => EF.Functions.ILike(i.Name, like, Paging.Escape) || EF.Functions.ILike(i.Alias!, like, Paging.Escape) ||
                                   EF.Functions.ILike(i.Description!, like, Paging.Escape));
        }

        return await Paging.PageAsync(Sort(rows, query).Include(i => i.Device), query, ct);
    }

    /// <summary>
    /// Monitored interfaces that are up and have a utilisation reading, busiest first by the
    /// larger of in and out; with their device. An instance id narrows them to that instance's devices.
    /// </summary>
    public async Task<IReadOnlyList<NetworkInterface>> TopByUtilizationAsync(int count, CancellationToken ct = default, int? instanceId = null) =>
        await Fleet()
            .Where(i => instanceId == null || i.Device!.InstanceId == instanceId)
            .Where(i => i.IsMonitored && i.OperStatus == InterfaceOperStatus.Up &&
                        (i.InUtilizationPercent != null || i.OutUtilizationPercent != null))
            .OrderByDescending(Utilization).ThenBy(i => i.Id)
            .Include(i => i.Device)
            .Take(count)
            .ToListAsync(ct);

    /// <summary>Monitored interfaces that are unexpectedly down: admin up, oper down or lower-layer down.</summary>
    public Task<int> CountDownAsync(CancellationToken ct = default) =>
        Fleet().CountAsync(i => i.IsMonitored && i.AdminStatus == InterfaceAdminStatus.Up &&
                                (i.OperStatus == InterfaceOperStatus.Down || i.OperStatus == InterfaceOperStatus.LowerLayerDown), ct);

    /// <summary>The larger of in and out utilisation, a missing figure counting as 0.</summary>
    private static readonly Expression<Func<NetworkInterface, double>> Utilization =
        i => Math.Max(i.InUtilizationPercent ?? 0, i.OutUtilizationPercent ?? 0);

    /// <summary>Interfaces still reported by devices that are not deleted.</summary>
    private IQueryable<NetworkInterface> Fleet() => Set.Where(i => i.IsPresent && !i.Device!.IsDeleted);

    /// <summary>
    /// "SpeedBps" and "InUtilizationPercent" by the values the list shows, any other mapped property
    /// by <see cref="Paging.SortByProperty"/>, Name when SortBy names none; Id breaks ties.
    /// </summary>
    private IQueryable<NetworkInterface> Sort(IQueryable<NetworkInterface> rows, PagedRequest request)
    {
        var sortBy = request.SortBy?.Trim();
        IOrderedQueryable<NetworkInterface> ordered;
        if (string.Equals(sortBy, nameof(NetworkInterface.SpeedBps), StringComparison.OrdinalIgnoreCase))
        {
            ordered = request.SortDescending
                ? rows.OrderByDescending(i => i.SpeedOverrideBps ?? i.SpeedBps)
                : rows.OrderBy(i => i.SpeedOverrideBps ?? i.SpeedBps);
        }
        else if (string.Equals(sortBy, nameof(NetworkInterface.InUtilizationPercent), StringComparison.OrdinalIgnoreCase))
        {
            ordered = request.SortDescending ? rows.OrderByDescending(Utilization) : rows.OrderBy(Utilization);
        }
        else
        {
            return Paging.SortByProperty(rows, request, Db.Model, i => i.Id)
                ?? (request.SortDescending ? rows.OrderByDescending(i => i.Name) : rows.OrderBy(i => i.Name)).ThenBy(i => i.Id);
        }

        return ordered.ThenBy(i => i.Id);
    }
}
