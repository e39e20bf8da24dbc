/*
 * Turns a stored chart definition into an immutable API payload. The record declares init-only
 * properties that mirror the chart entity's display, time-range, axis, layout and print settings.
 * The static From method fills every one of them in a single object initializer. Scalar values
 * pass through unchanged, while the chart's series are sorted and each one is converted by
 * ChartSeriesResponse.From.
 */
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>
/// Response shape for a user chart definition.  Read-only by design.
///
/// Carries no owning user identity; the chart is identified by its
/// own id and the instance it belongs to.
/// </summary>
public sealed record ChartResponse
{
    public int Id { get; init; }
    public int InstanceId { get; init; }

    /// <summary>
    /// Marked required, so any object initializer that builds this record outside From fails to
    /// compile unless it sets Name.
    /// </summary>
    public required string Name { get; init; }
    public string? Description { get; init; }

    /// <summary>
    /// Defaults to an empty string rather than null when an initializer omits it; From always
    /// assigns it from the entity.
    /// </summary>
    public string Title { get; init; } = string.Empty;
    public string? Subtitle { get; init; }

    /// <summary>
    /// Computed title for downstream chart renderers, as supplied by
    /// the chart entity.
    /// </summary>
    public string EffectiveTitle { get; init; } = string.Empty;

    public ChartType ChartType { get; init; }

    public int RangeMinutes { get; init; }
    /// <summary>
    /// From copies these two dates and IsFixedRange independently, and nothing here checks that the
    /// flag agrees with the dates or with RangeMinutes.
    /// </summary>
    public DateTime? FixedStartUtc { get; init; }
    public DateTime? FixedEndUtc { get; init; }
    public bool IsFixedRange { get; init; }

    public int RefreshSeconds { get; init; }
    public RollupInterval? Rollup { get; init; }
    public int MaxPoints { get; init; }

    public bool ShowLegend { get; init; }
    public bool ShowGrid { get; init; }
    public bool ShowDataPoints { get; init; }
    public bool ShowTooltips { get; init; }
    public bool ShowStatistics { get; init; }
    public bool Smooth { get; init; }

    public string? YAxisLabel { get; init; }
    public string? SecondaryYAxisLabel { get; init; }
    /// <summary>
    /// Both bounds are nullable and copied as they are; no check here keeps YAxisMin below
    /// YAxisMax.
    /// </summary>
    public double? YAxisMin { get; init; }
    public double? YAxisMax { get; init; }
    public double? ThresholdLine { get; init; }
    public string? ThresholdLabel { get; init; }

    public int Height { get; init; }
    public int GridWidth { get; init; }
    public int SortOrder { get; init; }
    public bool ShowOnDashboard { get; init; }

    public PaperSize PaperSize { get; init; }
    public PageOrientation Orientation { get; init; }
    public bool IncludeBranding { get; init; }
    public bool IncludeTimestamp { get; init; }
    public bool IncludeStatisticsTable { get; init; }
    public string? PrintNotes { get; init; }
    public string? ExportFileName { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a response built without series never exposes null. From
    /// replaces it with a list ordered by each series' SortOrder. The sort is stable, so SortOrder
    /// values 2, 1, 1 come out as the two 1s in their original collection order, followed by the 2.
    /// </summary>
    public IReadOnlyList<ChartSeriesResponse> Series { get; init; } = Array.Empty<ChartSeriesResponse>();

    /// <summary>
    /// From copies both timestamps unchanged, so UpdatedUtc is null exactly when the entity's value
    /// is null.
    /// </summary>
    public DateTime  CreatedUtc { get; init; }
    public DateTime? UpdatedUtc { get; init; }

    /// <summary>
    /// ToList runs the sort and the per-series conversion immediately, so the response holds a
    /// finished list instead of a deferred query over the entity's series collection.
    /// </summary>
    public static ChartResponse From(InstanceChart chart) => new()
    {
        Id                     = chart.Id,
        InstanceId             = chart.InstanceId,
        Name                   = chart.Name,
        Description            = chart.Description,
        Title                  = chart.Title,
        Subtitle               = chart.Subtitle,
        EffectiveTitle         = chart.EffectiveTitle,
        ChartType              = chart.ChartType,
        RangeMinutes           = chart.RangeMinutes,
        FixedStartUtc          = chart.FixedStartUtc,
        FixedEndUtc            = chart.FixedEndUtc,
        IsFixedRange           = chart.IsFixedRange,
        RefreshSeconds         = chart.RefreshSeconds,
        Rollup                 = chart.Rollup,
        MaxPoints              = chart.MaxPoints,
        ShowLegend             = chart.ShowLegend,
        ShowGrid               = chart.ShowGrid,
        ShowDataPoints         = chart.ShowDataPoints,
        ShowTooltips           = chart.ShowTooltips,
        ShowStatistics         = chart.ShowStatistics,
        Smooth                 = chart.Smooth,
        YAxisLabel             = chart.YAxisLabel,
        SecondaryYAxisLabel    = chart.SecondaryYAxisLabel,
        YAxisMin               = chart.YAxisMin,
        YAxisMax               = chart.YAxisMax,
        ThresholdLine          = chart.ThresholdLine,
        ThresholdLabel         = chart.ThresholdLabel,
        Height                 = chart.Height,
        GridWidth              = chart.GridWidth,
        SortOrder              = chart.SortOrder,
        ShowOnDashboard        = chart.ShowOnDashboard,
        PaperSize              = chart.PaperSize,
        Orientation            = chart.Orientation,
        IncludeBranding        = chart.IncludeBranding,
        IncludeTimestamp       = chart.IncludeTimestamp,
        IncludeStatisticsTable = chart.IncludeStatisticsTable,
        PrintNotes             = chart.PrintNotes,
        ExportFileName         = chart.ExportFileName,
        Series                 = chart.Series.OrderBy(s => s.SortOrder).Select(ChartSeriesResponse.From).ToList(),
        CreatedUtc             = chart.CreatedUtc,
        UpdatedUtc             = chart.UpdatedUtc
    };
}
