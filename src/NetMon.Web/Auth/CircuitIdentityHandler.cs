using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.Http;

namespace NetMon.Web.Auth;

/// <summary>
/// Attaches the user's authenticated state to the Blazor circuit for the duration
/// of each interactive request, and records the browser-side facts of the connection.
/// </summary>
public sealed class CircuitIdentityHandler : CircuitHandler, IDisposable
{
    private readonly AuthenticationStateProvider _authentication;
    private readonly IHttpContextAccessor _http;

    private CircuitPrincipal? _principal;
    private string? _ipAddress;
    private string? _userAgent;

    public CircuitIdentityHandler(AuthenticationStateProvider authentication, IHttpContextAccessor http)
    {
        _authentication = authentication;
        _http = http;

        // The cached principal is dropped whenever the authentication state changes.
        _authentication.AuthenticationStateChanged += OnAuthenticationStateChanged;
    }

    /// <summary>
    /// A strongly negative order runs this handler ahead of others, so the identity is in place
    /// before their inbound activity runs.
    /// </summary>
    public override int Order => -1000;

    public override Task OnCircuitOpenedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        CaptureConnection();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Refreshes the connection details and drops the cached principal, so that
    /// it is re-read by CreateInboundActivityHandler below.
    /// </summary>
    public override Task OnConnectionUpAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        CaptureConnection();
        _principal = null;
        return Task.CompletedTask;
    }

    public override Func<CircuitInboundActivityContext, Task> CreateInboundActivityHandler(Func<CircuitInboundActivityContext, Task> next)
    {
        return async context =>
        {
            // The principal is loaded once and cached until a reconnect or an authentication state
            // change clears it.
            CircuitPrincipal principal = _principal ??= await LoadAsync();
            // Disposing the scope ends the identity when the activity completes, even if it
            // throws.
            using (CircuitIdentity.Enter(principal))
            {
                await next(context);
            }
        };
    }

    private async Task<CircuitPrincipal> LoadAsync()
    {
        AuthenticationState state = await _authentication.GetAuthenticationStateAsync();
        return new(state.User, _ipAddress, _userAgent);
    }

    private void CaptureConnection()
    {
        HttpContext? http = _http.HttpContext;
        if (http is null)
        {
            return;
        }

        // A missing remote address keeps the previously captured one rather than erasing it.
        _ipAddress = http.Connection.RemoteIpAddress?.ToString() ?? _ipAddress;

        string ua = http.Request.Headers.UserAgent.ToString();
        if (!string.IsNullOrWhiteSpace(ua))
        {
            // Capped at 512 characters, the same limit HttpCurrentUser applies to the request
            // header.
            _userAgent = ua.Length <= 512 ? ua : ua[..512];
        }
    }

    private void OnAuthenticationStateChanged(Task<AuthenticationState> state)
    {
        // Clearing the cache makes the next inbound activity read the new state.
        _principal = null;
    }

    public void Dispose()
    {
        _authentication.AuthenticationStateChanged -= OnAuthenticationStateChanged;
    }
}
