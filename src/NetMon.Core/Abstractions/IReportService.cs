using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Report ids are int while run ids are long.
/// </summary>
public interface IReportService
{
    /// <summary>
    /// Runs a report now over the given period and format.
    /// </summary>
    Task<Result<ReportRun>> RunAsync(int reportId, DateTime? fromUtc = null, DateTime? toUtc = null,
        ReportFormat? format = null, CancellationToken ct = default);

    /// <summary>Output of a past run.</summary>
    Task<ReportOutput?> ReadOutputAsync(long runId, CancellationToken ct = default);

    /// <summary>
    /// Scheduler entry point: runs every report whose schedule is due. Returns how many reports ran.
    /// </summary>
    Task<int> RunDueAsync(CancellationToken ct = default);

    /// <summary>Deletes runs older than the retention window.</summary>
    Task<int> ApplyRetentionAsync(CancellationToken ct = default);

    /// <summary>
    /// Report types this service can run.
    /// </summary>
    IReadOnlyList<ReportType> SupportedTypes { get; }
}
