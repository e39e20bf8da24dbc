/*
 * Registers the versioned HTTP API and turns core Result values into HTTP responses. MapNetMonApi
 * finds every concrete IApiEndpointGroup in this assembly by reflection, creates one of each, and
 * mounts each under its own authorized route prefix, then adds an anonymous health check. Endpoint
 * handlers can use the ToHttpResult and ToCreatedResult extensions so that every failure maps to a
 * problem response in one place.
 */
using System.Reflection;
using NetMon.Core.Common;

namespace NetMon.Web.Api;

/// <summary>
/// Implementations need no registration, but they must have a public parameterless constructor
/// because Activator.CreateInstance builds them. Tag falls back to GroupName when null, and Order
/// defaults to 100.
/// </summary>
public interface IApiEndpointGroup
{
    string GroupName { get; }
    void Map(RouteGroupBuilder group);
    string? Tag => null;
    int Order => 100;
}

public static class ApiEndpoints
{
    public const string BasePath = "/api/v1";

    public static IEndpointRouteBuilder MapNetMonApi(this IEndpointRouteBuilder app)
    {
        // Sorting by Order and then by GroupName with ordinal comparison makes the mapping order
        // the same on every start, whatever order reflection returns the types in.
        var groups = Assembly.GetExecutingAssembly().GetTypes()
            .Where(t => typeof(IApiEndpointGroup).IsAssignableFrom(t) && t is { IsInterface: false, IsAbstract: false })
            .Select(t => (IApiEndpointGroup)Activator.CreateInstance(t)!)
            .OrderBy(g => g.Order).ThenBy(g => g.GroupName, StringComparer.Ordinal)
            .ToList();
        foreach (var group in groups)
        {
            // A group named "devices" is mounted at "/api/v1/devices", and every route inside it
            // requires an authenticated caller.
            var grouped = app.MapGroup($"{BasePath}/{group.GroupName}")
                .WithTags(group.Tag ?? group.GroupName)
                .RequireAuthorization();
            group.Map(grouped);
        }

        // Mapped outside the groups and marked AllowAnonymous so it can be probed without
        // credentials.
        app.MapGet($"{BasePath}/health",
            () => Microsoft.AspNetCore.Http.Results.Ok(new { name = "NetMon", version = NetMonInfo.FullVersion, author = "Jordan Blake", status = "ok", timeUtc = DateTime.UtcNow }))
            .WithTags("system").WithName("Health").AllowAnonymous();

        return app;
    }

    /// <summary>
    /// Success with no value becomes 204, while the generic overload below returns 200 with the
    /// value as the body.
    /// </summary>
    public static IResult ToHttpResult(this Result result)
        => result.IsSuccess ? Microsoft.AspNetCore.Http.Results.NoContent() : Failure(result);

    public static IResult ToHttpResult<T>(this Result<T> result)
        => result.IsSuccess ? Microsoft.AspNetCore.Http.Results.Ok(result.Value) : Failure(result);

    public static IResult ToCreatedResult<T>(this Result<T> result, string location)
        => result.IsSuccess ? Microsoft.AspNetCore.Http.Results.Created(location, result.Value) : Failure(result);

    /// <summary>
    /// Any ErrorKind not listed, the default value included, becomes 400. A null Error is replaced
    /// by a generic message so the problem detail is never empty.
    /// </summary>
    private static IResult Failure(Result result)
    {
        var error = result.Error ?? "The request could not be completed.";
        return result.ErrorKind switch
        {
            ResultErrorKind.NotFound => Microsoft.AspNetCore.Http.Results.Problem(error, statusCode: StatusCodes.Status404NotFound, title: "Not found"),
            ResultErrorKind.Forbidden => Microsoft.AspNetCore.Http.Results.Problem(error, statusCode: StatusCodes.Status403Forbidden, title: "Forbidden"),
            ResultErrorKind.Conflict => Microsoft.AspNetCore.Http.Results.Problem(error, statusCode: StatusCodes.Status409Conflict, title: "Conflict"),
            _ => Microsoft.AspNetCore.Http.Results.Problem(error, statusCode: StatusCodes.Status400BadRequest, title: "Invalid request"),
        };
    }
}
