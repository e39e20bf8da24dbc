using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Storage for syslog events; the purge and count members take UTC cutoffs.
/// </summary>
public interface ISyslogRepository
{
    Task AppendAsync(IReadOnlyList<SyslogEntry> entries, CancellationToken ct = default);
    Task<PagedResult<SyslogEntry>> SearchAsync(SyslogQuery query, CancellationToken ct = default);
    /// <summary>
    /// The maxRows argument caps how many rows an export returns.
    /// </summary>
    Task<IReadOnlyList<SyslogEntry>> ExportAsync(SyslogQuery query, int maxRows, CancellationToken ct = default);

    /// <summary>
    /// A null instanceId counts across all instances.
    /// </summary>
    Task<IReadOnlyDictionary<SyslogSeverity, int>> CountBySeverityAsync(
        DateTime sinceUtc, int? instanceId = null, CancellationToken ct = default);
    /// <summary>
    /// DeviceId is null for sources that don't map to a known device, so SourceIp identifies them.
    /// A given untilUtc ends the range, inclusive.
    /// </summary>
    Task<IReadOnlyList<(int? DeviceId, string SourceIp, int Count)>> TopSourcesAsync(
        DateTime sinceUtc, int count, int? instanceId = null, DateTime? untilUtc = null, CancellationToken ct = default);

    /// <summary>
    /// Returns rows removed; CountOlderThanAsync with the same cutoff previews this number.
    /// </summary>
    Task<int> DeleteOlderThanAsync(DateTime olderThanUtc, CancellationToken ct = default);
    /// <summary>
    /// Counts all stored rows, regardless of age.
    /// </summary>
    Task<int> CountAsync(CancellationToken ct = default);
    /// <summary>Rows received before <paramref name="olderThanUtc"/> (purge preview — same criterion as <see cref="DeleteOlderThanAsync"/>).</summary>
    Task<int> CountOlderThanAsync(DateTime olderThanUtc, CancellationToken ct = default);

    /// <summary>Newest <paramref name="count"/> events, optionally for one device (the dashboard's "Recent Syslog Activity").</summary>
    Task<IReadOnlyList<SyslogEntry>> RecentAsync(int count, int? deviceId = null, CancellationToken ct = default);
}
