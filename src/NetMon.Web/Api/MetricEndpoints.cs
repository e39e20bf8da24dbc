/*
 * Serves read-only HTTP endpoints over the metric and monitor-log repositories. Map registers five
 * GET routes, each behind an authorization policy. Each handler checks its query parameters
 * against the limits below, turns a bad value into a failure result through
 * ApiEndpoints.ToHttpResult, and otherwise passes the request to a repository. The export route
 * binds the same MonitorLogQuery as the search route and records an audit entry. It then returns a
 * CSV built by BuildCsv, where Number and Escape format each field, with a UTF-8 byte-order mark
 * in front.
 */
using System.Globalization;
using System.Text;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>Read endpoints for collected metrics: series, latest values, rankings and monitor-log search.</summary>
public sealed class MetricEndpoints : IApiEndpointGroup
{
    private const int MaxPoints = 50_000;
    private const int MaxTopCount = 500;
    /// <summary>
    /// A request without maxRows exports DefaultExportRows, and no request may ask for more than
    /// MaxExportRows.
    /// </summary>
    private const int MaxExportRows = 250_000;
    private const int DefaultExportRows = 50_000;

    public string GroupName => "metrics";

    public void Map(RouteGroupBuilder group)
    {
        group.MapGet("/query", QueryAsync).WithName("QueryMetrics").WithSummary("Time series for one device metric over a UTC time range.")
            .RequireAuthorization("DeviceView")
            .Produces<MetricSeriesResponse>().ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status403Forbidden);

        group.MapGet("/latest", LatestAsync).WithName("LatestMetric").WithSummary("The most recent sample of one metric for a device.")
            .RequireAuthorization("DeviceView")
            .Produces<MetricSampleResponse>().ProducesProblem(StatusCodes.Status404NotFound);

        group.MapGet("/top", TopAsync).WithName("TopMetrics").WithSummary("The highest or lowest values of one metric since a point in time.")
            .RequireAuthorization("DeviceView")
            .Produces<IReadOnlyList<MetricTopEntryResponse>>().ProducesProblem(StatusCodes.Status400BadRequest);

        group.MapGet("/monitor-log", SearchMonitorLogAsync).WithQueryModel<MonitorLogQuery>()
            .RequireAuthorization("DeviceView").WithName("SearchMonitorLog")
            .WithSummary("Paged search of the network monitoring log.")
            .Produces<PagedResult<Core.Domain.Entities.MonitorLogEntry>>()
            .ProducesProblem(StatusCodes.Status403Forbidden);

        // Export is the one route that needs the ReportView policy; the others need DeviceView.
        group.MapGet("/monitor-log/export", ExportMonitorLogAsync).WithQueryModel<MonitorLogQuery>()
            .RequireAuthorization("ReportView").WithName("ExportMonitorLog")
            .WithSummary("Downloads the monitoring log as a UTF-8 CSV file.")
            .Produces(StatusCodes.Status200OK, contentType: "text/csv")
            .ProducesProblem(StatusCodes.Status400BadRequest).ProducesProblem(StatusCodes.Status403Forbidden);
    }

    private static async Task<IResult> QueryAsync(
        int deviceId, MetricKind kind, DateTime fromUtc, DateTime toUtc,
        int? interfaceId, string? key, RollupInterval? rollup, int? maxPoints,
        IMetricRepository metrics, CancellationToken ct)
    {
        if (deviceId <= 0) return ApiEndpoints.ToHttpResult(Result.Failure("deviceId is required."));
        // Equal bounds are rejected too, so a zero-length range never reaches the repository.
        if (toUtc <= fromUtc) return ApiEndpoints.ToHttpResult(Result.Failure("toUtc must be later than fromUtc."));
        // A null maxPoints matches neither pattern and is passed on as null. For example, 0 and
        // 50,001 fail while 50,000 passes.
        if (maxPoints is < 1 or > MaxPoints) return ApiEndpoints.ToHttpResult(Result.Failure($"maxPoints must be between 1 and {MaxPoints}."));

        var points = await metrics.QueryAsync(deviceId, kind, fromUtc, toUtc, interfaceId, key, rollup, maxPoints, ct);
        // The count comes from the returned points, which can be fewer than maxPoints.
        return Results.Ok(new MetricSeriesResponse(deviceId, kind, interfaceId, key, rollup, fromUtc, toUtc, points.Count, points));
    }

    private static async Task<IResult> LatestAsync(
        int deviceId, MetricKind kind, int? interfaceId, string? key,
        IMetricRepository metrics, CancellationToken ct)
    {
        if (deviceId <= 0) return ApiEndpoints.ToHttpResult(Result.Failure("deviceId is required."));

        var sample = await metrics.LatestAsync(deviceId, kind, interfaceId, key, ct);
        // A missing sample becomes a NotFound result whose text names the metric kind and the
        // device.
        return sample is null
            ? ApiEndpoints.ToHttpResult(Result<MetricSampleResponse>.NotFound($"A {kind} sample for device {deviceId}"))
            : ApiEndpoints.ToHttpResult(Result<MetricSampleResponse>.Success(MetricSampleResponse.From(sample)));
    }

    private static async Task<IResult> TopAsync(
        MetricKind kind, int? count, DateTime? sinceUtc, bool? descending,
        IMetricRepository metrics, CancellationToken ct)
    {
        // The default is applied before the range check, so leaving count out gives 10 but an
        // explicit 0 is rejected.
        var limit = count ?? 10;
        if (limit is < 1 or > MaxTopCount)
            return ApiEndpoints.ToHttpResult(Result.Failure($"count must be between 1 and {MaxTopCount}."));

        // Without sinceUtc the window is the last hour. Without descending the order flag is true.
        var since = sinceUtc ?? DateTime.UtcNow.AddHours(-1);
        var rows = await metrics.TopAsync(kind, limit, since, descending ?? true, ct);
        // The tuple items map to the response by position, so their order must match what TopAsync
        // returns.
        return Results.Ok(rows.Select(row => new MetricTopEntryResponse(row.Item1, row.Item2, row.Item3, row.Item4)).ToList());
    }

    private static async Task<IResult> SearchMonitorLogAsync(
        HttpContext http, IMonitorLogRepository log, CancellationToken ct)
    {
        // The query is read from the HttpContext through QueryModelBinding, using the same model
        // that WithQueryModel declares on the route.
        var result = await log.SearchAsync(QueryModelBinding.Bind<MonitorLogQuery>(http), ct);
        return Results.Ok(result);
    }

    private static async Task<IResult> ExportMonitorLogAsync(
        HttpContext http, int? maxRows,
        IMonitorLogRepository log, IAuditService audit, CancellationToken ct)
    {
        var query = QueryModelBinding.Bind<MonitorLogQuery>(http);
        var rowLimit = maxRows ?? DefaultExportRows;
        // The same default-then-check pattern as count: an omitted maxRows becomes 50,000, while 0
        // or 250,001 fail.
        if (rowLimit is < 1 or > MaxExportRows)
            return ApiEndpoints.ToHttpResult(Result.Failure($"maxRows must be between 1 and {MaxExportRows}."));

        var entries = await log.ExportAsync(query, rowLimit, ct);
        var fileName = $"netmon-monitor-log-{DateTime.UtcNow:yyyyMMdd-HHmmss}.csv";
        // The audit entry records the number of rows actually returned, which may be below
        // rowLimit. It is awaited before the file is built, so an exception from the audit call
        // means no download.
        await audit.RecordAsync(AuditAction.ExportData, $"Exported {entries.Count} monitoring log row(s) as {fileName}",
            nameof(MonitorLogEntry), null, fileName, ct: ct);

        // Encoding.UTF8 gives the three-byte byte-order mark here, so readers that look for a BOM
        // see the file as UTF-8.
        var preamble = Encoding.UTF8.GetPreamble();
        var payload = Encoding.UTF8.GetBytes(BuildCsv(entries));
        var bytes = new byte[preamble.Length + payload.Length];
        preamble.CopyTo(bytes, 0);
        payload.CopyTo(bytes, preamble.Length);
        return Results.File(bytes, "text/csv; charset=utf-8", fileName);
    }

    private static string BuildCsv(IReadOnlyList<MonitorLogEntry> entries)
    {
        // The capacity is only a starting hint: about 128 characters per row plus room for the
        // header. The builder grows past it if needed.
        var sb = new StringBuilder(entries.Count * 128 + 256);
        sb.AppendLine("TimestampUtc,DeviceId,Device,IpAddress,EntryType,Success,Status,PreviousStatus,StatusText,Sent,Received,RttMs,MinRttMs,MaxRttMs,AvgRttMs,JitterMs,PacketLossPercent,Ttl,Message");
        foreach (var e in entries)
        {
            // Fields must be appended in the header's column order. Null Status and PreviousStatus
            // become empty fields, and enums are written by name.
            sb.Append(e.TimestampUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append(',')
              .Append(Number(e.DeviceId)).Append(',').Append(Escape(e.DeviceName)).Append(',')
              .Append(Escape(e.IpAddress)).Append(',').Append(e.EntryType.ToString()).Append(',')
              .Append(e.Success ? "true" : "false").Append(',')
              .Append(e.Status?.ToString() ?? string.Empty).Append(',')
              .Append(e.PreviousStatus?.ToString() ?? string.Empty).Append(',')
              .Append(Escape(e.StatusText)).Append(',')
              .Append(Number(e.SentCount)).Append(',').Append(Number(e.ReceivedCount)).Append(',')
              .Append(Number(e.RttMs)).Append(',').Append(Number(e.MinRttMs)).Append(',')
              .Append(Number(e.MaxRttMs)).Append(',').Append(Number(e.AvgRttMs)).Append(',')
              .Append(Number(e.JitterMs)).Append(',').Append(Number(e.PacketLossPercent)).Append(',')
              .Append(Number(e.Ttl)).Append(',').Append(Escape(e.Message)).AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator so no number adds a comma. "0.###"
    /// keeps at most three decimals: 12.34567 gives "12.346", 5.0 gives "5", and null gives an
    /// empty field.
    /// </summary>
    private static string Number(double? value) => value?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty;
    private static string Number(int? value) => value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

    private static readonly char[] CsvSpecialCharacters = [',', '"', '\r', '\n'];
    private static string Escape(string? value)
    {
        // Null and empty both become an empty field.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Only text holding a comma, quote, CR or LF is quoted, with inner quotes doubled. For
        // example, He said "hi", ok becomes "He said ""hi"", ok".
        return value.IndexOfAny(CsvSpecialCharacters) >= 0
            ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : value;
    }
}
