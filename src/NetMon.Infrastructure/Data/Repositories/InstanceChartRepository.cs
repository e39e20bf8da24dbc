using Microsoft.EntityFrameworkCore;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;

namespace NetMon.Infrastructure.Data;

/// <summary>Instance charts; the reads that callers render come with the chart's series.</summary>
public sealed class InstanceChartRepository(NetMonDbContext db) : Repository<InstanceChart>(db), IInstanceChartRepository
{
    public Task<InstanceChart?> GetWithSeriesAsync(int chartId, CancellationToken ct = default) =>
        Set.Include(c => c.Series.OrderBy(s => s.SortOrder)).FirstOrDefaultAsync(c => c.Id == chartId, ct);

    /// <summary>With their series, by SortOrder then name.</summary>
    public async Task<IReadOnlyList<InstanceChart>> ListByInstanceAsync(int instanceId, bool dashboardOnly = false,
        CancellationToken ct = default) =>
        await Set.Include(c => c.Series.OrderBy(s => s.SortOrder))
            .Where(c => c.InstanceId == instanceId && (!dashboardOnly || c.ShowOnDashboard))
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ThenBy(c => c.Id)
            .ToListAsync(ct);

    /// <summary>
    /// Marks the chart's stored series deleted and adds a copy of each given series as a new row
    /// of this chart. Copies are made because the given series usually come from another scope
    /// with their old ids and navigations; the given objects are left as they are. Does not save.
    /// </summary>
    public async Task ReplaceSeriesAsync(int chartId, IReadOnlyList<InstanceChartSeries> series, CancellationToken ct = default)
    {
        Db.InstanceChartSeries.RemoveRange(await Db.InstanceChartSeries.Where(s => s.ChartId == chartId).ToListAsync(ct));

        foreach (var source in series)
        {
            var row = new InstanceChartSeries();
            Db.Entry(row).CurrentValues.SetValues(source);
            row.Id = 0;
            row.ChartId = chartId;
            Db.InstanceChartSeries.Add(row);
        }
    }
}
