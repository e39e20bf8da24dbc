/*
 * Turns an Authorization: Bearer header into an authenticated principal. When the configuration
 * enables it, the handler strips the Bearer prefix, asks the authentication service to validate
 * the token, and builds the claims through NetMonAuthentication.BuildPrincipal. A missing,
 * non-Bearer or empty token gives no result, an invalid one fails, and a challenge answers with a
 * bare 401.
 */
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using NetMon.Core.Abstractions;
using IAuthenticationService = NetMon.Core.Abstractions.IAuthenticationService;

namespace NetMon.Web.Auth;

/// <summary>
/// Authenticates <c>Authorization: Bearer &lt;api-token&gt;</c> through the authentication service.
/// Declining to authenticate (rather than failing) lets a request that carries no such header fall
/// through cleanly.
/// </summary>
public sealed class ApiTokenAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly IAuthenticationService _auth;
    private readonly bool _enabled;

    public ApiTokenAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        IAuthenticationService auth,
        IConfiguration configuration)
        : base(options, logger, encoder)
    {
        _auth = auth;
        // Read when the handler is constructed; if the setting is missing, tokens stay enabled.
        _enabled = configuration.GetValue("Security:AllowApiTokens", defaultValue: true);
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!_enabled)
        {
            return AuthenticateResult.NoResult();
        }

        string header = Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(header) || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return AuthenticateResult.NoResult();
        }

        // For example, "Bearer  abc " becomes "abc", and because the prefix match ignores case,
        // "bearer abc" works as well.
        string token = header["Bearer ".Length..].Trim();
        if (token.Length == 0)
        {
            return AuthenticateResult.NoResult();
        }

        var result = await _auth.ValidateApiTokenAsync(token, Context.RequestAborted);
        if (result.IsFailure)
        {
            // An invalid token is reported as a failure, not ignored.
            return AuthenticateResult.Fail("The API token is not valid.");
        }

        // A token carries no session, so the session id is empty.
        System.Security.Claims.ClaimsPrincipal principal = NetMonAuthentication.BuildPrincipal(result.Value!, string.Empty, NetMonAuthentication.ApiTokenScheme);
        return AuthenticateResult.Success(new AuthenticationTicket(principal, NetMonAuthentication.ApiTokenScheme));
    }

    /// <summary>
    /// Overrides the default challenge so that API clients get a 401 with a Bearer WWW-Authenticate
    /// header and no redirect.
    /// </summary>
    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.StatusCode = StatusCodes.Status401Unauthorized;
        Response.Headers.WWWAuthenticate = "Bearer";
        return Task.CompletedTask;
    }
}
