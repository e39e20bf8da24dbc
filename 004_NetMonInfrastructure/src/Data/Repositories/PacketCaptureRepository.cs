using Microsoft.EntityFrameworkCore;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Infrastructure.Data;

/// <summary>Packet capture sessions. "Active" means Pending or Running, as <see cref="PacketCapture.IsActive"/>.</summary>
public sealed class PacketCaptureRepository(NetMonDbContext db) : Repository<PacketCapture>(db), IPacketCaptureRepository
{
    /// <summary>
    /// Filters, search (name, description, interface, capture filter, starting user;
    /// case-insensitive), sort and paging run in SQL. FromUtc/ToUtc bound StartedUtc, so a capture
    /// that has not started falls outside any bound. SortBy is a mapped property name in any case;
    /// empty or unknown gives newest first (CreatedUtc descending). Rows come with instance and
    /// device for their names.
    /// </summary>
    public async Task<PagedResult<PacketCapture>> SearchAsync(CaptureQuery query, CancellationToken ct = default)
    {
        var rows = Set.AsQueryable();
        if (query.InstanceId is { } instanceId) rows = rows.Where(c => c.InstanceId == instanceId);
        if (query.DeviceId is { } deviceId) rows = rows.Where(c => c.DeviceId == deviceId);
        if (query.Status is { } status) rows = rows.Where(c => c.Status == status);
        if (query.FromUtc is { } from) rows = rows.Where(c => c.StartedUtc >= from);
        if (query.ToUtc is { } to) rows = rows.Where(c => c.StartedUtc <= to);
        if (query.ActiveOnly) rows = rows.Where(c => c.Status == CaptureStatus.Pending || c.Status == CaptureStatus.Running);

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var like = "%" + query.Search.Trim().Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_") + "%";
            rows = rows.Where(c => EF.Functions.ILike(c.Name, like, @"\") || EF.Functions.ILike(c.Description!, like, @"\") ||
                                   EF.Functions.ILike(c.InterfaceId, like, @"\") || EF.Functions.ILike(c.InterfaceName!, like, @"\") ||
                                   EF.Functions.ILike(c.CaptureFilter!, like, @"\") || EF.Functions.ILike(c.StartedByUsername!, like, @"\"));
        }

        var page = Math.Max(1, query.Page);
        var pageSize = Math.Max(1, query.PageSize);
        var total = await rows.CountAsync(ct);
        var items = await Sort(rows, query)
            .Include(c => c.Instance)
            .Include(c => c.Device)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);
        return new PagedResult<PacketCapture>(items, total, page, pageSize);
    }

    /// <summary>Pending and Running captures, oldest first.</summary>
    public async Task<IReadOnlyList<PacketCapture>> ListActiveAsync(CancellationToken ct = default) =>
        await Set.Where(c => c.Status == CaptureStatus.Pending || c.Status == CaptureStatus.Running)
            .OrderBy(c => c.CreatedUtc).ThenBy(c => c.Id)
            .ToListAsync(ct);

    /// <summary>
    /// Captures that are neither pinned nor active and that ended (StoppedUtc, else StartedUtc,
    /// else CreatedUtc) before the cutoff; oldest first.
    /// </summary>
    public async Task<IReadOnlyList<PacketCapture>> ListExpiredAsync(DateTime olderThanUtc, CancellationToken ct = default) =>
        await Set.Where(c => !c.IsPinned &&
                             c.Status != CaptureStatus.Pending && c.Status != CaptureStatus.Running &&
                             (c.StoppedUtc ?? c.StartedUtc ?? c.CreatedUtc) < olderThanUtc)
            .OrderBy(c => c.StoppedUtc ?? c.StartedUtc ?? c.CreatedUtc).ThenBy(c => c.Id)
            .ToListAsync(ct);

    /// <summary>Sum of FileSizeBytes over captures with a file on disk (<see cref="PacketCapture.HasFile"/>).</summary>
    public Task<long> TotalBytesOnDiskAsync(CancellationToken ct = default) =>
        Set.Where(c => c.FilePath != null && c.FilePath.Trim() != "" &&
                       c.Status != CaptureStatus.Purged && c.Status != CaptureStatus.Pending)
            .SumAsync(c => c.FileSizeBytes, ct);

    private IQueryable<PacketCapture> Sort(IQueryable<PacketCapture> rows, PagedRequest request)
    {
        var property = Db.Model.FindEntityType(typeof(PacketCapture))!.GetProperties()
            .FirstOrDefault(p => string.Equals(p.Name, request.SortBy?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (property is null) return rows.OrderByDescending(c => c.CreatedUtc).ThenByDescending(c => c.Id);

        var name = property.Name;
        IOrderedQueryable<PacketCapture> ordered;
        if (property.IsNullable)
        {
            // Empty values last in either direction.
            var nullsLast = rows.OrderBy(c => EF.Property<object>(c, name) == null);
            ordered = request.SortDescending
                ? nullsLast.ThenByDescending(c => EF.Property<object>(c, name))
                : nullsLast.ThenBy(c => EF.Property<object>(c, name));
        }
        else
        {
            ordered = request.SortDescending
                ? rows.OrderByDescending(c => EF.Property<object>(c, name))
                : rows.OrderBy(c => EF.Property<object>(c, name));
        }

        return ordered.ThenBy(c => c.Id);
    }
}
