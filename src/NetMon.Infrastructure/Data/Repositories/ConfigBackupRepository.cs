using Microsoft.EntityFrameworkCore;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Infrastructure.Data;

/// <summary>
/// Configuration backup rows (the content lives on disk). "Newest" orders by StartedUtc, then id.
/// A successful backup is one whose fetch worked: Succeeded, Changed or Unchanged. Writes leave
/// saving to <see cref="IUnitOfWork"/>.
/// </summary>
public sealed class ConfigBackupRepository(NetMonDbContext db) : IConfigBackupRepository
{
    /// <summary>With its device (the download names the file after it); tracked.</summary>
    public Task<ConfigBackup?> GetAsync(long id, CancellationToken ct = default) =>
        db.ConfigBackups.Include(b => b.Device).FirstOrDefaultAsync(b => b.Id == id, ct);

    public Task<ConfigBackup?> LatestSuccessfulAsync(int deviceId, ConfigKind kind, CancellationToken ct = default) =>
        db.ConfigBackups
            .Where(b => b.DeviceId == deviceId && b.Kind == kind &&
                        (b.Status == ConfigBackupStatus.Succeeded || b.Status == ConfigBackupStatus.Changed ||
                         b.Status == ConfigBackupStatus.Unchanged))
            .OrderByDescending(b => b.StartedUtc).ThenByDescending(b => b.Id)
            .FirstOrDefaultAsync(ct);

    public async Task<IReadOnlyList<ConfigBackup>> ListByDeviceAsync(int deviceId, int count, CancellationToken ct = default) =>
        await db.ConfigBackups.Where(b => b.DeviceId == deviceId)
            .OrderByDescending(b => b.StartedUtc).ThenByDescending(b => b.Id)
            .Take(count)
            .ToListAsync(ct);

    /// <summary>
    /// Filters, search (device name, label, change summary, error; case-insensitive), sort and paging
    /// run in SQL; the instance is the device's. SortBy is a mapped property name in any case; empty
    /// or unknown gives newest first. Rows come with their device.
    /// </summary>
    public async Task<PagedResult<ConfigBackup>> SearchAsync(PagedRequest request, int? deviceId, ConfigBackupStatus? status,
        int? instanceId = null, CancellationToken ct = default)
    {
        var rows = db.ConfigBackups.AsQueryable();
        if (deviceId is { } device) rows = rows.Where(b => b.DeviceId == device);
        if (status is { } wanted) rows = rows.Where(b => b.Status == wanted);
        if (instanceId is { } instance) rows = rows.Where(b => b.Device!.InstanceId == instance);

        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            var like = Paging.ContainsPattern(request.Search.Trim());
            rows = rows.Where(b => EF.Functions.ILike(b.DeviceName!, like, Paging.Escape) || EF.Functions.ILike(b.Device!.Name, like, Paging.Escape) ||
                                   EF.Functions.ILike(b.Label!, like, Paging.Escape) || EF.Functions.ILike(b.ChangeSummary!, like, Paging.Escape) ||
                                   EF.Functions.ILike(b.ErrorMessage!, like, Paging.Escape));
        }

        var sorted = Paging.SortByProperty(rows, request, db.Model, b => b.Id, idDescending: true)
            ?? rows.OrderByDescending(b => b.StartedUtc).ThenByDescending(b => b.Id);
        return await Paging.PageAsync(sorted.Include(b => b.Device), request, ct);
    }

    public async Task AddAsync(ConfigBackup backup, CancellationToken ct = default) => await db.ConfigBackups.AddAsync(backup, ct);

    /// <summary>Marks the backup, which may come from another scope, as changed.</summary>
    public void Update(ConfigBackup backup) => db.ConfigBackups.Update(backup);

    /// <summary>
    /// Unpinned backups started before the cutoff that are not among the newest
    /// <paramref name="keepPerDevice"/> backups of their device (pinned and failed ones count
    /// towards those). Ranked in SQL; oldest first.
    /// </summary>
    public async Task<IReadOnlyList<ConfigBackup>> ListExpiredAsync(DateTime olderThanUtc, int keepPerDevice, CancellationToken ct = default) =>
        await db.ConfigBackups
            .Where(b => !b.IsPinned && b.StartedUtc < olderThanUtc &&
                        db.ConfigBackups.Count(n => n.DeviceId == b.DeviceId &&
                                                    (n.StartedUtc > b.StartedUtc || (n.StartedUtc == b.StartedUtc && n.Id > b.Id)))
                        >= keepPerDevice)
            .OrderBy(b => b.StartedUtc).ThenBy(b => b.Id)
            .ToListAsync(ct);

    public void Remove(ConfigBackup backup) => db.ConfigBackups.Remove(backup);
}
