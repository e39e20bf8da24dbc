using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Enums;
using IAuthenticationService = NetMon.Core.Abstractions.IAuthenticationService;

namespace NetMon.Web.Auth;

/// <summary>
/// Wires up the NetMon authentication and authorization stack: a server-side session
/// cookie for the browser, an API-token bearer scheme for the REST API, and one
/// policy per permission that the <c>netmon:super</c> claim short-circuits.
/// </summary>
public static class NetMonAuthentication
{
    /// <summary>Browser sessions: a cookie that carries a server-side session token.</summary>
    public const string CookieScheme = "NetMon.Cookie";

    /// <summary>API clients: a token presented as <c>Authorization: Bearer</c>.</summary>
    public const string ApiTokenScheme = "NetMon.ApiToken";

    /// <summary>Resolves to the cookie or the token depending on what the request carries.</summary>
    public const string CombinedScheme = "NetMon.Combined";

    public static IServiceCollection AddNetMonAuthentication(this IServiceCollection services, IConfiguration configuration)
    {
        CookieOptionsConfig cookieConfig = configuration.GetSection(CookieOptionsConfig.SectionName).Get<CookieOptionsConfig>()
                                           ?? new CookieOptionsConfig();

        services.AddHttpContextAccessor();
        services.AddScoped<ICurrentUser, HttpCurrentUser>();

        // The default scheme policy forwards by whether an Authorization header is present.
        services.AddAuthentication(options =>
            {
                options.DefaultScheme = CombinedScheme;
                options.DefaultAuthenticateScheme = CombinedScheme;
                // Challenges default to the cookie scheme, so unauthenticated browsers get the
                // login redirect.
                options.DefaultChallengeScheme = CookieScheme;
            })
            .AddPolicyScheme(CombinedScheme, CombinedScheme, options =>
            {
                // Any Authorization header, even one that is not Bearer, routes to the token
                // scheme and never to the cookie.
                options.ForwardDefaultSelector = context =>
                    context.Request.Headers.Authorization.Count > 0 ? ApiTokenScheme : CookieScheme;
            })
            .AddCookie(CookieScheme, options =>
            {
                options.Cookie.Name = cookieConfig.Name;
                options.Cookie.HttpOnly = true;
                // Lax permits top-level navigations carrying the cookie.
                options.Cookie.SameSite = SameSiteMode.Lax;
                options.Cookie.SecurePolicy = cookieConfig.SecurePolicy.ToLowerInvariant() switch
                {
                    "always" => CookieSecurePolicy.Always,
                    "none" => CookieSecurePolicy.None,
                    _ => CookieSecurePolicy.SameAsRequest
                };
                options.LoginPath = "/login";
                options.LogoutPath = "/logout";
                options.AccessDeniedPath = "/denied";
                options.SlidingExpiration = cookieConfig.SlidingExpiration;
                // With sliding expiration on, the eight hours restart on activity; otherwise they
                // are a hard limit from sign-in.
                options.ExpireTimeSpan = TimeSpan.FromHours(8);

                options.Events.OnRedirectToLogin = context =>
                {
                    // The API should signal, not redirect.
                    if (context.Request.Path.StartsWithSegments("/api"))
                    {
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        return Task.CompletedTask;
                    }
                    context.Response.Redirect(context.RedirectUri);
                    return Task.CompletedTask;
                };
                options.Events.OnRedirectToAccessDenied = context =>
                {
                    // API callers get 403 instead of a redirect to the denied page.
                    if (context.Request.Path.StartsWithSegments("/api"))
                    {
                        context.Response.StatusCode = StatusCodes.Status403Forbidden;
                        return Task.CompletedTask;
                    }
                    context.Response.Redirect(context.RedirectUri);
                    return Task.CompletedTask;
                };

                // The cookie identifies a session. It is re-validated on each request, and an open
                // page re-checks it (SessionRevalidatingAuthenticationStateProvider), so a revoked
                // session ends the login.
                options.Events.OnValidatePrincipal = ValidateSessionAsync;
            })
            .AddScheme<AuthenticationSchemeOptions, ApiTokenAuthenticationHandler>(ApiTokenScheme, _ => { });

        // The default policy requires an authenticated identity through the combined scheme;
        // there is no fallback policy.
        services.AddAuthorizationBuilder()
            .SetDefaultPolicy(new AuthorizationPolicyBuilder(CombinedScheme).RequireAuthenticatedUser().Build())
            .SetFallbackPolicy(null);

        // One policy per permission, usable directly with [Authorize(Policy = nameof(Permission.X))].
        // The decision is made from the principal's claims.
        services.AddAuthorization(options =>
        {
            foreach (Permission permission in Enum.GetValues<Permission>())
            {
                string policyName = permission.ToString();
                options.AddPolicy(policyName, policy =>
                {
                    policy.AddAuthenticationSchemes(CombinedScheme);
                    policy.RequireAuthenticatedUser();
                    // The claim value must equal the enum name exactly, which matches how
                    // BuildPrincipal writes it.
                    policy.RequireAssertion(context =>
                        context.User.HasClaim("netmon:super", "true")
                        || context.User.HasClaim("netmon:perm", policyName));
                });
            }
        });

        return services;
    }

    /// <summary>
    /// The session token travels in the netmon:sid claim; ValidateSessionAsync and logout read it
    /// back.
    /// </summary>
    public static ClaimsPrincipal BuildPrincipal(AuthenticatedUser user, string sessionToken, string scheme)
    {
        List<Claim> claims =
        [
            new(ClaimTypes.Name, user.Username),
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new("netmon:uid", user.Id.ToString()),
            new("netmon:rid", user.RoleId.ToString()),
            new(ClaimTypes.Role, user.RoleName),
            new("netmon:sid", sessionToken)
        ];

        if (!string.IsNullOrWhiteSpace(user.DisplayName))
        {
            claims.Add(new Claim("displayName", user.DisplayName));
        }
        if (!string.IsNullOrWhiteSpace(user.Email))
        {
            claims.Add(new Claim(ClaimTypes.Email, user.Email));
        }
        // A pending password change sends every page to the Account tab (Routes) until it is made.
        if (user.MustChangePassword)
        {
            claims.Add(new Claim("netmon:mustChange", "true"));
        }

        // A super administrator gets a single claim in place of the individual permissions.
        if (user.IsSuperAdmin)
        {
            claims.Add(new Claim("netmon:super", "true"));
        }
        else
        {
            foreach (Permission permission in user.Permissions)
            {
                claims.Add(new Claim("netmon:perm", permission.ToString()));
            }
        }

        ClaimsIdentity identity = new(claims, scheme, ClaimTypes.Name, ClaimTypes.Role);
        return new ClaimsPrincipal(identity);
    }

    private static async Task ValidateSessionAsync(CookieValidatePrincipalContext context)
    {
        string? token = context.Principal?.FindFirst("netmon:sid")?.Value;
        if (string.IsNullOrEmpty(token))
        {
            // A cookie with no session id cannot be revalidated, so it is rejected.
            context.RejectPrincipal();
            return;
        }

        IAuthenticationService authentication = context.HttpContext.RequestServices.GetRequiredService<IAuthenticationService>();
        var result = await authentication.ValidateSessionAsync(token, context.HttpContext.RequestAborted);
        if (result.IsFailure)
        {
            context.RejectPrincipal();
            // Signing out also deletes the cookie, so the browser stops sending the revoked
            // session.
            await context.HttpContext.SignOutAsync(CookieScheme);
            return;
        }

        // Rebuilding from the service result picks up role and permission changes on every
        // request.
        context.ReplacePrincipal(BuildPrincipal(result.Value!, token, CookieScheme));
        // Renewing reissues the cookie with the refreshed claims.
        context.ShouldRenew = true;
    }
}
