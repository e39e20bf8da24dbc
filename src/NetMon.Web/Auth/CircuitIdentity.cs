using System.Security.Claims;
using System.Threading;

namespace NetMon.Web.Auth;

/// <summary>Authenticated Blazor circuit identity captured from the authenticated handshake request.</summary>
public sealed record CircuitPrincipal(ClaimsPrincipal User, string IpAddress, string UserAgent);

/// <summary>Scopes the authenticated principal for work dispatched during that circuit.</summary>
public static class CircuitIdentity
{
    /// <summary>
    /// AsyncLocal flows into awaited continuations and into tasks started after Enter; values set
    /// inside those do not flow back.
    /// </summary>
    private static readonly AsyncLocal<CircuitPrincipal?> Current = new();

    public static CircuitPrincipal? Value => Current.Value;

    /// <summary>
    /// Dispose results in reverse order of Enter so nested scopes unwind correctly.
    /// </summary>
    public static IDisposable Enter(CircuitPrincipal principal)
    {
        var previous = Current.Value;
        Current.Value = principal;
        return new Restore(previous);
    }

    private sealed class Restore(CircuitPrincipal? previous) : IDisposable
    {
        /// <summary>
        /// Restores only once, so a repeated Dispose cannot overwrite a value set later.
        /// </summary>
        private bool _done;
        public void Dispose()
        {
            if (!_done)
            {
                _done = true;
                Current.Value = previous;
            }
        }
    }
}
