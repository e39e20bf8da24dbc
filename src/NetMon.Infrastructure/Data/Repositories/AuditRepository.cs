using Microsoft.EntityFrameworkCore;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;

namespace NetMon.Infrastructure.Data;

/// <summary>
/// The audit trail. An append is the whole write for its callers, so it saves at once; reads are
/// not tracked; the delete runs at once.
/// </summary>
public sealed class AuditRepository(NetMonDbContext db) : IAuditRepository
{
    /// <summary>
    /// Saves the entry at once. It is no longer tracked afterwards, saved or not: AuditService
    /// swallows a failed write, which must not stay pending in the caller's context.
    /// </summary>
    public async Task AppendAsync(AuditLog entry, CancellationToken ct = default)
    {
        db.AuditLogs.Add(entry);
        try
        {
            await db.SaveChangesAsync(ct);
        }
        finally
        {
            db.Entry(entry).State = EntityState.Detached;
        }
    }

    /// <summary>
    /// Both time bounds are inclusive; EntityType must match exactly. Search matches description,
    /// user name, entity name and id as a case-insensitive substring. Newest first unless SortBy
    /// names a known column (case-insensitive).
    /// </summary>
    public Task<PagedResult<AuditLog>> SearchAsync(AuditQuery query, CancellationToken ct = default)
    {
        var rows = db.AuditLogs.AsNoTracking();
        if (query.UserId is { } userId) rows = rows.Where(e => e.UserId == userId);
        if (query.Action is { } action) rows = rows.Where(e => e.Action == action);
        if (!string.IsNullOrWhiteSpace(query.EntityType))
        {
            var entityType = query.EntityType.Trim();
            rows = rows.Where(e => e.EntityType == entityType);
        }
        if (query.FromUtc is { } from) rows = rows.Where(e => e.TimestampUtc >= from);
        if (query.ToUtc is { } to) rows = rows.Where(e => e.TimestampUtc <= to);
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var pattern = Paging.ContainsPattern(query.Search.Trim());
            rows = rows.Where(e => EF.Functions.ILike(e.Description, pattern, Paging.Escape)
                || EF.Functions.ILike(e.Username, pattern, Paging.Escape)
                || (e.EntityName != null && EF.Functions.ILike(e.EntityName, pattern, Paging.Escape))
                || (e.EntityId != null && EF.Functions.ILike(e.EntityId, pattern, Paging.Escape)));
        }

        var sorted = Paging.OrderByColumn(rows, query, SortColumns, nameof(AuditLog.TimestampUtc), e => e.Id);
        return Paging.PageAsync(sorted, query, ct);
    }

    public Task<int> DeleteOlderThanAsync(DateTime olderThanUtc, CancellationToken ct = default)
    {
        olderThanUtc = NetMonDbContext.ToUtc(olderThanUtc);
        return db.AuditLogs.Where(e => e.TimestampUtc < olderThanUtc).ExecuteDeleteAsync(ct);
    }

    /// <summary>The columns SortBy may name.</summary>
    private static readonly string[] SortColumns =
    [
        nameof(AuditLog.TimestampUtc), nameof(AuditLog.Username), nameof(AuditLog.Action),
        nameof(AuditLog.EntityType), nameof(AuditLog.Success),
    ];
}
