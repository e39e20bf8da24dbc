/*
 * Projects a stored InstanceChartSeries entity into an immutable API record, copying all fifteen
 * properties one-for-one with no conversion or defaults.
 */
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>One chart series, projected for the API.</summary>
public sealed record ChartSeriesResponse
{
    public int Id { get; init; }
    /// <summary>
    /// DeviceId and InterfaceId stay nullable, so a missing value on the entity reaches the
    /// response as null.
    /// </summary>
    public int? DeviceId { get; init; }
    public int? InterfaceId { get; init; }
    public MetricKind MetricKind { get; init; }
    public string? MetricKey { get; init; }
    public string Label { get; init; }
    public string? Color { get; init; }
    public ChartAxis Axis { get; init; }
    public ChartAggregation Aggregation { get; init; }
    public double Scale { get; init; }
    public double StrokeWidth { get; init; }
    public string? DashPattern { get; init; }
    public bool Fill { get; init; }
    public bool IsVisible { get; init; }
    public int SortOrder { get; init; }

    /// <summary>
    /// Any property added to the record needs a matching assignment here, or responses silently
    /// carry that type's default value.
    /// </summary>
    public static ChartSeriesResponse From(InstanceChartSeries series) => new()
    {
        Id = series.Id,
        DeviceId = series.DeviceId,
        InterfaceId = series.InterfaceId,
        MetricKind = series.MetricKind,
        MetricKey = series.MetricKey,
        Label = series.Label,
        Color = series.Color,
        Axis = series.Axis,
        Aggregation = series.Aggregation,
        Scale = series.Scale,
        StrokeWidth = series.StrokeWidth,
        DashPattern = series.DashPattern,
        Fill = series.Fill,
        IsVisible = series.IsVisible,
        SortOrder = series.SortOrder,
    };
}
