namespace NetMon.Services.Terminal;

/// <summary>
/// Defaults of the Terminal.* settings that a page shows before any session exists.
/// </summary>
public static class SshTerminalOptions
{
    /// <summary>The default of Terminal.IdleTimeoutMinutes (<see cref="SshTerminalService.IdleTimeoutKey"/>).</summary>
    public static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromMinutes(30);
}
