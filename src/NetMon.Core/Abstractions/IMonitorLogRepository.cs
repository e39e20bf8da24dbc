using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

public interface IMonitorLogRepository
{
    Task AppendAsync(IReadOnlyList<MonitorLogEntry> entries, CancellationToken ct = default);
    Task<PagedResult<MonitorLogEntry>> SearchAsync(MonitorLogQuery query, CancellationToken ct = default);
    /// <summary>
    /// maxRows caps the export; unlike SearchAsync, it returns a single unpaged list.
    /// </summary>
    Task<IReadOnlyList<MonitorLogEntry>> ExportAsync(MonitorLogQuery query, int maxRows, CancellationToken ct = default);
    /// <summary>
    /// profileId narrows the delete; null applies the cut-off without that filter. The rows of
    /// exceptProfileIds are left.
    /// </summary>
    Task<int> DeleteOlderThanAsync(DateTime olderThanUtc, int? profileId = null, CancellationToken ct = default,
        IReadOnlyCollection<int>? exceptProfileIds = null);
    Task<int> CountAsync(CancellationToken ct = default);
    Task<int> CountOlderThanAsync(DateTime olderThanUtc, CancellationToken ct = default);
}
