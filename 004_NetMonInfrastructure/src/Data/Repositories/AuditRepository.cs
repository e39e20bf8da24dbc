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
            var pattern = LogPaging.ContainsPattern(query.Search.Trim());
            rows = rows.Where(e => EF.Functions.ILike(e.Description, pattern, LogPaging.Escape)
                || EF.Functions.ILike(e.Username, pattern, LogPaging.Escape)
                || (e.EntityName != null && EF.Functions.ILike(e.EntityName, pattern, LogPaging.Escape))
                || (e.EntityId != null && EF.Functions.ILike(e.EntityId, pattern, LogPaging.Escape)));
        }

        var descending = query.SortDescending;
        var sorted = query.SortBy?.ToLowerInvariant() switch
        {
            "timestamputc" => LogPaging.Order(rows, e => e.TimestampUtc, descending, e => e.Id),
            "username" => LogPaging.Order(rows, e => e.Username, descending, e => e.Id),
            "action" => LogPaging.Order(rows, e => e.Action, descending, e => e.Id),
            "entitytype" => LogPaging.Order(rows, e => e.EntityType, descending, e => e.Id),
            "success" => LogPaging.Order(rows, e => e.Success, descending, e => e.Id),
            _ => LogPaging.Order(rows, e => e.TimestampUtc, true, e => e.Id),
        };
        return LogPaging.PageAsync(sorted, query, ct);
    }

    public Task<int> DeleteOlderThanAsync(DateTime olderThanUtc, CancellationToken ct = default)
    {
        olderThanUtc = NetMonDbContext.ToUtc(olderThanUtc);
        return db.AuditLogs.Where(e => e.TimestampUtc < olderThanUtc).ExecuteDeleteAsync(ct);
    }
}
