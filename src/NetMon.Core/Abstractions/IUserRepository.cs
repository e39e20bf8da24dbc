/*
 * Persistence contract for users and their login sessions, extending the generic user repository.
 * Users and sessions are located by username, id or a token hash, and session revocation and
 * expiry cleanup report counts.
 */
using NetMon.Core.Domain.Entities;

namespace NetMon.Core.Abstractions;

/// <summary>User/session persistence.</summary>
public interface IUserRepository : IRepository<User>
{
    Task<User?> GetByUsernameAsync(string username, CancellationToken ct = default);
    Task<User?> GetWithRoleAsync(int id, CancellationToken ct = default);

    /// <summary>Looks up the owner of an API token by its hash.</summary>
    Task<User?> GetByApiTokenHashAsync(string tokenHash, CancellationToken ct = default);

    /// <summary>
    /// Sessions, like API tokens, are looked up by the hash of the token rather than the raw value.
    /// </summary>
    Task<UserSession?> GetSessionAsync(string tokenHash, CancellationToken ct = default);
    Task AddSessionAsync(UserSession session, CancellationToken ct = default);
    /// <summary>
    /// Unlike IUserService.ListSessionsAsync, activeOnly has no default here and must be passed
    /// explicitly.
    /// </summary>
    Task<IReadOnlyList<UserSession>> ListSessionsAsync(int userId, bool activeOnly, CancellationToken ct = default);
    Task<int> RevokeSessionsAsync(int userId, string reason, CancellationToken ct = default);
    Task<int> DeleteExpiredSessionsAsync(CancellationToken ct = default);
    Task<int> CountSuperAdminsAsync(CancellationToken ct = default);
}
