/*
 * Holds the settings of one chart series sent to the web API and copies them into an
 * InstanceChartSeries entity, with the position supplied by the caller; two small records carry a
 * chart duplication request and a count reported for created defaults.
 */
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
namespace NetMon.Web.Api;
public sealed record ChartSeriesRequest
{
    public int? DeviceId { get; init; }
    public int? InterfaceId { get; init; }
    public MetricKind MetricKind { get; init; }
    public string MetricKey { get; init; }
    public string? Label { get; init; }
    public string? Color { get; init; }
    public ChartAxis Axis { get; init; }
    public ChartAggregation Aggregation { get; init; }
    /// <summary>
    /// These defaults of 1.0, 2.0 and true apply only when an initializer leaves the property out.
    /// </summary>
    public double Scale { get; init; } = 1.0;
    public double StrokeWidth { get; init; } = 2.0;
    public string? DashPattern { get; init; }
    public bool Fill { get; init; }
    public bool IsVisible { get; init; } = true;

    /// <summary>
    /// Copies each property as it is, with no checks, and adds sortOrder, since the request itself
    /// carries no position.
    /// </summary>
    public InstanceChartSeries ToEntity(int sortOrder) => new()
    {
        DeviceId = DeviceId,
        InterfaceId = InterfaceId,
        MetricKind = MetricKind,
        MetricKey = MetricKey,
        Label = Label,
        Color = Color,
        Axis = Axis,
        Aggregation = Aggregation,
        Scale = Scale,
        StrokeWidth = StrokeWidth,
        DashPattern = DashPattern,
        Fill = Fill,
        IsVisible = IsVisible,
        SortOrder = sortOrder,
    };
}
public sealed record DuplicateChartRequest(int? TargetInstanceId, string? Name);
public sealed record ChartDefaultsResponse(int Created);
