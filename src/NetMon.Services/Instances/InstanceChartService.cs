/*
 * Manages each monitoring instance's chart definitions and turns them into plotted data and
 * exports. Create and update validate first, which trims the chart name in place. Create, update,
 * duplicate and delete each save through the unit of work before they write an audit entry. A data
 * read resolves a time window and rollup, then reads each visible series from one device's metrics
 * or by bucketing and combining the metrics of the instance's monitoring-enabled devices, and adds
 * min, max, mean, last and 95th-percentile statistics. Exports reuse that data build, and three
 * starter charts are seeded only for an instance that has no charts.
 */
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Instances;

/// <summary>
/// Chart definitions, the server-side data build that feeds them and the exports
/// derived from both.
/// </summary>
public sealed class InstanceChartService : IInstanceChartService
{
    /// <summary>
    /// Longest chart name Validate accepts, and the length DuplicateAsync cuts a copy's name down
    /// to.
    /// </summary>
    private const int MaxNameLength = 128;
    /// <summary>
    /// Caps how many devices one instance-wide series reads, since that series makes one metric
    /// query per device.
    /// </summary>
    private const int MaxAggregatedDevices = 250;

    /// <summary>
    /// Twelve fallback series colours, picked by position and reused cyclically, so the thirteenth
    /// series gets the first colour again.
    /// </summary>
    private static readonly string[] Palette =
    [
        "#2563eb", "#16a34a", "#f59e0b", "#dc2626", "#7c3aed", "#0891b2",
        "#db2777", "#65a30d", "#ea580c", "#0f766e", "#4f46e5", "#a16207"
    ];

    private readonly IInstanceChartRepository _charts;
    private readonly IMonitoringInstanceRepository _instances;
    private readonly IDeviceRepository _devices;
    private readonly IInterfaceRepository _interfaces;
    private readonly IMetricRepository _metrics;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuditService _audit;
    private readonly ICurrentUser _currentUser;
    private readonly IClock _clock;
    private readonly ILogger<InstanceChartService> _logger;
    private readonly ChartExporter _exporter;

    public InstanceChartService(
        IInstanceChartRepository charts,
        IMonitoringInstanceRepository instances,
        IDeviceRepository devices,
        IInterfaceRepository interfaces,
        IMetricRepository metrics,
        IUnitOfWork unitOfWork,
        IAuditService audit,
        ICurrentUser currentUser,
        IClock clock,
        ILogger<InstanceChartService> logger)
    {
        _charts = charts;
        _instances = instances;
        _devices = devices;
        _interfaces = interfaces;
        _metrics = metrics;
        _unitOfWork = unitOfWork;
        _audit = audit;
        _currentUser = currentUser;
        _clock = clock;
        _logger = logger;
        // The exporter is built here rather than injected and shares this service's logger.
        _exporter = new ChartExporter(logger);
    }

    /// <summary>
    /// dashboardOnly is passed straight to the repository, which does the filtering.
    /// </summary>
    public Task<IReadOnlyList<InstanceChart>> ListAsync(int instanceId, bool dashboardOnly = false, CancellationToken ct = default) =>
        _charts.ListByInstanceAsync(instanceId, dashboardOnly, ct);

    public Task<InstanceChart?> GetAsync(int chartId, CancellationToken ct = default) =>
        _charts.GetWithSeriesAsync(chartId, ct);

    public async Task<Result<InstanceChart>> CreateAsync(InstanceChart chart, CancellationToken ct = default)
    {
        // Series may be empty on create. Validate also trims chart.Name on the caller's object, so
        // the stored and audited name is the trimmed one.
        var validation = Validate(chart, requireSeries: false);
        if (validation.IsFailure)
        {
            return Result<InstanceChart>.Failure(validation.Error, validation.ErrorKind);
        }

        var instance = await _instances.GetByIdAsync(chart.InstanceId, ct);
        if (instance is null)
        {
            return Result<InstanceChart>.NotFound("Monitoring instance");
        }

        // A SortOrder of 0 means "append". Existing orders 0, 1 and 4 give the new chart 5, and an
        // empty instance keeps 0. An explicit 0 can't be kept once other charts exist.
        if (chart.SortOrder == 0)
        {
            var existing = await _charts.ListByInstanceAsync(chart.InstanceId, false, ct);
            chart.SortOrder = existing.Count == 0 ? 0 : existing.Max(c => c.SortOrder) + 1;
        }

        chart.CreatedByUserId = _currentUser.UserId;
        await _charts.AddAsync(chart, ct);
        // The audit entry is written only after the save returns, so a failed save leaves no audit
        // record.
        await _unitOfWork.SaveChangesAsync(ct);
        await _audit.RecordAsync(
            AuditAction.Create,
            $"Created chart {chart.Name} in instance {instance.DisplayName}",
            "InstanceChart", chart.Id.ToString(), chart.Name,
            success: true, ct: ct);
        return Result<InstanceChart>.Success(chart);
    }

    public async Task<Result<InstanceChart>> UpdateAsync(InstanceChart chart, CancellationToken ct = default)
    {
        // The lookup comes before validation, so an unknown id reports NotFound even when the
        // payload is also invalid.
        var existing = await _charts.GetWithSeriesAsync(chart.Id, ct);
        if (existing is null)
        {
            return Result<InstanceChart>.NotFound("Chart");
        }

        // Unlike create, an update must keep at least one series. The trimmed name lands on chart
        // and is then copied onto existing below.
        var validation = Validate(chart, requireSeries: true);
        if (validation.IsFailure)
        {
            return Result<InstanceChart>.Failure(validation.Error, validation.ErrorKind);
        }

        // Every editable field is copied by hand onto the tracked entity. A new InstanceChart
        // property is not persisted on update until it is added to this list, and to the copy in
        // DuplicateAsync.
        existing.Name = chart.Name;
        existing.Description = chart.Description;
        existing.Title = chart.Title;
        existing.Subtitle = chart.Subtitle;
        existing.ChartType = chart.ChartType;
        existing.RangeMinutes = chart.RangeMinutes;
        existing.FixedStartUtc = chart.FixedStartUtc;
        existing.FixedEndUtc = chart.FixedEndUtc;
        existing.RefreshSeconds = chart.RefreshSeconds;
        existing.Rollup = chart.Rollup;
        existing.MaxPoints = chart.MaxPoints;
        existing.ShowLegend = chart.ShowLegend;
        existing.ShowGrid = chart.ShowGrid;
        existing.ShowDataPoints = chart.ShowDataPoints;
        existing.ShowTooltips = chart.ShowTooltips;
        existing.ShowStatistics = chart.ShowStatistics;
        existing.Smooth = chart.Smooth;
        existing.YAxisLabel = chart.YAxisLabel;
        existing.SecondaryYAxisLabel = chart.SecondaryYAxisLabel;
        existing.YAxisMin = chart.YAxisMin;
        existing.YAxisMax = chart.YAxisMax;
        existing.ThresholdLine = chart.ThresholdLine;
        existing.ThresholdLabel = chart.ThresholdLabel;
        existing.Height = chart.Height;
        existing.GridWidth = chart.GridWidth;
        existing.SortOrder = chart.SortOrder;
        existing.ShowOnDashboard = chart.ShowOnDashboard;
        existing.PaperSize = chart.PaperSize;
        existing.Orientation = chart.Orientation;
        existing.IncludeBranding = chart.IncludeBranding;
        existing.IncludeTimestamp = chart.IncludeTimestamp;
        existing.IncludeStatisticsTable = chart.IncludeStatisticsTable;
        existing.PrintNotes = chart.PrintNotes;
        existing.ExportFileName = chart.ExportFileName;
        existing.UpdatedByUserId = _currentUser.UserId;

        _charts.Update(existing);
        // The chart's whole series set is replaced by the incoming one, passed in SortOrder order.
        // Series left out of the request are gone after the save.
        await _charts.ReplaceSeriesAsync(
            existing.Id, chart.Series.OrderBy(s => s.SortOrder).ToList(), ct);
        await _unitOfWork.SaveChangesAsync(ct);
        await _audit.RecordAsync(
            AuditAction.Update,
            $"Updated chart {existing.Name}",
            "InstanceChart", existing.Id.ToString(), existing.Name,
            success: true, ct: ct);

        // The chart is re-read so the caller sees the series as stored. If that read comes back
        // null, the in-memory entity is returned instead.
        return Result<InstanceChart>.Success(await _charts.GetWithSeriesAsync(existing.Id, ct) ?? existing);
    }

    public async Task<Result> DeleteAsync(int chartId, CancellationToken ct = default)
    {
        // Only the chart row is loaded, without its series.
        var chart = await _charts.GetByIdAsync(chartId, ct);
        if (chart is null)
        {
            return Result.NotFound("Chart");
        }

        _charts.Remove(chart);
        await _unitOfWork.SaveChangesAsync(ct);
        await _audit.RecordAsync(
            AuditAction.Delete,
            $"Deleted chart {chart.Name}",
            "InstanceChart", chartId.ToString(), chart.Name,
            success: true, ct: ct);
        // The audit entry uses the id and name captured before removal, because the entity is
        // deleted by then.
        return Result.Success();
    }

    public async Task<Result<InstanceChart>> DuplicateAsync(
        int chartId, int? targetInstanceId, string? newName, CancellationToken ct = default)
    {
        var source = await _charts.GetWithSeriesAsync(chartId, ct);
        if (source is null)
        {
            return Result<InstanceChart>.NotFound("Chart");
        }

        // With no target, the copy lands in the source's own instance. Either way the target
        // instance must exist.
        var instanceId = targetInstanceId ?? source.InstanceId;
        var instance = await _instances.GetByIdAsync(instanceId, ct);
        if (instance is null)
        {
            return Result<InstanceChart>.NotFound("Monitoring instance");
        }

        // A blank newName gives "<source name> (copy)". A 125-character source name becomes 132
        // characters and is cut to 128 below. This path does not run Validate.
        var name = string.IsNullOrWhiteSpace(newName) ? source.Name + " (copy)" : newName.Trim();
        if (name.Length > MaxNameLength)
        {
            name = name[..MaxNameLength];
        }

        // The copy is appended after the target instance's highest SortOrder, using the same rule
        // as CreateAsync.
        var existing = await _charts.ListByInstanceAsync(instanceId, false, ct);
        var copy = new InstanceChart
        {
            InstanceId = instanceId,
            Name = name,
            Description = source.Description,
            Title = source.Title,
            Subtitle = source.Subtitle,
            ChartType = source.ChartType,
            RangeMinutes = source.RangeMinutes,
            FixedStartUtc = source.FixedStartUtc,
            FixedEndUtc = source.FixedEndUtc,
            RefreshSeconds = source.RefreshSeconds,
            Rollup = source.Rollup,
            MaxPoints = source.MaxPoints,
            ShowLegend = source.ShowLegend,
            ShowGrid = source.ShowGrid,
            ShowDataPoints = source.ShowDataPoints,
            ShowTooltips = source.ShowTooltips,
            ShowStatistics = source.ShowStatistics,
            Smooth = source.Smooth,
            YAxisLabel = source.YAxisLabel,
            SecondaryYAxisLabel = source.SecondaryYAxisLabel,
            YAxisMin = source.YAxisMin,
            YAxisMax = source.YAxisMax,
            ThresholdLine = source.ThresholdLine,
            ThresholdLabel = source.ThresholdLabel,
            Height = source.Height,
            GridWidth = source.GridWidth,
            SortOrder = existing.Count == 0 ? 0 : existing.Max(c => c.SortOrder) + 1,
            ShowOnDashboard = source.ShowOnDashboard,
            PaperSize = source.PaperSize,
            Orientation = source.Orientation,
            IncludeBranding = source.IncludeBranding,
            IncludeTimestamp = source.IncludeTimestamp,
            IncludeStatisticsTable = source.IncludeStatisticsTable,
            PrintNotes = source.PrintNotes,
            ExportFileName = source.ExportFileName,
            CreatedByUserId = _currentUser.UserId
        };
        // Series are rebuilt without their ids so they are stored as new rows. Their device and
        // interface ids are copied unchanged even when the copy goes to another instance.
        foreach (var series in source.Series.OrderBy(s => s.SortOrder))
        {
            copy.Series.Add(new InstanceChartSeries
            {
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
                SortOrder = series.SortOrder
            });
        }

        await _charts.AddAsync(copy, ct);
        await _unitOfWork.SaveChangesAsync(ct);
        await _audit.RecordAsync(
            AuditAction.Create,
            $"Copied chart {source.Name} to {copy.Name} in instance {instance.DisplayName}",
            "InstanceChart", copy.Id.ToString(), copy.Name,
            success: true, ct: ct);
        return Result<InstanceChart>.Success(copy);
    }

    public async Task<ChartData> GetDataAsync(
        int chartId, DateTime? fromUtc = null, DateTime? toUtc = null, CancellationToken ct = default)
    {
        // Unlike the other lookups this one throws rather than returning a Result, so callers must
        // catch a missing chart.
        var chart = await _charts.GetWithSeriesAsync(chartId, ct)
                    ?? throw new InvalidOperationException($"Chart {chartId} was not found.");
        return await BuildDataAsync(chart, fromUtc, toUtc, ct);
    }

    public async Task<Result<ChartExport>> ExportAsync(
        int chartId, ChartExportRequest request, CancellationToken ct = default)
    {
        var chart = await _charts.GetWithSeriesAsync(chartId, ct);
        if (chart is null)
        {
            return Result<ChartExport>.NotFound("Chart");
        }

        // A missing instance doesn't stop the export; the exporter then gets an empty instance
        // name.
        var instance = await _instances.GetByIdAsync(chart.InstanceId, ct);
        ChartData? data = null;
        // PNG and print exports render points and the CSV file is built from them; SVG reaches the
        // exporter with null data.
        if (request.Format is ChartExportFormat.Png or ChartExportFormat.Pdf or ChartExportFormat.Csv)
        {
            data = await BuildDataAsync(chart, request.FromUtc, request.ToUtc, ct);
        }

        var export = _exporter.Export(
            chart, instance?.DisplayName ?? string.Empty, data, request, _clock.UtcNow);
        // A failed export is returned as is and writes no audit entry.
        if (export.IsFailure)
        {
            return export;
        }

        await _audit.RecordAsync(
            AuditAction.ExportData,
            $"Exported chart {chart.Name} as {request.Format}",
            "InstanceChart", chartId.ToString(), chart.Name,
            success: true, ct: ct);
        return export;
    }

    public async Task<int> CreateDefaultChartsAsync(int instanceId, CancellationToken ct = default)
    {
        // Seeding only happens for an empty instance, so calling this again returns 0 and adds
        // nothing.
        var existing = await _charts.ListByInstanceAsync(instanceId, false, ct);
        if (existing.Count > 0)
        {
            return 0;
        }

        var instance = await _instances.GetByIdAsync(instanceId, ct);
        if (instance is null)
        {
            return 0;
        }

        // The bandwidth chart needs a repository call to find busy interfaces, so it is the only
        // builder that awaits.
        var charts = new List<InstanceChart>
        {
            BuildAvailabilityChart(instanceId),
            BuildLatencyChart(instanceId),
            await BuildBandwidthChartAsync(instanceId, ct)
        };

        // The starter charts skip Validate. A bandwidth chart with no series is stored as it is.
        await _charts.AddRangeAsync(charts, ct);
        await _unitOfWork.SaveChangesAsync(ct);
        await _audit.RecordAsync(
            AuditAction.Create,
            $"Created {charts.Count} starter charts for instance {instance.DisplayName}",
            "InstanceChart", null, instance.Name,
            success: true, ct: ct);
        _logger.LogInformation("Created {Count} starter charts for monitoring instance {Instance}",
            charts.Count, instance.Name);
        return charts.Count;
    }

    // ---------------------------------------------------------------- data build

    private async Task<ChartData> BuildDataAsync(
        InstanceChart chart, DateTime? fromUtc, DateTime? toUtc, CancellationToken ct)
    {
        // The window and rollup are resolved once, and every series uses the same from, to and
        // rollup.
        var (from, to) = ResolveWindow(chart, fromUtc, toUtc, _clock.UtcNow);
        // A chart's own rollup wins. Otherwise the window length chooses one: a 24-hour window
        // gives FiveMinutes.
        var rollup = chart.Rollup ?? PickRollup(to - from);
        // Stored charts have at least 10 points after validation. The 400 fallback only covers a
        // MaxPoints of zero or less.
        var maxPoints = chart.MaxPoints > 0 ? chart.MaxPoints : 400;

        // Hidden series are dropped before colours are assigned. Ties in SortOrder are broken by
        // Id so the order, and with it the fallback colours, stays stable between reads.
        var visible = chart.Series.Where(s => s.IsVisible).OrderBy(s => s.SortOrder).ThenBy(s => s.Id).ToList();
        // Names are loaded once for all series rather than per series.
        var deviceNames = await LoadDeviceNamesAsync(visible, ct);
        var interfaceNames = await LoadInterfaceNamesAsync(visible, ct);

        var series = new List<ChartSeriesData>(visible.Count);
        for (var i = 0; i < visible.Count; i++)
        {
            var definition = visible[i];
            // A series bound to a device reads that device's metric. A series without one is
            // aggregated across the whole instance.
            var points = definition.DeviceId is int deviceId
                ? await ReadDeviceSeriesAsync(deviceId, definition, from, to, rollup, maxPoints, ct)
                : await ReadInstanceSeriesAsync(chart.InstanceId, definition, from, to, rollup, maxPoints, ct);

            // Statistics are taken over the measured values, so a series with scale −1 still
            // reports its busiest point as Max.
            var values = points.Select(p => p.Value / definition.Scale).ToList();
            // The index counts visible series only, so hiding a series can shift the fallback
            // colour of the ones after it.
            var color = string.IsNullOrWhiteSpace(definition.Color) ? Palette[i % Palette.Length] : definition.Color;
            series.Add(new ChartSeriesData(
                definition.Id,
                BuildLabel(definition, deviceNames, interfaceNames),
                color,
                definition.Axis,
                UnitFor(definition.MetricKind),
                points,
                values.Count == 0 ? null : values.Min(),
                values.Count == 0 ? null : values.Max(),
                values.Count == 0 ? null : Math.Round(values.Average(), 4),
                values.Count == 0 ? null : values[^1],
                Percentile(values, 95)));
        }

        // The resolved window and rollup go back with the series, so the caller sees which were
        // used even when it passed no bounds.
        return new ChartData(chart.Id, chart.EffectiveTitle, from, to, rollup, series);
    }

    /// <summary>
    /// Resolves the window a chart renders over. An explicit bound wins, then a fixed
    /// range; otherwise the end defaults to now and the start to the lookback.
    /// </summary>
    internal static (DateTime From, DateTime To) ResolveWindow(
        InstanceChart chart, DateTime? fromUtc, DateTime? toUtc, DateTime nowUtc)
    {
        // A non-positive RangeMinutes falls back to 360 minutes (six hours).
        var rangeMinutes = chart.RangeMinutes > 0 ? chart.RangeMinutes : 360;
        // FixedEndUtc and FixedStartUtc are read with the null-forgiving operator, so IsFixedRange
        // must only be true when both are set.
        var to = toUtc ?? (chart.IsFixedRange ? chart.FixedEndUtc!.Value : nowUtc);
        var from = fromUtc ?? (chart.IsFixedRange ? chart.FixedStartUtc!.Value : to.AddMinutes(-rangeMinutes));
        // An inverted or empty window is repaired from the end. With fromUtc 10:00, toUtc 09:00
        // and a 60-minute range, the window becomes 08:00 to 09:00, so the requested start is
        // dropped.
        if (from >= to)
        {
            from = to.AddMinutes(-rangeMinutes);
        }

        return (from, to);
    }

    /// <summary>
    /// Chooses a rollup from the length of the window.
    /// </summary>
    internal static RollupInterval PickRollup(TimeSpan window) => window switch
    {
        var w when w <= TimeSpan.FromHours(6) => RollupInterval.Raw,
        var w when w <= TimeSpan.FromDays(2) => RollupInterval.FiveMinutes,
        var w when w <= TimeSpan.FromDays(30) => RollupInterval.OneHour,
        _ => RollupInterval.OneDay
    };

    /// <summary>
    /// The series' interface and key narrow the query to one port or sub-metric, and scaling is
    /// applied after the query.
    /// </summary>
    private async Task<IReadOnlyList<MetricPoint>> ReadDeviceSeriesAsync(
        int deviceId, InstanceChartSeries series, DateTime from, DateTime to,
        RollupInterval rollup, int maxPoints, CancellationToken ct)
    {
        var points = await _metrics.QueryAsync(
            deviceId, series.MetricKind, from, to,
            interfaceId: series.InterfaceId, key: series.MetricKey,
            rollup: rollup, maxPoints: maxPoints, ct);
        return ApplyScale(points, series.Scale);
    }

    private async Task<IReadOnlyList<MetricPoint>> ReadInstanceSeriesAsync(
        int instanceId, InstanceChartSeries series, DateTime from, DateTime to,
        RollupInterval rollup, int maxPoints, CancellationToken ct)
    {
        // Points of every device are grouped into UTC buckets floored to the rollup
        // and combined per bucket with the series' aggregation.
        var instanceDevices = await _devices.FindAsync(
            d => d.InstanceId == instanceId && !d.IsDeleted && d.IsMonitoringEnabled, ct);
        // An instance without monitoring-enabled devices yields an empty series, and its
        // statistics then come out null.
        if (instanceDevices.Count == 0)
        {
            return Array.Empty<MetricPoint>();
        }

        IReadOnlyList<NetMon.Core.Domain.Entities.Device> sources = instanceDevices;
        if (instanceDevices.Count > MaxAggregatedDevices)
        {
            _logger.LogWarning(
                "Instance {InstanceId} has {Count} devices; the aggregated series reads the first {Limit}",
                instanceId, instanceDevices.Count, MaxAggregatedDevices);
            // The first 250 devices are taken in whatever order FindAsync returned them. The rest
            // are left out of the aggregate, which is why the warning is logged.
            sources = instanceDevices.Take(MaxAggregatedDevices).ToList();
        }

        // The bucket width matches the rollup, and Raw uses one-minute buckets. With FiveMinutes,
        // points at 10:02:30 and 10:04:10 both fall into the 10:00 bucket.
        var bucketSize = BucketSize(rollup);
        // A SortedDictionary keeps buckets in ascending time, so the result is chronological and
        // values[^1] in BuildDataAsync is the newest bucket.
        var buckets = new SortedDictionary<DateTime, List<double>>();
        foreach (var device in sources)
        {
            // Each device query passes a null interface, so any interface set on an instance-wide
            // series is ignored here. maxPoints limits each device's query, not the combined
            // result.
            var points = await _metrics.QueryAsync(
                device.Id, series.MetricKind, from, to,
                interfaceId: null, key: series.MetricKey,
                rollup: rollup, maxPoints: maxPoints, ct);
            foreach (var point in points)
            {
                // A bucket is only created when a point is added, so every list passed to Combine
                // has at least one value.
                var bucket = Floor(point.TimestampUtc, bucketSize);
                if (!buckets.TryGetValue(bucket, out var values))
                {
                    values = [];
                    buckets[bucket] = values;
                }
                values.Add(point.Value);
            }
        }

        var combined = buckets
            .Select(b => new MetricPoint(b.Key, Combine(series.Aggregation, b.Value) * series.Scale))
            .ToList();
        // When there are too many buckets, the oldest are dropped. With 500 buckets and maxPoints
        // 400, the last 400 are kept.
        return combined.Count <= maxPoints ? combined : combined.Skip(combined.Count - maxPoints).ToList();
    }

    private static IReadOnlyList<MetricPoint> ApplyScale(IReadOnlyList<MetricPoint> points, double scale)
    {
        // Only a scale equal to 1 skips the copy, and in that case the repository's list is
        // returned as it is.
        if (Math.Abs(scale - 1) < double.Epsilon || points.Count == 0)
        {
            return points;
        }
        var scaled = new List<MetricPoint>(points.Count);
        foreach (var point in points)
        {
            scaled.Add(new MetricPoint(point.TimestampUtc, point.Value * scale));
        }
        return scaled;
    }

    /// <summary>
    /// Values are raw device readings of one bucket, in device order. Last therefore means the last
    /// device read, not the latest time. Average covers ChartAggregation.Average and any value not
    /// listed.
    /// </summary>
    private static double Combine(ChartAggregation aggregation, List<double> values) => aggregation switch
    {
        ChartAggregation.Maximum => values.Max(),
        ChartAggregation.Minimum => values.Min(),
        ChartAggregation.Sum => values.Sum(),
        ChartAggregation.Last => values[^1],
        ChartAggregation.Percentile95 => Percentile(values, 95) ?? values.Average(),
        _ => values.Average()
    };

    /// <summary>
    /// Nearest-rank percentile.
    /// </summary>
    internal static double? Percentile(IReadOnlyList<double> values, int percentile)
    {
        // Returning null for no values lets the statistics of an empty series stay unset instead
        // of throwing.
        if (values.Count == 0)
        {
            return null;
        }
        // OrderBy sorts a new list, so the caller's values keep their order. values[^1] in
        // BuildDataAsync relies on that.
        var ordered = values.OrderBy(v => v).ToList();
        // Nearest rank: for 20 values at 95, ceil(19.0) − 1 = 18, the 19th smallest. For a single
        // value, ceil(0.95) − 1 = 0.
        var rank = (int)Math.Ceiling(percentile / 100.0 * ordered.Count) - 1;
        // The clamp keeps percentile 0 (rank −1) and anything above 100 inside the list.
        return ordered[Math.Clamp(rank, 0, ordered.Count - 1)];
    }

    /// <summary>
    /// Raw, and any rollup not listed, uses one-minute buckets.
    /// </summary>
    private static TimeSpan BucketSize(RollupInterval rollup) => rollup switch
    {
        RollupInterval.FiveMinutes => TimeSpan.FromMinutes(5),
        RollupInterval.OneHour => TimeSpan.FromHours(1),
        RollupInterval.OneDay => TimeSpan.FromDays(1),
        _ => TimeSpan.FromMinutes(1)
    };

    /// <summary>
    /// Ticks are counted from midnight of year 1, so hour and day buckets land on whole hours and
    /// midnights. The result is always marked UTC, whatever Kind the input had.
    /// </summary>
    private static DateTime Floor(DateTime timestamp, TimeSpan size) =>
        new(timestamp.Ticks - (timestamp.Ticks % size.Ticks), DateTimeKind.Utc);

    private async Task<IReadOnlyDictionary<int, string>> LoadDeviceNamesAsync(
        IReadOnlyList<InstanceChartSeries> series, CancellationToken ct)
    {
        // Distinct keeps a device used by several series to a single lookup.
        var ids = series.Where(s => s.DeviceId is not null).Select(s => s.DeviceId!.Value).Distinct().ToList();
        if (ids.Count == 0)
        {
            return new Dictionary<int, string>();
        }
        var devices = await _devices.ListByIdsAsync(ids, ct);
        // A device with a blank name is labelled by its IP address. Ids the repository doesn't
        // return are absent, and BuildLabel then leaves the device out.
        return devices.ToDictionary(d => d.Id, d => string.IsNullOrWhiteSpace(d.Name) ? d.IpAddress : d.Name);
    }

    private async Task<IReadOnlyDictionary<int, string>> LoadInterfaceNamesAsync(
        IReadOnlyList<InstanceChartSeries> series, CancellationToken ct)
    {
        var ids = series.Where(s => s.InterfaceId is not null).Select(s => s.InterfaceId!.Value).Distinct().ToList();
        if (ids.Count == 0)
        {
            return new Dictionary<int, string>();
        }
        // The Contains predicate is passed to FindAsync, so the filtering depends on that
        // repository.
        var rows = await _interfaces.FindAsync(i => ids.Contains(i.Id), ct);
        return rows.ToDictionary(i => i.Id, i => i.DisplayName);
    }

    private static string BuildLabel(
        InstanceChartSeries series, IReadOnlyDictionary<int, string> devices, IReadOnlyDictionary<int, string> interfaces)
    {
        // An explicit label always wins, with no device or metric added to it.
        if (!string.IsNullOrWhiteSpace(series.Label))
        {
            return series.Label;
        }

        // Parts are joined as "<device> <interface> <metric>", leaving out whichever is unknown.
        // Device "core-sw1", port "Gi0/1" and IfInBitsPerSecond give "core-sw1 Gi0/1 Inbound". A
        // known port alone gives "Gi0/1 Inbound", and neither gives just "Inbound".
        var metric = MetricName(series.MetricKind);
        string? scope = series.DeviceId is int deviceId && devices.TryGetValue(deviceId, out var device)
            ? device
            : null;
        if (series.InterfaceId is int interfaceId && interfaces.TryGetValue(interfaceId, out var port))
        {
            return scope is null ? $"{port} {metric}" : $"{scope} {port} {metric}";
        }
        return scope is null ? metric : $"{scope} {metric}";
    }

    // ---------------------------------------------------------------- defaults

    private static InstanceChart BuildAvailabilityChart(int instanceId) => new()
    {
        InstanceId = instanceId,
        Name = "Device availability",
        Title = "Device availability",
        Subtitle = "Share of monitored devices answering ICMP",
        Description = "Percentage of the instance's monitored devices that replied to the reachability probe.",
        ChartType = ChartType.Area,
        RangeMinutes = 1440,
        YAxisLabel = "%",
        YAxisMin = 0,
        YAxisMax = 100,
        ThresholdLine = 99,
        ThresholdLabel = "Target",
        SortOrder = 0,
        GridWidth = 4,
        Height = 260,
        Series =
        {
            new InstanceChartSeries
            {
                // No DeviceId, so this series is aggregated over the instance. Scale 100
                // multiplies each bucket's average to match the 0–100 percent axis and the
                // threshold of 99.
                MetricKind = MetricKind.IcmpReachable,
                Aggregation = ChartAggregation.Average,
                Scale = 100,
                Label = "Availability",
                Color = Palette[1],
                Fill = true,
                SortOrder = 0
            }
        }
    };

    private static InstanceChart BuildLatencyChart(int instanceId) => new()
    {
        InstanceId = instanceId,
        Name = "Latency and jitter",
        Title = "Latency and jitter",
        Subtitle = "Mean round-trip time across the instance",
        Description = "Average ICMP round-trip time and jitter over every monitored device in the instance.",
        ChartType = ChartType.Line,
        RangeMinutes = 360,
        YAxisLabel = "ms",
        YAxisMin = 0,
        SortOrder = 1,
        GridWidth = 8,
        Height = 260,
        Series =
        {
            new InstanceChartSeries
            {
                // Both latency series are instance-wide averages per bucket. The second series is
                // drawn dashed to tell jitter apart from round-trip time.
                MetricKind = MetricKind.IcmpRoundTripMs,
                Aggregation = ChartAggregation.Average,
                Label = "Round-trip time",
                Color = Palette[0],
                SortOrder = 0
            },
            new InstanceChartSeries
            {
                MetricKind = MetricKind.IcmpJitterMs,
                Aggregation = ChartAggregation.Average,
                Label = "Jitter",
                Color = Palette[2],
                DashPattern = "4 2",
                SortOrder = 1
            }
        }
    };

    /// <summary>
    /// Builds the starter chart from the instance's three busiest interfaces, one inbound and one
    /// outbound series each. It returns the chart with no series when the instance has no devices.
    /// </summary>
    private async Task<InstanceChart> BuildBandwidthChartAsync(int instanceId, CancellationToken ct)
    {
        var chart = new InstanceChart
        {
            InstanceId = instanceId,
            Name = "Top interface bandwidth",
            Title = "Top interface bandwidth",
            Subtitle = "Inbound above the axis, outbound below",
            Description = "Throughput of the busiest interfaces in the instance.",
            ChartType = ChartType.Mirrored,
            RangeMinutes = 720,
            YAxisLabel = "bit/s",
            SortOrder = 2,
            GridWidth = 12,
            Height = 320
        };

        // Unlike the aggregated read, this list keeps devices with monitoring turned off, because
        // it is only used to name the busiest ports.
        var devices = await _devices.FindAsync(d => d.InstanceId == instanceId && !d.IsDeleted, ct);
        if (devices.Count == 0)
        {
            return chart;
        }

        // The three most heavily utilised interfaces of the instance, drawn as a
        // mirrored pair with outbound below the axis.
        var busiest = await _interfaces.TopByUtilizationAsync(3, ct, instanceId);
        var index = 0;
        foreach (var port in busiest)
        {
            // Each port's device must be in the non-deleted list loaded above. First throws
            // InvalidOperationException when it is missing.
            var device = devices.First(d => d.Id == port.DeviceId);
            var deviceName = string.IsNullOrWhiteSpace(device.Name) ? device.IpAddress : device.Name;
            // index moves forward twice per port, so the ports get sort orders and palette colours
            // 0/1, 2/3 and 4/5 for in and out.
            chart.Series.Add(new InstanceChartSeries
            {
                DeviceId = port.DeviceId,
                InterfaceId = port.Id,
                MetricKind = MetricKind.IfInBitsPerSecond,
                Aggregation = ChartAggregation.Average,
                Label = $"{deviceName} {port.DisplayName} in",
                Color = Palette[index % Palette.Length],
                Fill = true,
                SortOrder = index++
            });
            // Scale −1 flips outbound values below the axis for the mirrored chart. The statistics
            // divide the scale back out, so they stay positive.
            chart.Series.Add(new InstanceChartSeries
            {
                DeviceId = port.DeviceId,
                InterfaceId = port.Id,
                MetricKind = MetricKind.IfOutBitsPerSecond,
                Aggregation = ChartAggregation.Average,
                Label = $"{deviceName} {port.DisplayName} out",
                Color = Palette[index % Palette.Length],
                Scale = -1,
                Fill = true,
                SortOrder = index++
            });
        }

        return chart;
    }

    // ---------------------------------------------------------------- validation

    private static Result Validate(InstanceChart chart, bool requireSeries)
    {
        // The trimmed name is written back onto the caller's chart, so a null or blank name
        // becomes empty and fails the next check.
        chart.Name = chart.Name?.Trim() ?? string.Empty;
        if (chart.Name.Length == 0)
        {
            return Result.Failure("A name is required.", ResultErrorKind.Validation);
        }
        if (chart.Name.Length > MaxNameLength)
        {
            return Result.Failure($"Name must be {MaxNameLength} characters or fewer.", ResultErrorKind.Validation);
        }
        // The first failing rule is returned, so the caller sees only one message even when
        // several fields are invalid.
        if (requireSeries && chart.Series.Count == 0)
        {
            return Result.Failure("A chart needs at least one series.", ResultErrorKind.Validation);
        }
        foreach (var series in chart.Series)
        {
            // Every series is checked, including hidden ones.
            if (series.MetricKind == MetricKind.Unknown)
            {
                return Result.Failure("Every series must name a metric.", ResultErrorKind.Validation);
            }
            // A zero scale is rejected because BuildDataAsync divides by it to get the measured
            // values.
            if (series.Scale == 0)
            {
                return Result.Failure(
                    "A series scale of zero would flatten the line; use a non-zero multiplier.",
                    ResultErrorKind.Validation);
            }
        }
        // 527,040 minutes is 366 days × 1,440 minutes, so a leap year's range is still accepted.
        if (chart.RangeMinutes is < 1 or > 527_040)
        {
            return Result.Failure("The range must be between 1 minute and one year.", ResultErrorKind.Validation);
        }
        // The lower bound of 10 means the 400-point fallback in BuildDataAsync only applies to
        // charts that skipped this check, such as the starter charts.
        if (chart.MaxPoints is < 10 or > 5000)
        {
            return Result.Failure("Maximum points must be between 10 and 5000.", ResultErrorKind.Validation);
        }
        if (chart.GridWidth is < 1 or > 12)
        {
            return Result.Failure("Grid width must be between 1 and 12.", ResultErrorKind.Validation);
        }
        if (chart.Height is < 80 or > 2000)
        {
            return Result.Failure("Height must be between 80 and 2000 pixels.", ResultErrorKind.Validation);
        }
        // A refresh of 0 passes this check.
        if (chart.RefreshSeconds is < 0 or > 86_400)
        {
            return Result.Failure("Refresh must be between 0 and 86400 seconds.", ResultErrorKind.Validation);
        }
        // The ordering is only checked when both fixed bounds are set. A lone bound passes here.
        if (chart.FixedStartUtc is not null && chart.FixedEndUtc is not null
            && chart.FixedStartUtc >= chart.FixedEndUtc)
        {
            return Result.Failure("The fixed range must start before it ends.", ResultErrorKind.Validation);
        }
        return Result.Success();
    }

    // ---------------------------------------------------------------- metadata

    /// <summary>
    /// The unit a point of a metric is expressed in.
    /// </summary>
    internal static MetricUnit UnitFor(MetricKind kind) => kind switch
    {
        MetricKind.IcmpReachable => MetricUnit.None,

        MetricKind.IcmpRoundTripMs or MetricKind.IcmpJitterMs or MetricKind.IcmpMinRttMs
            or MetricKind.IcmpMaxRttMs => MetricUnit.Milliseconds,

        MetricKind.IcmpPacketLossPercent or MetricKind.CpuUtilizationPercent or MetricKind.MemoryUsedPercent
            or MetricKind.StorageUsedPercent or MetricKind.IfInUtilizationPercent
            or MetricKind.IfOutUtilizationPercent => MetricUnit.Percent,

        MetricKind.StorageUsedBytes or MetricKind.StorageTotalBytes or MetricKind.MemoryUsedBytes
            or MetricKind.MemoryTotalBytes => MetricUnit.Bytes,

        MetricKind.IfInOctets or MetricKind.IfOutOctets => MetricUnit.Bytes,

        MetricKind.IfInBitsPerSecond or MetricKind.IfOutBitsPerSecond
            or MetricKind.IfSpeedBps => MetricUnit.BitsPerSecond,

        MetricKind.IfInErrors or MetricKind.IfOutErrors or MetricKind.IfInDiscards
            or MetricKind.IfOutDiscards or MetricKind.IfCrcErrors => MetricUnit.Errors,

        MetricKind.IfInPacketsPerSecond or MetricKind.IfOutPacketsPerSecond => MetricUnit.PacketsPerSecond,

        MetricKind.IfInUnicastPackets or MetricKind.IfOutUnicastPackets
            or MetricKind.IfInMulticastPackets or MetricKind.IfOutMulticastPackets => MetricUnit.Count,

        MetricKind.TemperatureCelsius => MetricUnit.Celsius,

        MetricKind.FanSpeedRpm => MetricUnit.Rpm,

        MetricKind.PowerDrawWatts or MetricKind.PowerSupplyWatts or MetricKind.PoeAvailableWatts => MetricUnit.Watts,

        MetricKind.CpuLoad1Min => MetricUnit.None,

        MetricKind.WirelessSignalDbm or MetricKind.WirelessNoiseFloorDbm => MetricUnit.Dbm,

        MetricKind.UptimeSeconds or MetricKind.IfLastChangeSeconds => MetricUnit.Seconds,

        MetricKind.InstanceDataReceivedBytes => MetricUnit.Bytes,

        MetricKind.InstanceDeviceCount or MetricKind.InstanceDownCount => MetricUnit.Count,

        MetricKind.BgpPeerCount or MetricKind.BgpPrefixCount or MetricKind.DhcpLeaseCount
            or MetricKind.ArpEntryCount or MetricKind.MacTableCount
            or MetricKind.WirelessClientCount => MetricUnit.Count,

        _ => MetricUnit.None
    };

    /// <summary>
    /// A short, display-grade name for a metric, used as a default series label.
    /// </summary>
    internal static string MetricName(MetricKind kind) => kind switch
    {
        MetricKind.IcmpReachable => "Reachability",
        MetricKind.IcmpRoundTripMs => "Round-trip time",
        MetricKind.IcmpJitterMs => "Jitter",
        MetricKind.IcmpPacketLossPercent => "Packet loss",
        MetricKind.CpuUtilizationPercent => "CPU",
        MetricKind.MemoryUsedPercent => "Memory",
        MetricKind.TemperatureCelsius => "Temperature",
        MetricKind.UptimeSeconds => "Uptime",
        MetricKind.IfInBitsPerSecond => "Inbound",
        MetricKind.IfOutBitsPerSecond => "Outbound",
        MetricKind.IfInUtilizationPercent => "Inbound utilisation",
        MetricKind.IfOutUtilizationPercent => "Outbound utilisation",
        MetricKind.IfInErrors => "Inbound errors",
        MetricKind.IfOutErrors => "Outbound errors",
        MetricKind.IfCrcErrors => "CRC errors",
        MetricKind.WirelessClientCount => "Wireless clients",
        _ => Humanise(kind.ToString())
    };

    /// <summary>
    /// Puts a space before each capital that follows a non-capital and lowercases it.
    /// "BgpPeerCount" becomes "Bgp peer count", and "CpuLoad1Min" becomes "Cpu load1 min" because a
    /// digit counts as a non-capital.
    /// </summary>
    private static string Humanise(string name)
    {
        // The eight extra characters only size the builder up front and don't limit how many
        // spaces can be added.
        var builder = new System.Text.StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            // Checking the previous character keeps runs of capitals together, so only the first
            // capital of a run is split off.
            if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1]))
            {
                builder.Append(' ');
                builder.Append(char.ToLowerInvariant(name[i]));
            }
            else
            {
                builder.Append(name[i]);
            }
        }
        return builder.ToString();
    }
}
