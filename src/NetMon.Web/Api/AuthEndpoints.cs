/*
 * Maps the "auth" route group: sign-in, sign-out, the current identity, changing one's own
 * password, and first-run setup. Each handler checks the request shape itself, hands the real work
 * to IAuthenticationService or ISetupService, and turns the outcome into an HTTP response. Sign-in
 * and sign-out keep two things in step: the "NetMon.Cookie" authentication cookie and the
 * server-side session. The session token goes into the principal at sign-in, and sign-out reads it
 * back from the "netmon:sid" claim to revoke it. Login, setup state and setup completion accept
 * anonymous callers; the other routes get whatever authorization the group applies.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http.HttpResults;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Web.Auth;
using IAuthenticationService = NetMon.Core.Abstractions.IAuthenticationService;

namespace NetMon.Web.Api;

/// <summary>Sign-in, sign-out, session and password endpoints.</summary>
public sealed class AuthEndpoints : IApiEndpointGroup
{
    /// <summary>The longest user agent accepted from a sign-in request.</summary>
    private const int MaxUserAgentLength = 512;

    /// <inheritdoc />
    public string GroupName => "auth";

    /// <inheritdoc />
    public int Order => 10;

    /// <inheritdoc />
    public void Map(RouteGroupBuilder group)
    {
        // Anonymous because the caller has no cookie yet; this route is what issues one.
        group.MapPost("/login", LoginAsync)
            .AllowAnonymous()
            .WithName("SignIn")
            .WithSummary("Signs in with a user name and password and issues the session cookie.")
            .Produces<LoginResponse>(200)
            .ProducesProblem(400)
            .ProducesProblem(401);

        group.MapPost("/logout", LogoutAsync)
            .WithName("SignOut")
            .WithSummary("Revokes the current session and clears the cookie.")
            .Produces(204);

        group.MapGet("/me", GetCurrentUser)
            .WithName("CurrentUser")
            .WithSummary("The signed-in identity and its effective permissions.")
            .Produces<CurrentUserResponse>(200)
            .ProducesProblem(401);

        group.MapPost("/change-password", ChangePasswordAsync)
            .WithName("ChangeOwnPassword")
            .WithSummary("Changes the signed-in user's own password.")
            .Produces(204)
            .ProducesProblem(400)
            .ProducesProblem(403);

        group.MapGet("/setup/state", GetSetupStateAsync)
            .AllowAnonymous()
            .WithName("SetupState")
            .WithSummary("Whether first-run setup is still required.")
            .Produces<SetupState>(200);

        group.MapPost("/setup", CompleteSetupAsync)
            .AllowAnonymous()
            .WithName("CompleteSetup")
            .WithSummary("Completes first-run setup and creates the administrator account.")
            .Produces(204)
            .ProducesProblem(400)
            .ProducesProblem(409);
    }

    private static async Task<IResult> LoginAsync(
        LoginRequest request,
        HttpContext http,
        IAuthenticationService authentication,
        CancellationToken ct)
    {
        // The user name is rejected when empty or whitespace, because it is trimmed before use.
        // The password is rejected only when null or empty, so a whitespace-only password still
        // reaches the service.
        if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrEmpty(request.Password))
        {
            return Result
                .Failure("A user name and password are both required.", ResultErrorKind.Validation)
                .ToHttpResult();
        }

        // This stays null when the connection has no remote address, and the null is passed to the
        // service unchanged.
        var ipAddress = http.Connection.RemoteIpAddress?.ToString();
        var userAgent = http.Request.Headers.UserAgent.ToString();
        // A missing or whitespace header becomes null. A longer agent is cut to its first 512
        // characters, so a 600-character agent keeps characters 0 to 511.
        var cappedAgent = string.IsNullOrWhiteSpace(userAgent)
            ? null
            : (userAgent.Length <= MaxUserAgentLength ? userAgent : userAgent[..MaxUserAgentLength]);

        var signIn = await authentication.SignInAsync(
            request.Username.Trim(), request.Password, ipAddress, cappedAgent, ct);
        if (signIn.IsFailure)
        {
            // Every sign-in failure maps to 401 with the service's message, whatever its error
            // kind, rather than going through ToHttpResult.
            return Results.Problem(signIn.Error, statusCode: 401, title: "Sign-in failed");
        }

        var result = signIn.Value;
        var principal = NetMonAuthentication.BuildPrincipal(
            result.User, result.SessionToken, "NetMon.Cookie");

        // The cookie is issued only after the service succeeds. ExpiresUtc comes from the session,
        // so the cookie and the server session end together. RememberMe sets IsPersistent, which
        // decides whether the cookie outlives the browser session.
        await http.SignInAsync(
            "NetMon.Cookie",
            principal,
            new AuthenticationProperties
            {
                IsPersistent = request.RememberMe,
                ExpiresUtc = result.ExpiresUtc,
                AllowRefresh = true,
            });

        return Results.Ok(new LoginResponse(
            CurrentUserResponse.From(result.User),
            result.MustChangePassword,
            result.ExpiresUtc));
    }

    private static async Task<IResult> LogoutAsync(
        ClaimsPrincipal principal,
        HttpContext http,
        IAuthenticationService authentication,
        CancellationToken ct)
    {
        // A principal without this claim, or an anonymous caller, gets its cookie cleared and a
        // 204, with nothing revoked.
        var sessionToken = principal.FindFirst("netmon:sid")?.Value;

        // The cookie is cleared before revocation, so the client is signed out locally even if
        // revocation then fails.
        await http.SignOutAsync("NetMon.Cookie");

        if (!string.IsNullOrEmpty(sessionToken))
        {
            var revoked = await authentication.SignOutAsync(sessionToken, ct);
            if (revoked.IsFailure)
            {
                // The error comes back even though the cookie is already gone.
                return revoked.ToHttpResult();
            }
        }

        return Results.NoContent();
    }

    private static IResult GetCurrentUser(ClaimsPrincipal principal, ICurrentUser current) =>
        Results.Ok(CurrentUserResponse.From(principal, current));

    private static async Task<IResult> ChangePasswordAsync(
        ChangePasswordRequest request,
        ICurrentUser current,
        IAuthenticationService authentication,
        HttpContext http,
        CancellationToken ct)
    {
        // A signed-in principal with no resolvable user id gets 403, not 401.
        if (current.UserId is not { } userId)
        {
            return Result.Forbidden("The signed-in account could not be identified.").ToHttpResult();
        }

        // Both passwords are checked only for presence; strength and correctness are left to the
        // service.
        if (string.IsNullOrEmpty(request.CurrentPassword) || string.IsNullOrEmpty(request.NewPassword))
        {
            return Result
                .Failure("The current and new passwords are both required.", ResultErrorKind.Validation)
                .ToHttpResult();
        }

        var result = await authentication.ChangePasswordAsync(
            userId, request.CurrentPassword, request.NewPassword, ct);
        if (result.IsFailure)
        {
            return result.ToHttpResult();
        }

        // This runs only after a successful change, and it drops the current cookie so the client
        // must sign in again with the new password.
        await http.SignOutAsync("NetMon.Cookie");

        return result.ToHttpResult();
    }

    private static async Task<IResult> GetSetupStateAsync(ISetupService setup, CancellationToken ct)
    {
        var state = await setup.GetStateAsync(ct);
        return Results.Ok(state);
    }

    private static async Task<IResult> CompleteSetupAsync(
        SetupCompletionRequest request,
        ISetupService setup,
        CancellationToken ct)
    {
        // Checked first so that a second setup attempt gets 409 instead of creating another
        // administrator.
        if (await setup.IsSetupCompleteAsync(ct))
        {
            return Result
                .Conflict("Setup has already been completed. Sign in and use the Users page instead.")
                .ToHttpResult();
        }

        // The body is copied field by field into SetupRequest with no checks here, so validation
        // errors come from the service and surface through ToHttpResult.
        var result = await setup.CompleteAsync(
            new SetupRequest(
                request.Username,
                request.DisplayName,
                request.Email,
                request.Password,
                request.AuthorizationAccepted,
                request.AuthorizedBy,
                request.AuthorizedOrganisation),
            ct);

        return result.ToHttpResult();
    }
}

/// <summary>Body of a sign-in request.</summary>
/// <param name="Username">Account user name.</param>
/// <param name="Password">Account password.</param>
/// <param name="RememberMe">Keep the cookie across browser restarts.</param>
public sealed record LoginRequest(string Username, string Password, bool RememberMe = false);

/// <summary>Result of a successful sign-in.</summary>
/// <param name="User">The signed-in identity.</param>
/// <param name="MustChangePassword">Whether the account must change its password now.</param>
/// <param name="ExpiresUtc">When the session ends if it is never used.</param>
public sealed record LoginResponse(
    CurrentUserResponse User,
    bool MustChangePassword,
    DateTime ExpiresUtc);
