using Microsoft.EntityFrameworkCore;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;

namespace NetMon.Infrastructure.Data;

/// <summary>
/// Received traps and informs, timed by <see cref="TrapEntry.ReceivedUtc"/>. Reads are not
/// tracked and carry the matched device; the append and the delete run at once, without the unit
/// of work.
/// </summary>
public sealed class TrapRepository(NetMonDbContext db) : ITrapRepository
{
    /// <summary>
    /// Saves the traps at once. They are no longer tracked afterwards, saved or not, so a failed
    /// append does not stay pending in the scope's context.
    /// </summary>
    public async Task AppendAsync(IReadOnlyList<TrapEntry> entries, CancellationToken ct = default)
    {
        if (entries.Count == 0) return;
        db.TrapEntries.AddRange(entries);
        try
        {
            await db.SaveChangesAsync(ct);
        }
        finally
        {
            foreach (var entry in entries) db.Entry(entry).State = EntityState.Detached;
        }
    }

    public Task<PagedResult<TrapEntry>> SearchAsync(TrapQuery query, CancellationToken ct = default) =>
        Paging.PageAsync(Sort(Filter(query).Include(e => e.Device), query), query, ct);

    public Task<int> DeleteOlderThanAsync(DateTime olderThanUtc, CancellationToken ct = default) =>
        OlderThan(olderThanUtc).ExecuteDeleteAsync(ct);

    public Task<int> CountAsync(CancellationToken ct = default) => db.TrapEntries.CountAsync(ct);

    public Task<int> CountOlderThanAsync(DateTime olderThanUtc, CancellationToken ct = default) =>
        OlderThan(olderThanUtc).CountAsync(ct);

    private IQueryable<TrapEntry> OlderThan(DateTime olderThanUtc)
    {
        olderThanUtc = NetMonDbContext.ToUtc(olderThanUtc);
        return db.TrapEntries.Where(e => e.ReceivedUtc < olderThanUtc);
    }

    /// <summary>
    /// Both time bounds are inclusive; TrapOid must match exactly. The instance filter goes
    /// through the matched device, so traps from unknown sources drop out of it. Search matches
    /// summary, trap name and OID, source address and device name as a case-insensitive
    /// substring.
    /// </summary>
    private IQueryable<TrapEntry> Filter(TrapQuery query)
    {
        var rows = db.TrapEntries.AsNoTracking();
        if (query.InstanceId is { } instanceId) rows = rows.Where(e => e.Device!.InstanceId == instanceId);
        if (query.DeviceId is { } deviceId) rows = rows.Where(e => e.DeviceId == deviceId);
        if (!string.IsNullOrWhiteSpace(query.TrapOid))
        {
            var trapOid = query.TrapOid.Trim();
            rows = rows.Where(e => e.TrapOid == trapOid);
        }
        if (query.FromUtc is { } from) rows = rows.Where(e => e.ReceivedUtc >= from);
        if (query.ToUtc is { } to) rows = rows.Where(e => e.ReceivedUtc <= to);
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var pattern = Paging.ContainsPattern(query.Search.Trim());
            rows = rows.Where(e => EF.Functions.ILike(e.Summary, pattern, Paging.Escape)
                || (e.TrapName != null && EF.Functions.ILike(e.TrapName, pattern, Paging.Escape))
                || (e.TrapOid != null && EF.Functions.ILike(e.TrapOid, pattern, Paging.Escape))
                || EF.Functions.ILike(e.SourceIp, pattern, Paging.Escape)
                || (e.DeviceName != null && EF.Functions.ILike(e.DeviceName, pattern, Paging.Escape)));
        }
        return rows;
    }

    /// <summary>The columns SortBy may name.</summary>
    private static readonly string[] SortColumns =
    [
        nameof(TrapEntry.ReceivedUtc), nameof(TrapEntry.SourceIp), nameof(TrapEntry.DeviceName),
        nameof(TrapEntry.TrapOid), nameof(TrapEntry.TrapName), nameof(TrapEntry.MappedSeverity),
    ];

    /// <summary>Newest first unless SortBy names a known column (case-insensitive).</summary>
    private static IQueryable<TrapEntry> Sort(IQueryable<TrapEntry> rows, PagedRequest request) =>
        Paging.OrderByColumn(rows, request, SortColumns, nameof(TrapEntry.ReceivedUtc), e => e.Id);
}
