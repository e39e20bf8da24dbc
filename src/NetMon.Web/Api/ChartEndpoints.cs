using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;

namespace NetMon.Web.Api;

/// <summary>
/// HTTP surface for an instance's charts: the dashboard's charts, the chart builder, and the
/// browser export that turns a drawn chart into a PNG, PDF, SVG or CSV file.
/// </summary>
public sealed class ChartEndpoints : IApiEndpointGroup
{
    /// <summary>
    /// Room for a chart export's JSON body. A PNG posted back to the server is base64 encoded,
    /// and base64 inflates by a third, so an export of roughly 10 MB already passes 13 MB; the
    /// 48 MB ceiling leaves room for unusually detailed charts without exposing an open door.
    /// </summary>
    private const long MaxExportBodyBytes = 48 * 1024 * 1024;

    /// <inheritdoc />
    public string GroupName => "charts";

    /// <inheritdoc />
    public void Map(RouteGroupBuilder group)
    {
        group.MapGet("/instance/{instanceId:int}", ListAsync)
            .WithName("ListInstanceCharts")
            .WithSummary("Charts belonging to an instance, optionally only those pinned to its dashboard.")
            .RequireAuthorization("DeviceView")
            .Produces<IReadOnlyList<ChartResponse>>();

        group.MapGet("/{id:int}", GetAsync)
            .WithName("GetChart")
            .WithSummary("One chart with its series.")
            .RequireAuthorization("DeviceView")
            .Produces<ChartResponse>()
            .ProducesProblem(StatusCodes.Status404NotFound);

        group.MapGet("/{id:int}/data", GetDataAsync)
            .WithName("GetChartData")
            .WithSummary("The plotted points and statistics for every series on a chart.")
            .RequireAuthorization("DeviceView")
            .Produces<ChartData>()
            .ProducesProblem(404);

        group.MapPost("/", CreateAsync)
            .WithName("CreateChart")
            .WithSummary("Creates a chart in an instance.")
            .RequireAuthorization("DeviceEdit")
            .Produces<ChartResponse>(StatusCodes.Status201Created)
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status404NotFound);

        group.MapPut("/{id:int}", UpdateAsync)
            .WithName("UpdateChart")
            .WithSummary("Updates a chart, replacing its series with the posted list.")
            .RequireAuthorization("DeviceEdit")
            .Produces<ChartResponse>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status404NotFound);

        group.MapDelete("/{id:int}", DeleteAsync)
            .WithName("DeleteChart")
            .WithSummary("Deletes a chart and its series.")
            .RequireAuthorization("DeviceEdit")
            .Produces(StatusCodes.Status204NoContent)
            .ProducesProblem(StatusCodes.Status404NotFound);

        group.MapPost("/{id:int}/duplicate", DuplicateAsync)
            .WithName("DuplicateChart")
            .WithSummary("Copies a chart, optionally into a different instance.")
            .RequireAuthorization("DeviceEdit")
            .Produces<ChartResponse>(StatusCodes.Status201Created)
            .ProducesProblem(StatusCodes.Status404NotFound);

        // Antiforgery is turned off for this POST so the browser's drawing code can send its JSON
        // directly; access is still limited by the DeviceView policy.
        group.MapPost("/{id:int}/export", ExportAsync)
            .WithName("ExportChart")
            .WithSummary("Turns a chart the browser has drawn into a PNG, PDF, SVG or CSV download.")
            .RequireAuthorization("DeviceView")
            .DisableAntiforgery()
            // The request-size attribute as endpoint metadata raises the body ceiling for this
            // route well above the server default.
            .WithMetadata(new Microsoft.AspNetCore.Mvc.RequestSizeLimitAttribute(MaxExportBodyBytes))
            // The response is a file, not JSON, so its content type is declared here.
            .Produces(StatusCodes.Status200OK, contentType: "application/octet-stream")
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status404NotFound);

        group.MapPost("/instance/{instanceId:int}/defaults", CreateDefaultsAsync)
            .WithName("CreateDefaultCharts")
            .WithSummary("Creates the starter charts for an instance that has none.")
            .RequireAuthorization("DeviceEdit")
            .Produces<ChartDefaultsResponse>();
    }

    // ------------------------------------------------------------------
    // Charts
    // ------------------------------------------------------------------

    private static async Task<IResult> ListAsync(
        int instanceId, IInstanceChartService charts, bool? dashboardOnly, CancellationToken ct)
    {
        // A missing dashboardOnly query value is treated as false, so every chart of the instance
        // is listed.
        var rows = await charts.ListAsync(instanceId, dashboardOnly ?? false, ct);
        return Results.Ok(rows.Select(ChartResponse.From).ToList());
    }

    private static async Task<IResult> GetAsync(int id, IInstanceChartService charts, CancellationToken ct)
    {
        // A missing chart is reported as a 404 problem through the shared result mapping, in the
        // same shape the other endpoints use.
        var chart = await charts.GetAsync(id, ct);
        return chart is null
            ? ApiEndpoints.ToHttpResult(Result<ChartResponse>.NotFound("Chart"))
            : Results.Ok(ChartResponse.From(chart));
    }

    private static async Task<IResult> GetDataAsync(
        int id, IInstanceChartService charts, DateTime? fromUtc, DateTime? toUtc, CancellationToken ct)
    {
        // The range is optional rather than mandatory because a chart's own TimeRange supplies
        // the default, and an explicit range is how a chart is drawn at any other zoom. Fetched
        // first, so a chart that does not exist is a 404 rather than an empty data set.
        if (await charts.GetAsync(id, ct) is null)
        {
            return ApiEndpoints.ToHttpResult(Result<ChartData>.NotFound("Chart"));
        }

        var data = await charts.GetDataAsync(id, fromUtc, toUtc, ct);
        return Results.Ok(data);
    }

    private static async Task<IResult> CreateAsync(
        ChartRequest request, IInstanceChartService charts, CancellationToken ct)
    {
        // Zero is passed as the id because a new chart has none yet; the id comes from the service
        // and is used in the Location header.
        var created = (await charts.CreateAsync(request.ToEntity(0), ct)).Map(ChartResponse.From);
        return created.IsSuccess
            ? ApiEndpoints.ToCreatedResult(created, $"/api/v1/charts/{created.Value!.Id}")
            : ApiEndpoints.ToHttpResult(created);
    }

    private static async Task<IResult> UpdateAsync(
        int id, ChartRequest request, IInstanceChartService charts, CancellationToken ct)
    {
        // The route id, not anything in the body, decides which chart is updated, so a body cannot
        // redirect the write to another chart.
        var updated = (await charts.UpdateAsync(request.ToEntity(id), ct)).Map(ChartResponse.From);
        return ApiEndpoints.ToHttpResult(updated);
    }

    private static async Task<IResult> DeleteAsync(int id, IInstanceChartService charts, CancellationToken ct)
    {
        var deleted = await charts.DeleteAsync(id, ct);
        return ApiEndpoints.ToHttpResult(deleted);
    }

    private static async Task<IResult> DuplicateAsync(
        int id, DuplicateChartRequest request, IInstanceChartService charts, CancellationToken ct)
    {
        // The body may be absent, so both fields are read null-conditionally; a null target and
        // name leave the choice of instance and name to the service.
        var duplicated = (await charts
            .DuplicateAsync(id, request?.TargetInstanceId, request?.Name, ct))
            .Map(ChartResponse.From);

        // Only a successful copy is a 201 with a Location header pointing at the new chart; any
        // failure goes through the shared mapping to its problem status.
        return duplicated.IsSuccess
            ? ApiEndpoints.ToCreatedResult(duplicated, $"/api/v1/charts/{duplicated.Value!.Id}")
            : ApiEndpoints.ToHttpResult(duplicated);
    }

    private static async Task<IResult> ExportAsync(
        int id, HttpContext http, IInstanceChartService charts, ICurrentUser currentUser, CancellationToken ct)
    {
        // The body is read by hand so that the ceiling can be raised for this request before
        // reading starts; a host that has already locked the limit keeps its own.
        var limitFeature = http.Features.Get<IHttpMaxRequestBodySizeFeature>();
        // A read-only feature means the limit is already fixed, typically because reading has
        // begun; setting it then would throw, so the host's value is left in place.
        if (limitFeature is { IsReadOnly: false })
        {
            limitFeature.MaxRequestBodySize = MaxExportBodyBytes;
        }

        ChartExportRequest? request;
        // A body that is not valid JSON, has the wrong content type, or exceeds the size limit
        // surfaces as one of the caught exceptions; each becomes a 400 validation problem carrying
        // the reader's message instead of an unhandled 500.
        try
        {
            request = await http.Request.ReadFromJsonAsync<ChartExportRequest>(ct);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or BadHttpRequestException)
        {
            return ApiEndpoints.ToHttpResult(Result<ChartExport>.Failure(
                $"The export request could not be read: {ex.Message}", ResultErrorKind.Validation));
        }

        // A body of the JSON literal null deserializes without error but yields no request, so it
        // is rejected separately with its own message.
        if (request is null)
        {
            return ApiEndpoints.ToHttpResult(Result<ChartExport>.Failure(
                "An export request body is required.", ResultErrorKind.Validation));
        }

        // A request that names no requester is attributed to the signed-in user.
        if (string.IsNullOrWhiteSpace(request.RequestedBy))
        {
            // The record is copied with the requester filled in; the posted request is never
            // modified, and a requester the client did name is kept as sent.
            request = request with { RequestedBy = currentUser.Username };
        }

        var exported = await charts.ExportAsync(id, request, ct);
        if (exported.IsFailure)
        {
            return ApiEndpoints.ToHttpResult(exported);
        }

        // Value is non-null here because the failure branch has already returned.
        var file = exported.Value!;
        // Supplying a file name makes the response an attachment, so the browser downloads the
        // export rather than showing it.
        return Results.File(file.Content, file.ContentType, file.FileName);
    }

    private static async Task<IResult> CreateDefaultsAsync(
        int instanceId, IInstanceChartService charts, CancellationToken ct)
    {
        // The response carries whatever the service reports as created, which may be none for an
        // instance that already has charts.
        var created = await charts.CreateDefaultChartsAsync(instanceId, ct);
        return Results.Ok(new ChartDefaultsResponse(created));
    }
}
