using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>
/// Request contract for create/update of an instance chart.
/// </summary>
public sealed record ChartRequest
{
    /// <summary>Target instance.</summary>
    public int InstanceId { get; init; }

    /// <summary>Internal chart name.</summary>
    public required string Name { get; init; }

    /// <summary>Optional description.</summary>
    public string? Description { get; init; }

    /// <summary>Optional rendered title.</summary>
    public string? Title { get; init; }

    /// <summary>Optional rendered subtitle.</summary>
    public string? Subtitle { get; init; }

    /// <summary>Chart rendering type.</summary>
    public ChartType ChartType { get; init; }

    /// <summary>Relative range in minutes.</summary>
    public int RangeMinutes { get; init; } = 360;

    /// <summary>Optional fixed start.</summary>
    public DateTime? FixedStartUtc { get; init; }

    /// <summary>Optional fixed end.</summary>
    public DateTime? FixedEndUtc { get; init; }

    /// <summary>Dashboard refresh interval seconds.</summary>
    public int RefreshSeconds { get; init; } = 60;

    /// <summary>Optional rollup interval.</summary>
    public RollupInterval? Rollup { get; init; }

    /// <summary>Point cap.</summary>
    public int MaxPoints { get; init; } = 400;

    /// <summary>Show dashboard legend.</summary>
    public bool ShowLegend { get; init; } = true;

    /// <summary>Show dashboard grid.</summary>
    public bool ShowGrid { get; init; } = true;

    /// <summary>Show data point markers.</summary>
    public bool ShowDataPoints { get; init; }

    /// <summary>Show tooltips.</summary>
    public bool ShowTooltips { get; init; } = true;

    /// <summary>Show inline statistics.</summary>
    public bool ShowStatistics { get; init; } = true;

    /// <summary>Smooth curve setting.</summary>
    public bool Smooth { get; init; } = true;

    /// <summary>Primary Y axis label.</summary>
    public string? YAxisLabel { get; init; }

    /// <summary>Secondary Y axis label.</summary>
    public string? SecondaryYAxisLabel { get; init; }

    /// <summary>Fixed Y minimum.</summary>
    public double? YAxisMin { get; init; }

    /// <summary>Fixed Y maximum.</summary>
    public double? YAxisMax { get; init; }

    /// <summary>Threshold value.</summary>
    public double? ThresholdLine { get; init; }

    /// <summary>Threshold label.</summary>
    public string? ThresholdLabel { get; init; }

    /// <summary>Dashboard height.</summary>
    public int Height { get; init; } = 320;

    /// <summary>Dashboard grid width.</summary>
    public int GridWidth { get; init; } = 12;

    /// <summary>Sort order.</summary>
    public int SortOrder { get; init; }

    /// <summary>Show on dashboard.</summary>
    public bool ShowOnDashboard { get; init; } = true;

    /// <summary>PDF paper size.</summary>
    public PaperSize PaperSize { get; init; }

    /// <summary>PDF orientation.</summary>
    public PageOrientation Orientation { get; init; }

    /// <summary>Include branding in exports.</summary>
    public bool IncludeBranding { get; init; } = true;

    /// <summary>Include timestamp in exports.</summary>
    public bool IncludeTimestamp { get; init; } = true;

    /// <summary>Include statistics table in exports.</summary>
    public bool IncludeStatisticsTable { get; init; } = true;

    /// <summary>Print notes.</summary>
    public string? PrintNotes { get; init; }

    /// <summary>Export file stem override.</summary>
    public string? ExportFileName { get; init; }

    /// <summary>Series definitions.</summary>
    public IReadOnlyList<ChartSeriesRequest> Series { get; init; } = Array.Empty<ChartSeriesRequest>();

    /// <summary>
    /// Converts this request to a mutable chart entity.
    /// </summary>
    public InstanceChart ToEntity(int id = 0)
    {
        // Every field is copied unchanged, with no validation or clamping. Range, refresh, point
        // cap, axis bounds and fixed start/end reach the entity exactly as the caller sent them.
        // Both RangeMinutes and the fixed times are kept, and no choice between them is made here.
        // The id defaults to 0 when the caller passes none.
        var chart = new InstanceChart
        {
            Id = id,
            InstanceId = InstanceId,
            Name = Name,
            Description = Description,
            Title = Title,
            Subtitle = Subtitle,
            ChartType = ChartType,
            RangeMinutes = RangeMinutes,
            FixedStartUtc = FixedStartUtc,
            FixedEndUtc = FixedEndUtc,
            RefreshSeconds = RefreshSeconds,
            Rollup = Rollup,
            MaxPoints = MaxPoints,
            ShowLegend = ShowLegend,
            ShowGrid = ShowGrid,
            ShowDataPoints = ShowDataPoints,
            ShowTooltips = ShowTooltips,
            ShowStatistics = ShowStatistics,
            Smooth = Smooth,
            YAxisLabel = YAxisLabel,
            SecondaryYAxisLabel = SecondaryYAxisLabel,
            YAxisMin = YAxisMin,
            YAxisMax = YAxisMax,
            ThresholdLine = ThresholdLine,
            ThresholdLabel = ThresholdLabel,
            Height = Height,
            GridWidth = GridWidth,
            SortOrder = SortOrder,
            ShowOnDashboard = ShowOnDashboard,
            PaperSize = PaperSize,
            Orientation = Orientation,
            IncludeBranding = IncludeBranding,
            IncludeTimestamp = IncludeTimestamp,
            IncludeStatisticsTable = IncludeStatisticsTable,
            PrintNotes = PrintNotes,
            ExportFileName = ExportFileName
        };

        // Series keep the order of the request list, and each one's position is passed on as its
        // index. For example, the third series in the request gets index 2. With the default empty
        // list the chart is returned with no series.
        for (var index = 0; index < Series.Count; index++)
        {
            // Reordering Series in the request changes the index each series receives, so callers
            // must send them in their intended order.
            chart.Series.Add(Series[index].ToEntity(index));
        }

        // A new entity is built on every call and nothing is saved here. Persisting it, and
        // applying the id for an update, are left to the caller.
        return chart;
    }
}
