using NetMon.Core.Domain.Entities;

namespace NetMon.Core.Abstractions;

/// <summary>
/// One-shot, non-interactive SSH command execution ("standard SSH access"). Connects,
/// authenticates with the device's SSH credential, runs one or more commands, and disconnects —
/// suited to querying device state (e.g. capturing running config) rather than an interactive
/// shell. Host keys are auto-trusted.
/// </summary>
public interface ISshCommandRunner
{
    /// <summary>
    /// Commands run over one connection that is closed afterwards, and results come back one per
    /// command.
    /// </summary>
    Task<IReadOnlyList<SshCommandResult>> RunAsync(
        SshConnection connection, IReadOnlyList<string> commands,
        SshRunOptions? options = null, CancellationToken ct = default);

    /// <summary>Connect-and-disconnect reachability/auth probe.</summary>
    Task<(bool IsReachable, string? ServerVersion, string Message)> TestAsync(
        SshConnection connection, CancellationToken ct = default);
}
