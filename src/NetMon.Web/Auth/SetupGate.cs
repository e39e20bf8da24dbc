using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using NetMon.Core.Abstractions;
using IAuthenticationService = NetMon.Core.Abstractions.IAuthenticationService;

namespace NetMon.Web.Auth;

/// <summary>Holds every request until the service has been configured, then never again.</summary>
public static class SetupGate
{
    /// <summary>
    /// Volatile so a flag set by one request thread is seen by others without a lock.
    /// </summary>
    private static volatile bool _setupComplete;

    /// <summary>
    /// Holds every request until the service has been configured. Once setup is found complete
    /// the result is kept, so a configured service pays no cost here.
    /// </summary>
    public static IApplicationBuilder UseNetMonSetupGate(this IApplicationBuilder app)
    {
        return app.Use(async (context, next) =>
        {
            // Allowed paths skip the setup lookup entirely, even before setup is done.
            if (_setupComplete || IsAllowed(context.Request.Path))
            {
                await next(context);
                return;
            }

            ISetupService setup = context.RequestServices.GetRequiredService<ISetupService>();
            bool complete = await setup.IsSetupCompleteAsync(context.RequestAborted);
            if (complete)
            {
                // Only a positive result is cached; incomplete setup is rechecked on every
                // request.
                _setupComplete = true;
                await next(context);
                return;
            }

            // A request that does not accept HTML gets a status, not a redirect into an HTML page.
            if (!AcceptsHtml(context.Request))
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                await context.Response.WriteAsync("NetMon has not been set up yet. Open /setup in a browser.");
                return;
            }

            // Redirects browsers, which advertise text/html in Accept.
            context.Response.Redirect("/setup");
        });
    }

    /// <summary>Logout is an authenticated POST that requires a valid antiforgery token.</summary>
    public static IEndpointRouteBuilder MapNetMonSignOut(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapPost("/logout", async (HttpContext context, IAntiforgery antiforgery, IAuthenticationService authentication) =>
            {
                // Throws on a missing or invalid antiforgery token, so the cookie is not cleared.
                await antiforgery.ValidateRequestAsync(context);

                // Read before signing out, since the principal's claims are needed afterwards.
                string? sessionToken = context.User.FindFirst("netmon:sid")?.Value;
                await context.SignOutAsync(NetMonAuthentication.CookieScheme);
                if (!string.IsNullOrEmpty(sessionToken))
                {
                    // Revoking server-side makes any copy of the cookie fail validation.
                    await authentication.SignOutAsync(sessionToken, context.RequestAborted);
                }

                return Results.Redirect("/login?signedOut=true");
            })
            .RequireAuthorization();
        return endpoints;
    }

    /// <summary>Marks setup as complete, so subsequent requests skip the check.</summary>
    public static void MarkComplete() => _setupComplete = true;

    // Setup itself, the assets it needs, the error page, the API and the health checks.
    private static readonly string[] AlwaysAllowed = ["/setup", "/error", "/api/", "/swagger", "/_blazor", "/_framework", "/_content", "/css/", "/js/", "/health"];

    private static bool IsAllowed(PathString path)
    {
        if (!path.HasValue)
        {
            return false;
        }
        foreach (string prefix in AlwaysAllowed)
        {
            // Prefix matching is case-insensitive, so "/setupx" also passes.
            if (path.Value!.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // Anything with a file extension is a static asset that setup may need to render itself.
        return Path.HasExtension(path.Value);
    }

    private static bool AcceptsHtml(HttpRequest request)
        => request.Headers.Accept.Any(value => value?.Contains("text/html", StringComparison.OrdinalIgnoreCase) == true);
}
