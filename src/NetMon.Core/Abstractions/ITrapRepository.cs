using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;

namespace NetMon.Core.Abstractions;

/// <summary>SNMP trap persistence — mirrors <see cref="ISyslogRepository"/>.</summary>
public interface ITrapRepository
{
    /// <summary>
    /// Appends a batch of trap entries.
    /// </summary>
    Task AppendAsync(IReadOnlyList<TrapEntry> entries, CancellationToken ct = default);
    /// <summary>
    /// Returns a single page of results matching the query.
    /// </summary>
    Task<PagedResult<TrapEntry>> SearchAsync(TrapQuery query, CancellationToken ct = default);
    /// <summary>
    /// Returns the number of rows removed.
    /// </summary>
    Task<int> DeleteOlderThanAsync(DateTime olderThanUtc, CancellationToken ct = default);
    /// <summary>
    /// Counts all stored traps, regardless of age.
    /// </summary>
    Task<int> CountAsync(CancellationToken ct = default);

    /// <summary>Rows received before <paramref name="olderThanUtc"/> (purge preview — same criterion as <see cref="DeleteOlderThanAsync"/>).</summary>
    Task<int> CountOlderThanAsync(DateTime olderThanUtc, CancellationToken ct = default);
}
