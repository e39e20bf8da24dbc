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
            var like = Paging.ContainsPattern(query.Search.Trim());
            rows = rows.Where(c => EF.Functions.ILike(c.Name, like, Paging.Escape) || EF.Functions.ILike(c.Description!, like, Paging.Escape) ||
                                   EF.Functions.ILike(c.InterfaceId, like, Paging.Escape) || EF.Functions.ILike(c.InterfaceName!, like, Paging.Escape) ||
                                   EF.Functions.ILike(c.CaptureFilter!, like, Paging.Escape) || EF.Functions.ILike(c.StartedByUsername!, like, Paging.Escape));
        }

        var sorted = Paging.SortByProperty(rows, query, Db.Model, c => c.Id)
            ?? rows.OrderByDescending(c => c.CreatedUtc).ThenByDescending(c => c.Id);
        return await Paging.PageAsync(sorted.Include(c => c.Instance).Include(c => c.Device), query, ct);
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
}
