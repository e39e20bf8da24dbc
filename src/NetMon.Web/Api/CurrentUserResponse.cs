/*
 * Builds the signed-in user's API response, either from an AuthenticatedUser or from claims plus
 * ICurrentUser, with permission names sorted. It also defines the request bodies for changing a
 * password and completing first-run setup.
 */
using System.Linq;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>Lean shape of the signed-in user.</summary>
public sealed record CurrentUserResponse(
    int? UserId,
    string? Username,
    string? DisplayName,
    string? Email,
    string? Role,
    bool IsSuperAdmin,
    IReadOnlyList<string> Permissions)
{
    /// <summary>
    /// A super-admin is listed with every Permission enum value, not just the assigned ones.
    /// Ordinal sorting keeps the list in a stable order, with uppercase names before lowercase.
    /// </summary>
    public static CurrentUserResponse From(AuthenticatedUser user)
        => new(
            UserId: user.Id,
            Username: user.Username,
            DisplayName: user.DisplayName,
            Email: user.Email,
            Role: user.RoleName,
            IsSuperAdmin: user.IsSuperAdmin,
            Permissions: (user.IsSuperAdmin ? Enum.GetValues<Permission>().AsEnumerable() : user.Permissions)
                .Select(p => p.ToString())
                .OrderBy(p => p, StringComparer.Ordinal)
                .ToList());

    /// <summary>
    /// A missing display-name claim falls back to the username, and a missing role becomes an empty
    /// string while a missing email stays null. Super-admin requires the claim value to be exactly
    /// "true". Permissions are not expanded for super-admins here.
    /// </summary>
    public static CurrentUserResponse From(System.Security.Claims.ClaimsPrincipal principal, ICurrentUser current)
        => new(
            UserId: current.UserId,
            Username: current.Username,
            DisplayName: principal.FindFirst("displayName")?.Value ?? current.Username,
            Email: principal.FindFirst(System.Security.Claims.ClaimTypes.Email)?.Value,
            Role: principal.FindFirst(System.Security.Claims.ClaimTypes.Role)?.Value ?? string.Empty,
            IsSuperAdmin: principal.HasClaim("netmon:super", "true"),
            Permissions: current.Permissions.Select(p => p.ToString()).OrderBy(p => p, StringComparer.Ordinal).ToList());
}

/// <summary>
/// Holds the existing password together with the replacement.
/// </summary>
public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);

/// <summary>
/// Body sent to complete the first-run setup. Username may be blank.
/// </summary>
public sealed record SetupCompletionRequest(
    string? Username,
    string DisplayName,
    string Email,
    string Password,
    bool AuthorizationAccepted,
    string? AuthorizedBy,
    string? AuthorizedOrganisation);
