using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server;
using IAuthenticationService = NetMon.Core.Abstractions.IAuthenticationService;

namespace NetMon.Web.Auth;

/// <summary>
/// The authentication state of an interactive page. Every half minute it re-checks the session
/// through the same service check as the cookie, and signs the page out once the session is
/// revoked or expired or its account disabled.
/// </summary>
public sealed class SessionRevalidatingAuthenticationStateProvider : RevalidatingServerAuthenticationStateProvider
{
    private readonly IServiceScopeFactory _scopes;

    public SessionRevalidatingAuthenticationStateProvider(ILoggerFactory loggers, IServiceScopeFactory scopes)
        : base(loggers)
    {
        _scopes = scopes;
    }

    protected override TimeSpan RevalidationInterval => TimeSpan.FromSeconds(30);

    protected override async Task<bool> ValidateAuthenticationStateAsync(AuthenticationState state, CancellationToken cancellationToken)
    {
        string? token = state.User.FindFirst("netmon:sid")?.Value;
        // The circuit's own services live as long as the page, so each check takes a scope of its own.
        await using AsyncServiceScope scope = _scopes.CreateAsyncScope();
        IAuthenticationService authentication = scope.ServiceProvider.GetRequiredService<IAuthenticationService>();
        return !string.IsNullOrEmpty(token) && (await authentication.ValidateSessionAsync(token, cancellationToken)).IsSuccess;
    }
}
