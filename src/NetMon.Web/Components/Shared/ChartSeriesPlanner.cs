using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Components.Shared;

/// <summary>
/// Works out which devices to add to a chart's series, and how many had to
/// be skipped because the chart is full.
///
/// Kept separate from the Blazor component so the rules can be tested
/// without a browser or rendering anything: which eligible devices are not
/// already plotted, and where the cap leaves off.
/// </summary>
public static class ChartSeriesPlanner
{
    /// <summary>
    /// The result of adding every eligible device to one chart.
    /// </summary>
    /// <param name="ToAdd">
    /// Eligible devices not already on the chart, in list order and only as
    /// many as the cap allows.
    /// </param>
    /// <param name="Skipped">
    /// How many had to be left out because it is at the cap.
    /// </param>
    public readonly record struct Plan(IReadOnlyList<Device> ToAdd, int Skipped);

    /// <summary>
    /// Plans adding every eligible device to a chart.
    /// </summary>
    /// <param name="devices">
    /// The instance's enabled devices, in the order the picker lists them.
    /// A disabled device must not be included.
    /// </param>
    /// <param name="existing">
    /// Every series on the chart, including disabled ones: a series disabled
    /// on purpose is on the chart, so it must not be added again as though
    /// it were not.
    /// </param>
    /// <param name="metric">The chart's current metric.</param>
    /// <param name="maxSeries">
    /// The cap on total series. A chart already at or over it adds nothing.
    /// </param>
    public static Plan For(
        IReadOnlyList<Device> devices,
        IReadOnlyList<InstanceChartSeries> existing,
        MetricKind metric,
        int maxSeries)
    {
        // Series without a device id take up a slot in the cap but never match a device, so they
        // are counted in existing.Count and left out of this set.
        var alreadyPlotted = existing
            .Where(s => s.DeviceId is not null)
            .Select(s => s.DeviceId!.Value)
            .ToHashSet();

        // Devices already on the chart are left out; the rest keep the
        // order they were given in.
        var eligible = devices
            .Where(d => !alreadyPlotted.Contains(d.Id))
            .ToArray();

        // Clamped at zero so a chart already over the cap adds nothing instead of a negative
        // count. For example, a cap of 8 with 6 existing series and 5 eligible devices adds 2 and
        // skips 3.
        var capacity = Math.Max(0, maxSeries - existing.Count);
        // When the cap leaves room for every eligible device, Skipped is zero; an empty device
        // list gives an empty plan.
        var take = Math.Min(capacity, eligible.Length);

        return new Plan(
            eligible[..take],
            eligible.Length - take);
    }
}
