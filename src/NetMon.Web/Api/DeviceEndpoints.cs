/*
 * Maps the device HTTP API onto a route group and turns each request into a call on the device
 * repository, device service, monitoring-instance repository or polling engine, then shapes the
 * outcome as an HTTP result. Reads need the DeviceView policy, delete needs DeviceDelete, and
 * every other write, poll or test needs DeviceEdit. Handlers are static and keep no state; each
 * dependency is bound per request. Service outcomes arrive as Result values, are projected with
 * Map into response shapes such as DeviceResponse, and are converted with ToHttpResult or
 * ToCreatedResult so that failures share one error shape.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;

namespace NetMon.Web.Api;

/// <summary>Endpoints for devices and their monitoring controls.</summary>
public sealed class DeviceEndpoints : IApiEndpointGroup
{
    public string GroupName => "devices";

    /// <summary>
    /// The {id:int} constraint keeps non-integer ids from matching these routes, so handlers always
    /// receive a parsed int. The Produces and ProducesProblem calls only describe responses in
    /// endpoint metadata and do not enforce them.
    /// </summary>
    public void Map(RouteGroupBuilder group)
    {
        // Filters are not handler parameters; SearchAsync reads them from the query string itself
        // through QueryModelBinding.
        group.MapGet("/", SearchAsync)
            .WithQueryModel<DeviceQuery>()
            .RequireAuthorization("DeviceView")
            .WithName("SearchDevices")
            .WithSummary("Paged, filtered device search.")
            .Produces<PagedResult<DeviceResponse>>()
            .ProducesProblem(403);

        group.MapGet("/sites", ListSitesAsync)
            .RequireAuthorization("DeviceView")
            .WithName("ListDeviceSites")
            .WithSummary("Distinct site names in use.")
            .Produces<IReadOnlyList<string>>();

        group.MapGet("/tags", ListTagsAsync)
            .RequireAuthorization("DeviceView")
            .WithName("ListDeviceTags")
            .WithSummary("Distinct device tags in use.")
            .Produces<IReadOnlyList<string>>();

        group.MapGet("/status-summary", GetStatusSummaryAsync)
            .RequireAuthorization("DeviceView")
            .WithName("DeviceStatusSummary")
            .WithSummary("Device counts by operational status.")
            .Produces<DeviceStatusSummaryResponse>();

        group.MapGet("/{id:int}", GetAsync)
            .RequireAuthorization("DeviceView")
            .WithName("GetDevice")
            .WithSummary("One device with its credential, template and instance names.")
            .Produces<DeviceResponse>()
            .ProducesProblem(404);

        group.MapPost("/", CreateAsync)
            .RequireAuthorization("DeviceEdit")
            .WithName("CreateDevice")
            .WithSummary("Adds a device to the inventory.")
            .Produces<DeviceResponse>(StatusCodes.Status201Created)
            .ProducesProblem(400)
            .ProducesProblem(409);

        group.MapPut("/{id:int}", UpdateAsync)
            .RequireAuthorization("DeviceEdit")
            .WithName("UpdateDevice")
            .WithSummary("Updates a device's settings.")
            .Produces<DeviceResponse>()
            .ProducesProblem(400)
            .ProducesProblem(404)
            .ProducesProblem(409);

        group.MapDelete("/{id:int}", DeleteAsync)
            .RequireAuthorization("DeviceDelete")
            .WithName("DeleteDevice")
            .WithSummary("Deletes a device, optionally purging its metric history.")
            .Produces(StatusCodes.Status204NoContent)
            .ProducesProblem(404);

        group.MapPost("/{id:int}/poll", PollNowAsync)
            .RequireAuthorization("DeviceEdit")
            .WithName("PollDeviceNow")
            .WithSummary("Runs an immediate poll outside the schedule.")
            .Produces<DevicePollResponse>()
            .ProducesProblem(404);

        group.MapPost("/{id:int}/test", TestConnectivityAsync)
            .RequireAuthorization("DeviceEdit")
            .WithName("TestDeviceConnectivity")
            .WithSummary("Probes the device over ICMP and SNMP and refreshes its state.")
            .Produces<DeviceResponse>()
            .ProducesProblem(404);

        group.MapPost("/{id:int}/monitoring", SetMonitoringAsync)
            .RequireAuthorization("DeviceEdit")
            .WithName("SetDeviceMonitoring")
            .WithSummary("Enables or disables monitoring for a device.")
            .Produces(StatusCodes.Status204NoContent)
            .ProducesProblem(404);

        group.MapPut("/{id:int}/dependencies", SetDependenciesAsync)
            .RequireAuthorization("DeviceEdit")
            .WithName("SetDeviceDependencies")
            .WithSummary("Replaces the devices this device depends on.")
            .Produces(StatusCodes.Status204NoContent)
            .ProducesProblem(400)
            .ProducesProblem(404);

        // Disabling antiforgery lets the IFormFile upload bind without an antiforgery token.
        group.MapPost("/import", ImportCsvAsync)
            .RequireAuthorization("DeviceEdit")
            .DisableAntiforgery()
            .WithName("ImportDevices")
            .WithSummary("Imports devices from a CSV file.")
            .Produces<DeviceImportResponse>()
            .ProducesProblem(400);
    }

    private static async Task<IResult> SearchAsync(
        HttpContext http, IDeviceRepository devices, CancellationToken ct)
    {
        // Binding happens inside the handler, so the whole query model comes from the current
        // request's query string.
        var query = QueryModelBinding.Bind<DeviceQuery>(http);
        var paged = await devices.SearchAsync(query, ct);
        // Only the items are projected to DeviceResponse; total count, page and page size pass
        // through unchanged.
        return TypedResults.Ok(new PagedResult<DeviceResponse>(
            paged.Items.Select(DeviceResponse.From).ToList(),
            paged.TotalCount, paged.Page, paged.PageSize));
    }

    private static async Task<IResult> GetAsync(
        int id, IDeviceRepository devices, CancellationToken ct)
    {
        // A null device becomes a 404 problem through Result.NotFound, giving the same error shape
        // as the service-backed handlers.
        var device = await devices.GetWithDetailsAsync(id, ct);
        return device is null
            ? Result<DeviceResponse>.NotFound("Device").ToHttpResult()
            : Result<DeviceResponse>.Success(DeviceResponse.From(device)).ToHttpResult();
    }

    private static async Task<IResult> ListSitesAsync(IDeviceRepository devices, CancellationToken ct)
    {
        var sites = await devices.ListSitesAsync(ct);
        return TypedResults.Ok(sites);
    }

    private static async Task<IResult> ListTagsAsync(IDeviceRepository devices, CancellationToken ct)
    {
        var tags = await devices.ListTagsAsync(ct);
        return TypedResults.Ok(tags);
    }

    private static async Task<IResult> GetStatusSummaryAsync(IDeviceRepository devices, CancellationToken ct)
    {
        var counts = await devices.CountByStatusAsync(ct);
        // Every DeviceStatus value gets a key named by its enum text, even when the repository
        // returned no count for it, so clients always see the full set. For example, if counts
        // holds two statuses at 5 and 2, every other status maps to 0 and the total is 7.
        var byStatus = Enum.GetValues<Core.Domain.Enums.DeviceStatus>()
            .ToDictionary(status => status.ToString(), status => counts.TryGetValue(status, out var count) ? count : 0);
        return TypedResults.Ok(new DeviceStatusSummaryResponse(byStatus, byStatus.Values.Sum()));
    }

    private static async Task<IResult> CreateAsync(
        DeviceRequest request,
        IDeviceService devices,
        IMonitoringInstanceRepository instances,
        CancellationToken ct)
    {
        // Id 0 marks the entity as new, and the id used for the Location path is read back from
        // the created result.
        var device = request.ToEntity(0);
        // An InstanceId of zero or below counts as unset and is replaced with the default
        // instance's id. If no instance exists, the request fails as PreconditionFailed before the
        // service is ever called.
        if (device.InstanceId <= 0)
        {
            var first = await instances.GetDefaultAsync(ct);
            if (first is null)
            {
                return Result<DeviceResponse>.Failure(
                    "No monitoring instance exists yet. Create one before adding devices.",
                    ResultErrorKind.PreconditionFailed).ToHttpResult();
            }
            device.InstanceId = first.Id;
        }

        var result = (await devices.CreateAsync(device, ct)).Map(DeviceResponse.From);
        // When creation fails there is no value, so the id in the path string falls back to 0.
        return result.ToCreatedResult($"/api/v1/devices/{result.ValueOrDefault?.Id ?? 0}");
    }

    private static async Task<IResult> UpdateAsync(
        int id, DeviceRequest request, IDeviceService devices, CancellationToken ct)
    {
        var result = (await devices.UpdateAsync(request.ToEntity(id), ct)).Map(DeviceResponse.From);
        return result.ToHttpResult();
    }

    /// <summary>
    /// When purgeHistory is absent from the query it is treated as false, so metric history is kept
    /// unless the caller asks otherwise.
    /// </summary>
    private static async Task<IResult> DeleteAsync(
        int id, bool? purgeHistory, IDeviceService devices, CancellationToken ct) =>
        (await devices.DeleteAsync(id, purgeHistory ?? false, ct)).ToHttpResult();

    private static async Task<IResult> PollNowAsync(
        int id, bool? fullInventory, IDeviceRepository devices,
        IPollingEngine polling, CancellationToken ct)
    {
        // Checking existence first makes an unknown id return 404 instead of reaching the polling
        // engine.
        var device = await devices.GetByIdAsync(id, ct);
        if (device is null)
        {
            return Result<DevicePollResponse>.NotFound("Device").ToHttpResult();
        }

        // A missing fullInventory means a normal poll. Whatever the poll reports is returned with
        // 200, because only the existence check above can fail this handler.
        var result = await polling.PollNowAsync(id, fullInventory ?? false, ct);
        return TypedResults.Ok(DevicePollResponse.From(result));
    }

    private static async Task<IResult> TestConnectivityAsync(
        int id, IDeviceService devices, CancellationToken ct)
    {
        var result = (await devices.TestConnectivityAsync(id, ct)).Map(DeviceResponse.From);
        return result.ToHttpResult();
    }

    private static async Task<IResult> SetMonitoringAsync(
        int id, DeviceMonitoringRequest request, IDeviceService devices, CancellationToken ct)
    {
        var result = await devices.SetMonitoringAsync(id, request.Enabled, ct);
        return result.ToHttpResult();
    }

    private static async Task<IResult> SetDependenciesAsync(
        int id, DeviceDependenciesRequest request, IDeviceService devices, CancellationToken ct)
    {
        // A body without the list becomes an empty list, and duplicate ids are removed before the
        // service sees them; for example, [3, 3, 7] is passed on as [3, 7].
        var ids = request.DependsOnDeviceIds ?? Array.Empty<int>();
        var result = await devices.SetDependenciesAsync(id, ids.Distinct().ToList(), ct);
        return result.ToHttpResult();
    }

    private static async Task<IResult> ImportCsvAsync(
        IFormFile file, int? defaultCredentialId, IDeviceService devices, CancellationToken ct)
    {
        // A zero-length upload is rejected as a validation failure without opening a stream or
        // calling the service.
        if (file.Length == 0)
        {
            return Result<DeviceImportResponse>.Failure(
                "The uploaded file is empty.", ResultErrorKind.Validation).ToHttpResult();
        }

        // The stream is disposed when the handler returns, which happens only after the import
        // call has finished reading it.
        await using var stream = file.OpenReadStream();
        // A null defaultCredentialId is passed through unchanged. On success, the imported count
        // is paired with the uploaded file's name.
        var result = (await devices.ImportCsvAsync(stream, defaultCredentialId, ct))
            .Map(count => new DeviceImportResponse(count, file.FileName));
        return result.ToHttpResult();
    }
}
