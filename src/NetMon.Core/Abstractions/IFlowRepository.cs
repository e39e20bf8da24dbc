/*
 * Storage contract for decoded flow records: appending batches, paged search, top-N and trend
 * aggregates, and age-based cleanup and counting.
 */
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;

namespace NetMon.Core.Abstractions;

public interface IFlowRepository
{
    Task AppendAsync(IReadOnlyList<NetFlowRecord> records, CancellationToken ct = default);
    Task<PagedResult<NetFlowRecord>> SearchAsync(FlowQuery query, CancellationToken ct = default);
    Task<IReadOnlyList<FlowAggregate>> TopTalkersAsync(FlowQuery query, int count, CancellationToken ct = default);
    Task<IReadOnlyList<FlowAggregate>> TopByFieldAsync(FlowQuery query, FlowGroupField field, int count, CancellationToken ct = default);
    /// <summary>
    /// Each tuple is one time bucket of the given width. It holds the bucket's start time and the
    /// total bytes and flows that fall in it.
    /// </summary>
    Task<IReadOnlyList<(DateTime BucketStartUtc, long Bytes, long Flows)>> TrendAsync(FlowQuery query, TimeSpan bucket, CancellationToken ct = default);
    Task<int> DeleteOlderThanAsync(DateTime olderThanUtc, CancellationToken ct = default);
    Task<int> CountAsync(CancellationToken ct = default);
    /// <summary>
    /// Takes the same cut-off as DeleteOlderThanAsync, so the rows a delete would remove can be
    /// counted first.
    /// </summary>
    Task<int> CountOlderThanAsync(DateTime olderThanUtc, CancellationToken ct = default);
}
