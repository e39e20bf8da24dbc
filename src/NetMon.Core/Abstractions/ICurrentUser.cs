using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Context of the user behind the current interaction. Services consult this to
/// authorize and to attribute audit/log entries.
/// </summary>
public interface ICurrentUser
{
    /// <summary>
    /// The identity members below are nullable; expect them to be absent, e.g. when IsAuthenticated
    /// is false.
    /// </summary>
    bool IsAuthenticated { get; }
    int? UserId { get; }
    string? Username { get; }
    string? IpAddress { get; }
    string? UserAgent { get; }

    /// <summary>The effective permission set.</summary>
    IReadOnlySet<Permission> Permissions { get; }

    /// <summary>
    /// Checks one permission; Permissions exposes the whole effective set.
    /// </summary>
    bool Has(Permission permission);
}
