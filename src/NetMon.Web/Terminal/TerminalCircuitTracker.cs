using Microsoft.AspNetCore.Components.Server.Circuits;
using NetMon.Services.Terminal;

namespace NetMon.Web.Terminal;

/// <summary>
/// Ends a terminal's SSH session when its browser circuit closes.
///
/// A terminal owns a shell on a remote host, and Blazor Server discards the component when
/// its circuit is torn down. Without this the SSH session would outlive the page that opened
/// it for as long as the host allowed the session to stay open.
///
/// Scoped to the circuit, so each browser tab keeps its own sessions and never closes another
/// tab's terminals.
/// </summary>
public sealed class TerminalCircuitTracker : CircuitHandler
{
    private readonly List<SshTerminalSession> _sessions = [];
    private readonly object _gate = new();

    public void Track(SshTerminalSession session)
    {
        lock (_gate) _sessions.Add(session);
    }

    public void Forget(SshTerminalSession session)
    {
        lock (_gate) _sessions.Remove(session);
    }

    /// <summary>
    /// Closing on connection down ends the sessions even if the circuit later reconnects.
    /// </summary>
    public override Task OnConnectionDownAsync(Circuit circuit, CancellationToken cancellationToken)
        => CloseAllAsync("The browser disconnected.");

    public override Task OnCircuitClosedAsync(Circuit circuit, CancellationToken cancellationToken)
        => CloseAllAsync("The page was closed.");

    private async Task CloseAllAsync(string reason)
    {
        // Sessions are copied and cleared under the lock, then closed outside it, because await
        // cannot sit inside a lock. A second call, such as circuit closed after connection down,
        // finds the list empty and closes nothing twice.
        SshTerminalSession[] drained;
        lock (_gate)
        {
            drained = [.. _sessions];
            _sessions.Clear();
        }

        foreach (var session in drained)
            await session.CloseAsync(reason);
    }
}
