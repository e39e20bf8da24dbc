using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Persistence contract for the immutable audit trail.
/// </summary>
public interface IAuditRepository
{
    /// <summary>Appends an entry. Audit rows are never updated.</summary>
    Task AppendAsync(AuditLog entry, CancellationToken ct = default);

    /// <summary>Returns a page of entries matching the filter.</summary>
    Task<PagedResult<AuditLog>> SearchAsync(AuditQuery query, CancellationToken ct = default);

    /// <summary>Deletes entries recorded before the supplied cutoff. Returns rows removed.</summary>
    Task<int> DeleteOlderThanAsync(DateTime olderThanUtc, CancellationToken ct = default);
}
