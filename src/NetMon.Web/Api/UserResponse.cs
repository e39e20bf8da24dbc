/*
 * Maps user and session entities onto response records by copying fields through static From
 * factories. UserResponse.From also reads the user's Role navigation: when Role is null, RoleName
 * is null and Permissions is empty. It derives HasApiToken from whether a token hash is stored.
 * Every other value is copied as it stands on the entity.
 */
using NetMon.Core.Domain.Entities;

namespace NetMon.Web.Api;

/// <summary>
/// Safe projection: identity, role and account-security state only.
/// The stored password hash, security stamp, API-token hash, raw token and
/// refresh-token hashes are deliberately never included.
/// </summary>
public sealed record UserResponse
{
    public int Id { get; init; }
    public required string Username { get; init; }
    public required string DisplayName { get; init; }
    public string? Email { get; init; }
    public int RoleId { get; init; }
    public string? RoleName { get; init; }
    /// <summary>
    /// Defaults to an empty array so the list is not null when an instance is built without setting
    /// it; From always assigns it.
    /// </summary>
    public IReadOnlyList<string> Permissions { get; init; } = Array.Empty<string>();
    public bool IsEnabled { get; init; }
    public bool IsBuiltIn { get; init; }
    public bool MustChangePassword { get; init; }
    public DateTime? PasswordChangedUtc { get; init; }
    public bool IsLockedOut { get; init; }
    public DateTime? LockoutEndUtc { get; init; }
    public int FailedLoginCount { get; init; }
    public DateTime? LastLoginUtc { get; init; }
    public string? LastLoginIp { get; init; }
    public int LoginCount { get; init; }
    /// <summary>
    /// From sets this true only when the stored token hash is non-null and contains a
    /// non-whitespace character, so a hash of "" or "   " reads as no token.
    /// </summary>
    public bool HasApiToken { get; init; }
    public DateTime? ApiTokenCreatedUtc { get; init; }
    public DateTime? ApiTokenExpiresUtc { get; init; }
    /// <summary>
    /// The "UTC" and "system" defaults here and on Theme apply only when these are left unset; From
    /// always overwrites both with the user's stored values.
    /// </summary>
    public string TimeZoneId { get; init; } = "UTC";
    public string Theme { get; init; } = "system";
    public int DashboardRefreshSeconds { get; init; }
    public DateTime CreatedUtc { get; init; }
    public DateTime? UpdatedUtc { get; init; }

    /// <summary>
    /// Permissions are turned into their string form and sorted with ordinal comparison, so the
    /// order does not depend on how the role's permissions were loaded. Ordinal sorting compares
    /// character codes and is case-sensitive: "Write", "Admin", "read" becomes "Admin", "Write",
    /// "read", because uppercase letters sort before lowercase.
    /// </summary>
    public static UserResponse From(User user)
    {
        return new UserResponse
        {
            Id = user.Id,
            Username = user.Username,
            DisplayName = user.DisplayName,
            Email = user.Email,
            RoleId = user.RoleId,
            RoleName = user.Role?.Name,
            Permissions = user.Role is null
                ? Array.Empty<string>()
                : user.Role.Permissions
                    .Select(p => p.Permission.ToString())
                    .OrderBy(p => p, StringComparer.Ordinal)
                    .ToList(),
            IsEnabled = user.IsEnabled,
            IsBuiltIn = user.IsBuiltIn,
            MustChangePassword = user.MustChangePassword,
            PasswordChangedUtc = user.PasswordChangedUtc,
            IsLockedOut = user.IsLockedOut,
            LockoutEndUtc = user.LockoutEndUtc,
            FailedLoginCount = user.FailedLoginCount,
            LastLoginUtc = user.LastLoginUtc,
            LastLoginIp = user.LastLoginIp,
            LoginCount = user.LoginCount,
            HasApiToken = !string.IsNullOrWhiteSpace(user.ApiTokenHash),
            ApiTokenCreatedUtc = user.ApiTokenCreatedUtc,
            ApiTokenExpiresUtc = user.ApiTokenExpiresUtc,
            TimeZoneId = user.TimeZoneId,
            Theme = user.Theme,
            DashboardRefreshSeconds = user.DashboardRefreshSeconds,
            CreatedUtc = user.CreatedUtc,
            UpdatedUtc = user.UpdatedUtc,
        };
    }
}

/// <summary>
/// Safe projection of a <see cref="UserSession"/>: timestamps and
/// metadata only — never the token hash.
/// </summary>
public sealed record UserSessionResponse
{
    public long Id { get; init; }
    public int UserId { get; init; }
    public DateTime CreatedUtc { get; init; }
    public DateTime LastActivityUtc { get; init; }
    public DateTime ExpiresUtc { get; init; }
    public string? IpAddress { get; init; }
    public string? UserAgent { get; init; }
    public bool IsRevoked { get; init; }
    public DateTime? RevokedUtc { get; init; }
    public string? RevokedReason { get; init; }
    /// <summary>
    /// Holds the entity's IsValid as it was when From ran; this boolean does not update later, even
    /// after ExpiresUtc passes.
    /// </summary>
    public bool IsValid { get; init; }

    /// <summary>
    /// Copies each field directly from the session, with no derived values and no null handling.
    /// </summary>
    public static UserSessionResponse From(UserSession session)
    {
        return new UserSessionResponse
        {
            Id = session.Id,
            UserId = session.UserId,
            CreatedUtc = session.CreatedUtc,
            LastActivityUtc = session.LastActivityUtc,
            ExpiresUtc = session.ExpiresUtc,
            IpAddress = session.IpAddress,
            UserAgent = session.UserAgent,
            IsRevoked = session.IsRevoked,
            RevokedUtc = session.RevokedUtc,
            RevokedReason = session.RevokedReason,
            IsValid = session.IsValid,
        };
    }
}
