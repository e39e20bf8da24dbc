using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

public interface IInstanceChartService
{
    /// <summary>
    /// Same dashboardOnly filter as the repository's ListByInstanceAsync.
    /// </summary>
    Task<IReadOnlyList<InstanceChart>> ListAsync(int instanceId, bool dashboardOnly = false,
        CancellationToken ct = default);

    /// <summary>Loads a chart with its series, or null when it doesn't exist.</summary>
    Task<InstanceChart?> GetAsync(int chartId, CancellationToken ct = default);

    Task<Result<InstanceChart>> CreateAsync(InstanceChart chart, CancellationToken ct = default);
    Task<Result<InstanceChart>> UpdateAsync(InstanceChart chart, CancellationToken ct = default);
    Task<Result> DeleteAsync(int chartId, CancellationToken ct = default);

    /// <summary>Copies a chart (with its series) under a new name, optionally into another instance.</summary>
    Task<Result<InstanceChart>> DuplicateAsync(int chartId, int? targetInstanceId, string newName,
        CancellationToken ct = default);

    /// <summary>
    /// Both bounds are optional; null leaves the bound unset by the caller.
    /// </summary>
    Task<ChartData> GetDataAsync(int chartId, DateTime? fromUtc = null, DateTime? toUtc = null,
        CancellationToken ct = default);

    /// <summary>
    /// Failure comes back in the Result rather than as a missing ChartExport.
    /// </summary>
    Task<Result<ChartExport>> ExportAsync(int chartId, ChartExportRequest request, CancellationToken ct = default);

    /// <summary>
    /// Seeds the built-in chart set for an instance. Returns the number of charts created.
    /// </summary>
    Task<int> CreateDefaultChartsAsync(int instanceId, CancellationToken ct = default);
}
