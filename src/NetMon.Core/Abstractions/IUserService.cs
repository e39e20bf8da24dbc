/*
 * Contract for managing users and roles outside the GUI, covering listing, create, update and
 * delete, enabling, password reset, unlock, API tokens and sessions. Mutating calls return a
 * Result or Result<T>, so failures come back as values. Lookups return the entity or null, and
 * listings return read-only lists.
 */
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// User/role management API, so any consumer can manage users
/// without going through the GUI.
/// </summary>
public interface IUserService
{
    /// <summary>
    /// includeDisabled defaults to true, so callers that omit it also get disabled users.
    /// </summary>
    Task<IReadOnlyList<User>> ListAsync(bool includeDisabled = true, CancellationToken ct = default);
    Task<User?> GetAsync(int userId, CancellationToken ct = default);

    Task<Result<User>> CreateAsync(UserInput input, CancellationToken ct = default);
    Task<Result<User>> UpdateAsync(int userId, UserInput input, CancellationToken ct = default);
    Task<Result> DeleteAsync(int userId, CancellationToken ct = default);

    /// <summary>
    /// Enabling and disabling share one call, chosen by the enabled flag.
    /// </summary>
    Task<Result> SetEnabledAsync(int userId, bool enabled, CancellationToken ct = default);

    Task<Result<string>> ResetPasswordAsync(int userId, string newPassword, CancellationToken ct = default);

    Task<Result> UnlockAsync(int userId, CancellationToken ct = default);

    /// <summary>Returns the new raw token.</summary>
    Task<Result<string>> GenerateApiTokenAsync(int userId, DateTime? expiresUtc = null, CancellationToken ct = default);
    Task<Result> RevokeApiTokenAsync(int userId, CancellationToken ct = default);

    /// <summary>
    /// activeOnly defaults to true here, while the repository's ListSessionsAsync requires it.
    /// </summary>
    Task<IReadOnlyList<UserSession>> ListSessionsAsync(int userId, bool activeOnly = true, CancellationToken ct = default);
    Task<Result<int>> RevokeSessionsAsync(int userId, string reason, CancellationToken ct = default);

    Task<IReadOnlyList<Role>> ListRolesAsync(CancellationToken ct = default);
    Task<Role?> GetRoleAsync(int roleId, CancellationToken ct = default);
    Task<Result<Role>> CreateRoleAsync(string name, string description, IReadOnlyList<Permission> permissions, CancellationToken ct = default);
    /// <summary>
    /// Takes the same name, description and permission list as CreateRoleAsync, applied to the role
    /// identified by roleId.
    /// </summary>
    Task<Result<Role>> UpdateRoleAsync(int roleId, string name, string description, IReadOnlyList<Permission> permissions, CancellationToken ct = default);
    Task<Result> DeleteRoleAsync(int roleId, CancellationToken ct = default);
}
