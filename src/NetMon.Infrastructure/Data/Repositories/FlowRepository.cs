using System.Globalization;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;

namespace NetMon.Infrastructure.Data;

/// <summary>
/// Decoded flow records. Every time filter, trend bucket and retention cut uses
/// <see cref="NetFlowRecord.ReceivedUtc"/>, the collector's own (indexed) clock, not the
/// exporter-reported flow times. Aggregations run in SQL; reads are not tracked; the append and
/// the delete run at once, without the unit of work.
/// </summary>
public sealed class FlowRepository(NetMonDbContext db) : IFlowRepository
{
    /// <summary>The key shown for a group whose field is not set (no application, no ASN).</summary>
    private const string Unknown = "unknown";

    /// <summary>
    /// Saves the records at once. They are no longer tracked afterwards, saved or not, so a failed
    /// append does not stay pending in the scope's context.
    /// </summary>
    public async Task AppendAsync(IReadOnlyList<NetFlowRecord> records, CancellationToken ct = default)
    {
        if (records.Count == 0) return;
        db.FlowRecords.AddRange(records);
        try
        {
            await db.SaveChangesAsync(ct);
        }
        finally
        {
            foreach (var record in records) db.Entry(record).State = EntityState.Detached;
        }
    }

    public Task<PagedResult<NetFlowRecord>> SearchAsync(FlowQuery query, CancellationToken ct = default) =>
        Paging.PageAsync(Sort(Filter(query).Include(f => f.Device), query), query, ct);

    /// <summary>
    /// The busiest conversations: Key is the source address, SecondaryKey the destination (one
    /// direction per row). The Traffic page shows these as its conversation view, the report as
    /// its top talkers.
    /// </summary>
    public Task<IReadOnlyList<FlowAggregate>> TopTalkersAsync(FlowQuery query, int count, CancellationToken ct = default) =>
        TopAsync(Filter(query), f => new { f.SourceIp, f.DestinationIp }, k => (k.SourceIp, k.DestinationIp), count, ct);

    /// <summary>
    /// Groups by one field and ranks the groups by bytes. Numbers (protocol, port, ASN) are keyed
    /// as their decimal text; groups with no application or ASN are keyed "unknown".
    /// Conversation gives the same rows as <see cref="TopTalkersAsync"/>. Percent is each
    /// group's share of all bytes matching the filter.
    /// </summary>
    public Task<IReadOnlyList<FlowAggregate>> TopByFieldAsync(FlowQuery query, FlowGroupField field, int count,
        CancellationToken ct = default)
    {
        var rows = Filter(query);
        return field switch
        {
            FlowGroupField.SourceIp => TopAsync(rows, f => f.SourceIp, k => (k, null), count, ct),
            FlowGroupField.DestinationIp => TopAsync(rows, f => f.DestinationIp, k => (k, null), count, ct),
            FlowGroupField.Conversation => TopTalkersAsync(query, count, ct),
            FlowGroupField.Protocol => TopAsync(rows, f => f.IpProtocol, k => (Text(k), null), count, ct),
            FlowGroupField.Application => TopAsync(rows, f => f.ApplicationName, k => (k ?? Unknown, null), count, ct),
            FlowGroupField.DestinationPort => TopAsync(rows, f => f.DestinationPort, k => (Text(k), null), count, ct),
            FlowGroupField.SourceAsn => TopAsync(rows, f => f.SourceAsn, k => (Text(k), null), count, ct),
            FlowGroupField.DestinationAsn => TopAsync(rows, f => f.DestinationAsn, k => (Text(k), null), count, ct),
            _ => throw new ArgumentOutOfRangeException(nameof(field), field, null),
        };
    }

    /// <summary>
    /// Buckets are counted from FromUtc (from the Unix epoch when there is none), so a one-hour
    /// window in 5-minute buckets gives at most 12 rows. Only buckets holding records are
    /// returned, oldest first.
    /// </summary>
    public async Task<IReadOnlyList<(DateTime BucketStartUtc, long Bytes, long Flows)>> TrendAsync(
        FlowQuery query, TimeSpan bucket, CancellationToken ct = default)
    {
        if (bucket <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(bucket), bucket, "The bucket must be positive.");

        var start = query.FromUtc is { } from ? NetMonDbContext.ToUtc(from) : DateTime.UnixEpoch;
        var seconds = bucket.TotalSeconds;
        var buckets = await Filter(query)
            .GroupBy(f => Math.Floor((f.ReceivedUtc - start).TotalSeconds / seconds))
            .Select(g => new { Index = g.Key, Bytes = g.Sum(f => f.Bytes), Flows = g.LongCount() })
            .OrderBy(b => b.Index)
            .ToListAsync(ct);
        return buckets.Select(b => (start.AddSeconds(b.Index * seconds), b.Bytes, b.Flows)).ToList();
    }

    public Task<int> DeleteOlderThanAsync(DateTime olderThanUtc, CancellationToken ct = default) =>
        OlderThan(olderThanUtc).ExecuteDeleteAsync(ct);

    public Task<int> CountAsync(CancellationToken ct = default) => db.FlowRecords.CountAsync(ct);

    public Task<int> CountOlderThanAsync(DateTime olderThanUtc, CancellationToken ct = default) =>
        OlderThan(olderThanUtc).CountAsync(ct);

    private IQueryable<NetFlowRecord> OlderThan(DateTime olderThanUtc)
    {
        olderThanUtc = NetMonDbContext.ToUtc(olderThanUtc);
        return db.FlowRecords.Where(f => f.ReceivedUtc < olderThanUtc);
    }

    /// <summary>Groups, ranks by bytes (then packets) and labels the top groups.</summary>
    private static async Task<IReadOnlyList<FlowAggregate>> TopAsync<TKey>(
        IQueryable<NetFlowRecord> rows,
        Expression<Func<NetFlowRecord, TKey>> groupBy,
        Func<TKey, (string Key, string? SecondaryKey)> label,
        int count,
        CancellationToken ct)
    {
        var totalBytes = await rows.SumAsync(f => f.Bytes, ct);
        var groups = await rows
            .GroupBy(groupBy)
            .Select(g => new FlowGroup<TKey>
            {
                Key = g.Key,
                Bytes = g.Sum(f => f.Bytes),
                Packets = g.Sum(f => f.Packets),
                Flows = g.Count(),
            })
            .OrderByDescending(g => g.Bytes).ThenByDescending(g => g.Packets)
            .Take(count)
            .ToListAsync(ct);

        return groups.Select(g =>
        {
            var (key, secondaryKey) = label(g.Key);
            var percent = totalBytes > 0 ? 100.0 * g.Bytes / totalBytes : 0;
            return new FlowAggregate(key, secondaryKey, g.Bytes, g.Packets, g.Flows, percent);
        }).ToList();
    }

    private static string Text(int? number) =>
        number?.ToString(CultureInfo.InvariantCulture) ?? Unknown;

    /// <summary>
    /// Both time bounds are inclusive. Port matches either end of the flow and IfIndex either
    /// interface. The instance filter goes through the exporter's device, so flows from unknown
    /// exporters drop out of it. Search matches both addresses, host names and the application as
    /// a case-insensitive substring.
    /// </summary>
    private IQueryable<NetFlowRecord> Filter(FlowQuery query)
    {
        var rows = db.FlowRecords.AsNoTracking();
        if (query.InstanceId is { } instanceId) rows = rows.Where(f => f.Device!.InstanceId == instanceId);
        if (query.DeviceId is { } deviceId) rows = rows.Where(f => f.DeviceId == deviceId);
        if (!string.IsNullOrWhiteSpace(query.ExporterIp))
        {
            var exporterIp = query.ExporterIp.Trim();
            rows = rows.Where(f => f.ExporterIp == exporterIp);
        }
        if (query.FromUtc is { } from) rows = rows.Where(f => f.ReceivedUtc >= from);
        if (query.ToUtc is { } to) rows = rows.Where(f => f.ReceivedUtc <= to);
        if (!string.IsNullOrWhiteSpace(query.SourceIp))
        {
            var sourceIp = query.SourceIp.Trim();
            rows = rows.Where(f => f.SourceIp == sourceIp);
        }
        if (!string.IsNullOrWhiteSpace(query.DestinationIp))
        {
            var destinationIp = query.DestinationIp.Trim();
            rows = rows.Where(f => f.DestinationIp == destinationIp);
        }
        if (query.Port is { } port) rows = rows.Where(f => f.SourcePort == port || f.DestinationPort == port);
        if (query.IpProtocol is { } protocol) rows = rows.Where(f => f.IpProtocol == protocol);
        if (query.IfIndex is { } ifIndex) rows = rows.Where(f => f.InputIfIndex == ifIndex || f.OutputIfIndex == ifIndex);
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var pattern = Paging.ContainsPattern(query.Search.Trim());
            rows = rows.Where(f => EF.Functions.ILike(f.SourceIp, pattern, Paging.Escape)
                || EF.Functions.ILike(f.DestinationIp, pattern, Paging.Escape)
                || (f.SourceHostname != null && EF.Functions.ILike(f.SourceHostname, pattern, Paging.Escape))
                || (f.DestinationHostname != null && EF.Functions.ILike(f.DestinationHostname, pattern, Paging.Escape))
                || (f.ApplicationName != null && EF.Functions.ILike(f.ApplicationName, pattern, Paging.Escape)));
        }
        return rows;
    }

    /// <summary>The columns SortBy may name.</summary>
    private static readonly string[] SortColumns =
    [
        nameof(NetFlowRecord.ReceivedUtc), nameof(NetFlowRecord.FlowStartUtc), nameof(NetFlowRecord.FlowEndUtc),
        nameof(NetFlowRecord.SourceIp), nameof(NetFlowRecord.DestinationIp), nameof(NetFlowRecord.SourcePort),
        nameof(NetFlowRecord.DestinationPort), nameof(NetFlowRecord.IpProtocol), nameof(NetFlowRecord.Bytes),
        nameof(NetFlowRecord.Packets),
    ];

    /// <summary>Newest first unless SortBy names a known column (case-insensitive).</summary>
    private static IQueryable<NetFlowRecord> Sort(IQueryable<NetFlowRecord> rows, PagedRequest request) =>
        Paging.OrderByColumn(rows, request, SortColumns, nameof(NetFlowRecord.ReceivedUtc), f => f.Id);

    /// <summary>One group's totals as SQL returns them.</summary>
    private sealed class FlowGroup<TKey>
    {
        public required TKey Key { get; init; }
        public long Bytes { get; init; }
        public long Packets { get; init; }
        public int Flows { get; init; }
    }
}
