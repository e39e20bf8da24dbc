using Microsoft.EntityFrameworkCore;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Infrastructure.Data;

/// <summary>
/// Monitoring instances. The counter refresh and the device moves change tracked rows and leave
/// saving to <see cref="IUnitOfWork"/>, so a move and the removal of the emptied instance commit
/// together.
/// </summary>
public sealed class MonitoringInstanceRepository(NetMonDbContext db)
    : Repository<MonitoringInstance>(db), IMonitoringInstanceRepository
{
    /// <summary>The instance flagged default; should several be flagged, the first in display order.</summary>
    public Task<MonitoringInstance?> GetDefaultAsync(CancellationToken ct = default) =>
        Ordered(Set.Where(i => i.IsDefault)).FirstOrDefaultAsync(ct);

    /// <summary>Names are compared ignoring case, as the instance service does for uniqueness.</summary>
    public Task<MonitoringInstance?> GetByNameAsync(string name, CancellationToken ct = default)
    {
        var wanted = name.Trim().ToLower();
        return Ordered(Set.Where(i => i.Name.ToLower() == wanted)).FirstOrDefaultAsync(ct);
    }

    /// <summary>By SortOrder, then name. Without includeDisabled, Disabled instances are left out (Paused ones stay).</summary>
    public async Task<IReadOnlyList<MonitoringInstance>> ListOrderedAsync(bool includeDisabled = true, CancellationToken ct = default) =>
        await Ordered(Set.Where(i => includeDisabled || i.State != InstanceState.Disabled)).ToListAsync(ct);

    /// <summary>Instances in a state that polls (<see cref="MonitoringInstance.IsPollingActive"/>: Enabled or Paused).</summary>
    public async Task<IReadOnlyList<int>> ListPollingActiveIdsAsync(CancellationToken ct = default) =>
        await Set.Where(i => i.State == InstanceState.Enabled || i.State == InstanceState.Paused)
            .OrderBy(i => i.Id)
            .Select(i => i.Id)
            .ToListAsync(ct);

    /// <summary>
    /// Sets DeviceCount (devices not deleted), DevicesUp (status Up) and DevicesDown (status Down)
    /// on every instance from one grouped count, and stamps CountersUpdatedUtc. Does not save.
    /// </summary>
    public async Task RefreshCountersAsync(CancellationToken ct = default)
    {
        var counts = await Db.Devices.Where(d => !d.IsDeleted)
            .GroupBy(d => d.InstanceId)
            .Select(g => new
            {
                InstanceId = g.Key,
                Total = g.Count(),
                Up = g.Count(d => d.Status == DeviceStatus.Up),
                Down = g.Count(d => d.Status == DeviceStatus.Down),
            })
            .ToDictionaryAsync(c => c.InstanceId, ct);

        var now = DateTime.UtcNow;
        foreach (var instance in await Set.ToListAsync(ct))
        {
            counts.TryGetValue(instance.Id, out var count);
            instance.DeviceCount = count?.Total ?? 0;
            instance.DevicesUp = count?.Up ?? 0;
            instance.DevicesDown = count?.Down ?? 0;
            instance.CountersUpdatedUtc = now;
        }
    }

    /// <summary>
    /// Every device of the instance, soft-deleted ones included, so none still refers to it when it
    /// is removed. Returns how many moved. Does not save.
    /// </summary>
    public async Task<int> ReassignDevicesAsync(int fromInstanceId, int toInstanceId, CancellationToken ct = default)
    {
        if (fromInstanceId == toInstanceId) return 0;
        var devices = await Db.Devices.Where(d => d.InstanceId == fromInstanceId).ToListAsync(ct);
        foreach (var device in devices) device.InstanceId = toInstanceId;
        return devices.Count;
    }

    /// <summary>
    /// Returns how many of the devices changed instance; unknown ids and devices already there
    /// are not counted. Does not save.
    /// </summary>
    public async Task<int> MoveDevicesAsync(IReadOnlyCollection<int> deviceIds, int toInstanceId, CancellationToken ct = default)
    {
        var ids = deviceIds.Distinct().ToList();
        if (ids.Count == 0) return 0;
        var devices = await Db.Devices.Where(d => ids.Contains(d.Id) && d.InstanceId != toInstanceId).ToListAsync(ct);
        foreach (var device in devices) device.InstanceId = toInstanceId;
        return devices.Count;
    }

    private static IQueryable<MonitoringInstance> Ordered(IQueryable<MonitoringInstance> query) =>
        query.OrderBy(i => i.SortOrder).ThenBy(i => i.Name).ThenBy(i => i.Id);
}
