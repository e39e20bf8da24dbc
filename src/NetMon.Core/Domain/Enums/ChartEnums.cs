namespace NetMon.Core.Domain.Enums;

/// <summary>
/// Visual type of a chart widget.
/// </summary>
public enum ChartType
{
    /// <summary>Time-series line chart. The workhorse of all performance charts.</summary>
    Line,
    /// <summary>Filled area under a time-series line.</summary>
    Area,
    /// <summary>Multiple areas stacked on top of each other.</summary>
    StackedArea,
    /// <summary>Vertical bars. Good for comparing device totals.</summary>
    Bar,
    /// <summary>Horizontal bars stacked per category.</summary>
    StackedBar,
    /// <summary>Top/bottom series mirrored around a zero line (in vs out traffic).</summary>
    Mirrored,
    /// <summary>Single-value radial gauge (CPU, memory, battery).</summary>
    Gauge,
    /// <summary>Single big-number KPI readout.</summary>
    Statistic
}

/// <summary>
/// Roll-up applied when a chart aggregates raw poll samples.
/// </summary>
public enum ChartAggregation
{
    /// <summary>Mean of the period.</summary>
    Average,
    /// <summary>Peak within the period.</summary>
    Maximum,
    /// <summary>Minimum within the period.</summary>
    Minimum,
    /// <summary>Sum across the period (e.g. errors per hour).</summary>
    Sum,
    /// <summary>Final value of the period.</summary>
    Last,
    /// <summary>95th percentile - the figure ISPs bill on.</summary>
    Percentile95
}

/// <summary>Which Y axis a series sits on when a chart has two.</summary>
public enum ChartAxis
{
    /// <summary>
    /// Left is zero, so a series with no axis set sits on the left.
    /// </summary>
    Left,
    Right
}

/// <summary>Format a chart can be exported to.</summary>
public enum ChartExportFormat
{
    /// <summary>
    /// Png is zero and therefore the default export format.
    /// </summary>
    Png,
    Pdf,
    Svg,
    /// <summary>The raw data behind the chart, for Excel.</summary>
    Csv
}
