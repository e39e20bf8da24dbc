using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Terminal;

/// <summary>
/// The authenticated party opening an SSH terminal.
/// </summary>
public sealed record SshTerminalActor(
    int? UserId,
    string Username,
    bool IsSuperAdmin,
    IReadOnlySet<Permission> Permissions,
    string? IpAddress = null,
    string? UserAgent = null);

/// <summary>
/// Thrown when a terminal session cannot be opened.
/// </summary>
public sealed class SshTerminalException : Exception
{
    /// <summary>
    /// Pass the underlying failure as inner so callers keep its details in InnerException; it may
    /// be omitted.
    /// </summary>
    public SshTerminalException(string message, Exception? inner = null) : base(message, inner) { }
}
