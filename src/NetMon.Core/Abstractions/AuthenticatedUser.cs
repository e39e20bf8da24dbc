using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Identity snapshot of a signed-in user, including the role's permission set.
/// Callers use <see cref="HasPermission"/> to check access.
/// </summary>
public sealed record AuthenticatedUser(
    int Id,
    string Username,
    string DisplayName,
    string? Email,
    int RoleId,
    string RoleName,
    IReadOnlySet<Permission> Permissions,
    bool IsSuperAdmin,
    bool MustChangePassword)
{
    // Super-admin always wins, even if its permission set is somehow empty.
    public bool HasPermission(Permission permission)
        => IsSuperAdmin || Permissions.Contains(permission);
}

/// <summary>
/// A successful sign-in: the signed-in principal, the raw session token (only its hash is stored),
/// when the session expires, and whether the user must change the password first.
/// </summary>
public sealed record AuthenticationResult(
    AuthenticatedUser User,
    string SessionToken,
    DateTime ExpiresUtc,
    bool MustChangePassword);
