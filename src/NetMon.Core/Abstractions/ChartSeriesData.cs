using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// One plotted graph with its preselected computed samples for the requested range.
/// </summary>
public sealed record ChartSeriesData(
    int SeriesId,
    string Label,
    string Color,
    ChartAxis Axis,
    MetricUnit Unit,
    IReadOnlyList<MetricPoint> Points,
    double? Minimum,
    double? Maximum,
    double? Average,
    double? Last,
    double? Percentile95);
