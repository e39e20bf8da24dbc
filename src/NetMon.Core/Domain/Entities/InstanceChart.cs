using System.ComponentModel.DataAnnotations.Schema;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>
/// Instance scoped chart/graph definition. Presentation options (appearance, window size,
/// printing) live alongside the chart.
/// </summary>
public class InstanceChart : EntityBase, IAuditableEntity
{
    public int InstanceId { get; set; }
    public MonitoringInstance? Instance { get; set; }

    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }

    // --- Chart ---
    public string? Title { get; set; }
    public string? Subtitle { get; set; }
    public ChartType ChartType { get; set; }

    /// <summary>Rolling window length in minutes.</summary>
    public int RangeMinutes { get; set; } = 360;

    /// <summary>Optional absolute range.</summary>
    public DateTime? FixedStartUtc { get; set; }
    /// <summary>
    /// FixedStartUtc and FixedEndUtc are each nullable and set independently of each other and of
    /// RangeMinutes.
    /// </summary>
    public DateTime? FixedEndUtc { get; set; }

    /// <summary>True when both ends of the absolute range are set; RangeMinutes is then not used.</summary>
    [NotMapped]
    public bool IsFixedRange => FixedStartUtc.HasValue && FixedEndUtc.HasValue;

    /// <summary>Refresh interval in seconds.</summary>
    public int RefreshSeconds { get; set; } = 60;

    /// <summary>
    /// Optional. With the defaults, 400 points over a 360-minute window is one point per 54
    /// seconds.
    /// </summary>
    public RollupInterval? Rollup { get; set; }

    /// <summary>Cap on rendered points per series.</summary>
    public int MaxPoints { get; set; } = 400;

    // --- Appearance ---
    public bool ShowLegend { get; set; } = true;
    /// <summary>
    /// Legend, grid, tooltips, statistics and smoothing default to on; data point markers default
    /// to off.
    /// </summary>
    public bool ShowGrid { get; set; } = true;
    public bool ShowDataPoints { get; set; }
    public bool ShowTooltips { get; set; } = true;
    public bool ShowStatistics { get; set; } = true;
    public bool Smooth { get; set; } = true;
    public string? YAxisLabel { get; set; }
    public string? SecondaryYAxisLabel { get; set; }
    public double? YAxisMin { get; set; }
    public double? YAxisMax { get; set; }
    public double? ThresholdLine { get; set; }
    public string? ThresholdLabel { get; set; }

    // --- Layout / presentation ---
    public int Height { get; set; } = 320;
    public int GridWidth { get; set; } = 12;
    public bool ShowOnDashboard { get; set; } = true;
    public int SortOrder { get; set; }

    // --- Printing / reporting ---
    public PaperSize PaperSize { get; set; }
    public PageOrientation Orientation { get; set; }
    /// <summary>
    /// All three report extras default to on; PrintNotes and ExportFileName start empty.
    /// </summary>
    public bool IncludeBranding { get; set; } = true;
    public bool IncludeTimestamp { get; set; } = true;
    public bool IncludeStatisticsTable { get; set; } = true;
    public string? PrintNotes { get; set; }
    public string? ExportFileName { get; set; }

    public int? CreatedByUserId { get; set; }
    public int? UpdatedByUserId { get; set; }

    public ICollection<InstanceChartSeries> Series { get; set; } = new List<InstanceChartSeries>();

    /// <summary>Title, falling back to the name.</summary>
    public string EffectiveTitle => !string.IsNullOrWhiteSpace(Title) ? Title! : Name;
}

/// <summary>One series plotted on an instance chart.</summary>
public class InstanceChartSeries : EntityBase
{
    public int ChartId { get; set; }
    public InstanceChart? Chart { get; set; }

    /// <summary>Scope: a device, an interface, or both can be set.</summary>
    public int? DeviceId { get; set; }
    public Device? Device { get; set; }
    /// <summary>
    /// DeviceId and InterfaceId are both nullable; nothing here requires either to be set.
    /// </summary>
    public int? InterfaceId { get; set; }
    public NetworkInterface? Interface { get; set; }

    public MetricKind MetricKind { get; set; }
    public string? MetricKey { get; set; }
    public string? Label { get; set; }

    /// <summary>CSS color, e.g. "#1F6FEB".</summary>
    public string? Color { get; set; }
    /// <summary>
    /// Axis and Aggregation take the enum zero value unless set.
    /// </summary>
    public ChartAxis Axis { get; set; }
    public ChartAggregation Aggregation { get; set; }
    public double Scale { get; set; } = 1d;
    public double StrokeWidth { get; set; } = 2d;
    public string? DashPattern { get; set; }
    public bool Fill { get; set; }
    public bool IsVisible { get; set; } = true;
    public int SortOrder { get; set; }
}
