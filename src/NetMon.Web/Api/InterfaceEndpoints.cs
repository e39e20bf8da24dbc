/*
 * Exposes monitored network interfaces over HTTP as five read routes and one edit route, and every
 * handler reads through IInterfaceRepository. Handlers are static, with their services injected as
 * parameters on each request. Failures are built as Result values and turned into HTTP responses
 * by ApiEndpoints.ToHttpResult, while most successful reads return Results.Ok directly. Reading
 * needs the DeviceView policy and editing needs DeviceEdit. An update runs in a fixed order:
 * validate, load, snapshot, overwrite, save, then audit.
 */
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>Interface endpoints — the operator view of what is monitored.
/// Interfaces are discovered by the engine; operators tune them here
/// rather than creating them over the API.</summary>
public sealed class InterfaceEndpoints : IApiEndpointGroup
{
    /// <summary>
    /// Upper bound for the count on the top-utilization route; the lower bound is 1, and 10 is used
    /// when the count is omitted.
    /// </summary>
    private const int MaxTopCount = 200;

    public string GroupName => "interfaces";

    /// <summary>
    /// The :int route constraints mean a non-numeric segment such as "top" or "down-count" never
    /// matches the {id} routes.
    /// </summary>
    public void Map(RouteGroupBuilder group)
    {
        // WithQueryModel only describes the query for route metadata; SearchAsync binds the model
        // itself from the HttpContext.
        group.MapGet("/", SearchAsync)
            .WithQueryModel<InterfaceQuery>()
            .RequireAuthorization("DeviceView")
            .WithName("SearchInterfaces")
            .WithSummary("Paged, filtered interface search.")
            .Produces<PagedResult<InterfaceResponse>>(StatusCodes.Status200OK)
            .ProducesProblem(StatusCodes.Status403Forbidden);

        group.MapGet("/top", TopByUtilizationAsync)
            .RequireAuthorization("DeviceView")
            .WithName("TopInterfacesByUtilization")
            .WithSummary("The busiest monitored interfaces that are currently up.")
            .Produces<IReadOnlyList<InterfaceResponse>>(StatusCodes.Status200OK)
            .ProducesProblem(StatusCodes.Status400BadRequest);

        group.MapGet("/down-count", CountDownAsync)
            .RequireAuthorization("DeviceView")
            .WithName("CountDownInterfaces")
            .WithSummary("How many interfaces are administratively up but operationally down.")
            .Produces<InterfaceDownCountResponse>(StatusCodes.Status200OK);

        group.MapGet("/device/{deviceId:int}", ListByDeviceAsync)
            .RequireAuthorization("DeviceView")
            .WithName("ListDeviceInterfaces")
            .WithSummary("Every interface on one device.")
            .Produces<IReadOnlyList<InterfaceResponse>>(StatusCodes.Status200OK)
            .ProducesProblem(StatusCodes.Status404NotFound);

        group.MapGet("/{id:int}", GetAsync)
            .RequireAuthorization("DeviceView")
            .WithName("GetInterface")
            .WithSummary("One interface with its latest rates and counters.")
            .Produces<InterfaceResponse>(StatusCodes.Status200OK)
            .ProducesProblem(StatusCodes.Status404NotFound);

        group.MapPut("/{id:int}", UpdateAsync)
            // Editing interfaces configures what gets monitored, and can
            // silence its alerts — that is device editing, not viewing.
            .RequireAuthorization("DeviceEdit")
            .WithName("UpdateInterface")
            .WithSummary("Updates the operator-editable fields of an interface.")
            .Produces<InterfaceResponse>(StatusCodes.Status200OK)
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status404NotFound);
    }

    private static async Task<IResult> SearchAsync(
        HttpContext http, IInterfaceRepository interfaces, CancellationToken ct)
    {
        var query = QueryModelBinding.Bind<InterfaceQuery>(http);
        var page = await interfaces.SearchAsync(query, ct);
        // Only the items are projected to responses; total, page and page size pass through
        // unchanged, so the paging metadata matches what the repository returned.
        return Results.Ok(new PagedResult<InterfaceResponse>(
            page.Items.Select(InterfaceResponse.From).ToList(),
            page.TotalCount,
            page.Page,
            page.PageSize));
    }

    private static async Task<IResult> GetAsync(
        int id, IInterfaceRepository interfaces, CancellationToken ct)
    {
        var iface = await interfaces.GetByIdAsync(id, ct);
        // A missing interface becomes a not-found result named "Interface" instead of a null body.
        return iface is null
            ? ApiEndpoints.ToHttpResult(Result<InterfaceResponse>.NotFound("Interface"))
            : ApiEndpoints.ToHttpResult(Result<InterfaceResponse>.Success(InterfaceResponse.From(iface)));
    }

    private static async Task<IResult> ListByDeviceAsync(
        int deviceId,
        bool? includeAbsent,
        IInterfaceRepository interfaces,
        IDeviceRepository devices,
        CancellationToken ct)
    {
        // Listing the interfaces of a device that does not exist should read
        // as "not found", not as "the device has no interfaces yet" — the two
        // look identical in a list view otherwise.
        var device = await devices.GetByIdAsync(deviceId, ct);
        // The device is checked first, so a device id that does not exist gives 404 rather than an
        // empty list.
        if (device is null)
        {
            return ApiEndpoints.ToHttpResult(Result<IReadOnlyList<InterfaceResponse>>.NotFound("Device"));
        }

        // An omitted includeAbsent is treated as false, so absent interfaces are only listed when
        // the caller asks for them.
        var list = await interfaces.ListByDeviceAsync(deviceId, includeAbsent ?? false, ct);
        return Results.Ok(list.Select(InterfaceResponse.From).ToList());
    }

    private static async Task<IResult> TopByUtilizationAsync(
        int? count, IInterfaceRepository interfaces, CancellationToken ct)
    {
        var take = count ?? 10;
        // Worked cases: no count gives 10 and passes; 200 passes; 0 or 201 returns a validation
        // failure before the repository is queried.
        if (take is < 1 or > MaxTopCount)
        {
            return ApiEndpoints.ToHttpResult(Result.Failure(
                $"count must be between 1 and {MaxTopCount}.", ResultErrorKind.Validation));
        }

        var list = await interfaces.TopByUtilizationAsync(take, ct);
        return Results.Ok(list.Select(InterfaceResponse.From).ToList());
    }

    private static async Task<IResult> CountDownAsync(
        IInterfaceRepository interfaces, CancellationToken ct)
    {
        var count = await interfaces.CountDownAsync(ct);
        // The timestamp is taken when the response is built, not when the count was read.
        return Results.Ok(new InterfaceDownCountResponse(count, DateTime.UtcNow));
    }

    private static async Task<IResult> UpdateAsync(
        int id,
        InterfaceUpdateRequest request,
        IInterfaceRepository interfaces,
        IUnitOfWork unitOfWork,
        IAuditService audit,
        CancellationToken ct)
    {
        // The "is < 0" pattern does not match null, so null passes and clears the override, while
        // -1 is rejected.
        if (request.SpeedOverrideBps is < 0)
        {
            return ApiEndpoints.ToHttpResult(Result<InterfaceResponse>.Failure(
                "The speed override cannot be negative.", ResultErrorKind.Validation));
        }

        // Length is checked before trimming, so a 1001-character note is rejected even if trimming
        // would shorten it; a null note passes.
        if (request.Notes is { Length: > 1000 })
        {
            return ApiEndpoints.ToHttpResult(Result<InterfaceResponse>.Failure(
                "The note must be 1000 characters or fewer.", ResultErrorKind.Validation));
        }

        // Validation runs before the lookup, so an invalid body gets a validation failure even
        // when the id does not exist.
        var iface = await interfaces.GetByIdAsync(id, ct);
        if (iface is null)
        {
            return ApiEndpoints.ToHttpResult(Result<InterfaceResponse>.NotFound("Interface"));
        }

        // The old values are captured before any field changes, with the same shape as the
        // after-snapshot passed to the audit record.
        var before = new
        {
            iface.IsMonitored,
            iface.IsUplink,
            iface.AreAlertsSuppressed,
            iface.Notes,
            iface.SpeedOverrideBps
        };

        // Every editable field is replaced from the request, not merged, so the client must send
        // the full intended state.
        iface.IsMonitored = request.IsMonitored;
        iface.IsUplink = request.IsUplink;
        iface.AreAlertsSuppressed = request.AreAlertsSuppressed;
        // A null or whitespace-only note is stored as null, and any other note is stored trimmed.
        iface.Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim();
        iface.SpeedOverrideBps = request.SpeedOverrideBps;
        interfaces.Update(iface);

        // Changes are saved before auditing, so an exception from the save leaves no audit entry
        // for an unsaved change.
        await unitOfWork.SaveChangesAsync(ct);
        await audit.RecordAsync(
            AuditAction.Update,
            $"Updated interface {iface.DisplayName} on device {iface.DeviceId}",
            "Interface", iface.Id.ToString(), iface.Name,
            before,
            new
            {
                iface.IsMonitored,
                iface.IsUplink,
                iface.AreAlertsSuppressed,
                iface.Notes,
                iface.SpeedOverrideBps
            },
            true,
            ct);

        // The response is built from the updated entity, so it shows the trimmed note and the new
        // values.
        return ApiEndpoints.ToHttpResult(Result<InterfaceResponse>.Success(InterfaceResponse.From(iface)));
    }
}
