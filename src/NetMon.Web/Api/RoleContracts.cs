using System.Diagnostics.CodeAnalysis;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>The API shape of a role returned to the admin UI.</summary>
public sealed record RoleResponse
{
    public int Id { get; init; }
    public required string Name { get; init; }
    public string? Description { get; init; }
    public bool IsBuiltIn { get; init; }
    public BuiltInRole? BuiltInKind { get; init; }
    public int Rank { get; init; }
    /// <summary>
    /// From sorts these ordinally, so the order does not depend on how the role's permissions are
    /// stored.
    /// </summary>
    public IReadOnlyList<string> Permissions { get; init; } = Array.Empty<string>();
    public DateTime CreatedUtc { get; init; }
    public DateTime? UpdatedUtc { get; init; }

    /// <summary>Projects a role and its granted permissions into the response shape.</summary>
    public static RoleResponse From(Role role) => new()
    {
        Id = role.Id,
        Name = role.Name,
        Description = role.Description,
        IsBuiltIn = role.IsBuiltIn,
        BuiltInKind = role.BuiltInKind,
        Rank = role.Rank,
        Permissions = role.Permissions.Select(p => p.Permission.ToString()).OrderBy(p => p, StringComparer.Ordinal).ToList(),
        CreatedUtc = role.CreatedUtc,
        UpdatedUtc = role.UpdatedUtc
    };
}

/// <summary>Payload for creating or editing a custom (data-driven) role: its name, an optional
/// description and the set of granted permission names.</summary>
public sealed record RoleRequest
{
    public required string Name { get; init; }
    public string? Description { get; init; }
    public IReadOnlyList<string> Permissions { get; init; } = Array.Empty<string>();

    /// <summary>Resolves every requested permission <em>name</em> (case-insensitively) to a
    /// <see cref="Permission"/> value, returning a failure that names the unrecognised entries when
    /// any are unknown.</summary>
    public Result<IReadOnlyList<Permission>> ResolvePermissions()
    {
        var resolved = new List<Permission>();
        var unknown = new List<string>();

        foreach (var name in Permissions)
        {
            // TryParse also accepts numeric text and comma-joined names, so IsDefined is what
            // limits input to a single named member. For example, "999" parses but is rejected
            // here. A null entry fails to parse and is reported as unknown.
            if (Enum.TryParse<Permission>(name?.Trim(), ignoreCase: true, out var permission) && Enum.IsDefined(permission))
            {
                // Duplicates, including ones differing only in case or surrounding spaces,
                // collapse to their first occurrence, which keeps request order.
                if (!resolved.Contains(permission))
                {
                    resolved.Add(permission);
                }
            }
            else
            {
                // Entries are reported as sent, untrimmed. Null or blank entries show as
                // "(empty)".
                unknown.Add(string.IsNullOrWhiteSpace(name) ? "(empty)" : name);
            }
        }

        // Any unknown entry fails the whole request, so no partial permission set is ever
        // returned. An empty list succeeds with no permissions.
        return unknown.Count > 0
            ? Result<IReadOnlyList<Permission>>.Failure($"Unknown permission: {string.Join(", ", unknown)}.", ResultErrorKind.Validation)
            : Result<IReadOnlyList<Permission>>.Success(resolved);
    }
}

/// <summary>Payload for disabling (<c>false</c>) or re-enabling (<c>true</c>) a user account.</summary>
public sealed record SetUserEnabledRequest(bool Enabled);

/// <summary>Payload for an admin-initiated reset of another user's password.</summary>
public sealed record ResetPasswordRequest(string NewPassword);

/// <summary>Response carrying the password produced by a password reset.</summary>
public sealed record PasswordResetResponse(string Password);

/// <summary>Payload for revoking a user's active sessions/refresh tokens.</summary>
public sealed record RevokeSessionsRequest(string? Reason);

/// <summary>Response for a successful session revocation, reporting how many tokens were revoked.</summary>
public sealed record RevokedSessionsResponse(int Revoked);
