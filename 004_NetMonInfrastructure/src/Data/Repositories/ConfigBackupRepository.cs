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
            var like = "%" + request.Search.Trim().Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_") + "%";
            rows = rows.Where(b => EF.Functions.ILike(b.DeviceName!, like, @"\") || EF.Functions.ILike(b.Device!.Name, like, @"\") ||
                                   EF.Functions.ILike(b.Label!, like, @"\") || EF.Functions.ILike(b.ChangeSummary!, like, @"\") ||
                                   EF.Functions.ILike(b.ErrorMessage!, like, @"\"));
        }

        var page = Math.Max(1, request.Page);
        var pageSize = Math.Max(1, request.PageSize);
        var total = await rows.CountAsync(ct);
        var items = await Sort(rows, request)
            .Include(b => b.Device)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);
        return new PagedResult<ConfigBackup>(items, total, page, pageSize);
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

    private IQueryable<ConfigBackup> Sort(IQueryable<ConfigBackup> rows, PagedRequest request)
    {
        var property = db.Model.FindEntityType(typeof(ConfigBackup))!.GetProperties()
            .FirstOrDefault(p => string.Equals(p.Name, request.SortBy?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (property is null) return rows.OrderByDescending(b => b.StartedUtc).ThenByDescending(b => b.Id);

        var name = property.Name;
        IOrderedQueryable<ConfigBackup> ordered;
        if (property.IsNullable)
        {
            // Empty values last in either direction.
            var nullsLast = rows.OrderBy(b => EF.Property<object>(b, name) == null);
            ordered = request.SortDescending
                ? nullsLast.ThenByDescending(b => EF.Property<object>(b, name))
                : nullsLast.ThenBy(b => EF.Property<object>(b, name));
        }
        else
        {
            ordered = request.SortDescending
                ? rows.OrderByDescending(b => EF.Property<object>(b, name))
                : rows.OrderBy(b => EF.Property<object>(b, name));
        }

        return ordered.ThenByDescending(b => b.Id);
    }
}
