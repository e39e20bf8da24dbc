/*
 * Exposes credential profiles over HTTP as a route group: list, fetch, create, update, delete and
 * a live test against a host. Each handler passes its input to ICredentialService and turns the
 * returned Result or entity into an HTTP response through the ApiEndpoints helpers. Reads need the
 * CredentialView policy, while writes and the test need CredentialEdit. Every profile is shaped
 * through CredentialResponse.From before it is returned.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;

namespace NetMon.Web.Api;

/// <summary>Encrypted credential profiles, and trying one against a host.</summary>
public sealed class CredentialEndpoints : IApiEndpointGroup
{
    /// <inheritdoc />
    public string GroupName => "credentials";

    /// <inheritdoc />
    public void Map(RouteGroupBuilder group)
    {
        group.MapGet("/", ListAsync)
            .WithName("ListCredentials")
            .WithSummary("Lists credential profiles as metadata, with a flag for each stored secret.")
            .RequireAuthorization("CredentialView")
            .Produces<IReadOnlyList<CredentialResponse>>();

        group.MapGet("/{id:int}", GetAsync)
            .WithName("GetCredential")
            .WithSummary("One credential profile, without any secret it holds.")
            .RequireAuthorization("CredentialView")
            .Produces<CredentialResponse>()
            .ProducesProblem(404);

        group.MapPost("/", CreateAsync)
            .WithName("CreateCredential")
            .WithSummary("Creates a credential profile, encrypting its secrets before they are stored.")
            .RequireAuthorization("CredentialEdit")
            .Produces<CredentialResponse>(201)
            .ProducesProblem(400)
            .ProducesProblem(409);

        group.MapPut("/{id:int}", UpdateAsync)
            .WithName("UpdateCredential")
            .WithSummary("Updates a profile. Secrets left null keep the value already stored.")
            .RequireAuthorization("CredentialEdit")
            .Produces<CredentialResponse>()
            .ProducesProblem(400)
            .ProducesProblem(404)
            .ProducesProblem(409);

        group.MapDelete("/{id:int}", DeleteAsync)
            .WithName("DeleteCredential")
            .WithSummary("Deletes a profile no device is using.")
            .RequireAuthorization("CredentialEdit")
            .Produces(204)
            .ProducesProblem(404)
            .ProducesProblem(409);

        // The test is guarded by CredentialEdit rather than CredentialView, so a caller who may
        // only read profiles cannot use one against a host.
        group.MapPost("/{id:int}/test", TestAsync)
            .WithName("TestCredential")
            .WithSummary("Exercises the credential against a host and describes what answered.")
            .RequireAuthorization("CredentialEdit")
            .Produces<CredentialTestResponse>()
            .ProducesProblem(400)
            .ProducesProblem(404);
    }

    private static async Task<IResult> ListAsync(
        ICredentialService credentials, bool? includeDisabled, CancellationToken ct)
    {
        // When the query omits includeDisabled, the null becomes true, so disabled profiles are
        // listed unless the caller passes false.
        var all = await credentials.ListAsync(includeDisabled ?? true, ct);
        // ToList materializes the projection so the response body is a finished list rather than a
        // lazy sequence.
        return TypedResults.Ok(all.Select(CredentialResponse.From).ToList());
    }

    private static async Task<IResult> GetAsync(
        int id, ICredentialService credentials, CancellationToken ct)
    {
        var credential = await credentials.GetAsync(id, ct);
        // The service reports a missing id as null, and it is converted here into the NotFound
        // result the helper maps to a 404 problem.
        return credential is null
            ? ApiEndpoints.ToHttpResult(Result<CredentialResponse>.NotFound("Credential"))
            : TypedResults.Ok(CredentialResponse.From(credential));
    }

    private static async Task<IResult> CreateAsync(
        CredentialInput input, ICredentialService credentials, CancellationToken ct)
    {
        // Map reshapes only a successful value, so a validation or conflict failure from the
        // service reaches ToHttpResult with its error kind intact.
        var result = (await credentials.CreateAsync(input, ct)).Map(CredentialResponse.From);
        // Value is read only on the success branch, where it holds the new profile, and its Id
        // builds the Location of the 201 response.
        return result.IsSuccess
            ? ApiEndpoints.ToCreatedResult(result, $"/api/v1/credentials/{result.Value!.Id}")
            : ApiEndpoints.ToHttpResult(result);
    }

    private static async Task<IResult> UpdateAsync(
        int id, CredentialInput input, ICredentialService credentials, CancellationToken ct)
    {
        var result = (await credentials.UpdateAsync(id, input, ct)).Map(CredentialResponse.From);
        return ApiEndpoints.ToHttpResult(result);
    }

    private static async Task<IResult> DeleteAsync(
        int id, ICredentialService credentials, CancellationToken ct)
    {
        // Whether the profile is missing or still in use is decided by the service and carried in
        // its Result.
        var result = await credentials.DeleteAsync(id, ct);
        return ApiEndpoints.ToHttpResult(result);
    }

    private static async Task<IResult> TestAsync(
        int id, string ipAddress, ICredentialService credentials, CancellationToken ct)
    {
        // ipAddress is a plain string parameter, which minimal APIs bind from the query string;
        // this check catches a value that is present but empty or only whitespace and reports it
        // as a validation failure.
        if (string.IsNullOrWhiteSpace(ipAddress))
            return ApiEndpoints.ToHttpResult(
                Result<CredentialTestResponse>.Failure("An IP address is required to test a credential.", ResultErrorKind.Validation));

        // The address is trimmed before the test, and the service's success message is wrapped as
        // the response body.
        var result = (await credentials.TestAsync(id, ipAddress.Trim(), ct))
            .Map(message => new CredentialTestResponse(message));
        return ApiEndpoints.ToHttpResult(result);
    }
}
