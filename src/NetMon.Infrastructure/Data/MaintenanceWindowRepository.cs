using Microsoft.EntityFrameworkCore;
using NetMon.Core.Domain.Entities;

namespace NetMon.Infrastructure.Data;

/// <summary>
/// Maintenance windows come with their device rows, and an update of a window (loaded in this
/// scope or another) brings the stored rows in line with <see cref="MaintenanceWindow.Devices"/>.
/// </summary>
public sealed class MaintenanceWindowRepository(NetMonDbContext db) : Repository<MaintenanceWindow>(db)
{
    protected override IQueryable<MaintenanceWindow> Query => Set.Include(w => w.Devices);

    public override Task<MaintenanceWindow?> GetByIdAsync(int id, CancellationToken ct = default) =>
        Query.FirstOrDefaultAsync(w => w.Id == id, ct);

    public override void Update(MaintenanceWindow window)
    {
        var wanted = window.Devices.Select(d => d.DeviceId).ToHashSet();
        var stored = Db.MaintenanceWindowDevices.Where(d => d.MaintenanceWindowId == window.Id).ToList();

        Db.MaintenanceWindowDevices.RemoveRange(stored.Where(d => !wanted.Contains(d.DeviceId)));
        var kept = stored.Where(d => wanted.Contains(d.DeviceId)).ToList();
        var added = wanted.Except(kept.Select(d => d.DeviceId))
            .Select(deviceId => new MaintenanceWindowDevice { MaintenanceWindowId = window.Id, DeviceId = deviceId })
            .ToList();
        Db.MaintenanceWindowDevices.AddRange(added);

        // The window now holds the tracked rows, so change detection finds no second copy of them.
        window.Devices = kept.Concat(added).ToList();
        Db.Entry(window).State = EntityState.Modified;
    }
}
