using NetMon.Core.Domain.Entities;

namespace NetMon.Core.Abstractions;

public interface IInstanceChartRepository : IRepository<InstanceChart>
{
    /// <summary>Loads a chart together with its series.</summary>
    Task<InstanceChart?> GetWithSeriesAsync(int chartId, CancellationToken ct = default);

    /// <summary>
    /// dashboardOnly defaults to false, which returns every chart of the instance.
    /// </summary>
    Task<IReadOnlyList<InstanceChart>> ListByInstanceAsync(int instanceId, bool dashboardOnly = false,
        CancellationToken ct = default);

    /// <summary>Replaces the series of a chart wholesale.</summary>
    Task ReplaceSeriesAsync(int chartId, IReadOnlyList<InstanceChartSeries> series, CancellationToken ct = default);
}
