using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Infrastructure.Data;

/// <summary>
/// Users and their sign-in sessions. Everything returned is tracked. Adding a session is saved by
/// the caller's unit of work, together with the user; revoking and deleting sessions run as
/// single SQL statements and take effect at once.
/// </summary>
public sealed class UserRepository(NetMonDbContext db) : Repository<User>(db), IUserRepository
{
    /// <summary>
    /// Ignores case, so "Admin" finds "admin"; should two accounts differ only in case, the one
    /// spelled exactly as given wins.
    /// </summary>
    public Task<User?> GetByUsernameAsync(string username, CancellationToken ct = default) =>
        Query
            .Where(u => u.Username.ToLower() == username.ToLower())
            .OrderBy(u => u.Username == username ? 0 : 1)
            .FirstOrDefaultAsync(ct);

    /// <summary>The user with its role and the role's permission grants.</summary>
    public Task<User?> GetWithRoleAsync(int id, CancellationToken ct = default) =>
        WithRole(Query).FirstOrDefaultAsync(u => u.Id == id, ct);

    /// <summary>The token's owner with its role and the role's permission grants.</summary>
    public Task<User?> GetByApiTokenHashAsync(string tokenHash, CancellationToken ct = default) =>
        WithRole(Query).FirstOrDefaultAsync(u => u.ApiTokenHash == tokenHash, ct);

    /// <summary>The session, revoked and expired ones included, with its user, role and permissions.</summary>
    public Task<UserSession?> GetSessionAsync(string tokenHash, CancellationToken ct = default) =>
        Db.UserSessions
            .Include(s => s.User).ThenInclude(u => u!.Role).ThenInclude(r => r!.Permissions)
            .FirstOrDefaultAsync(s => s.TokenHash == tokenHash, ct);

    /// <summary>Adds the session to the context without saving.</summary>
    public async Task AddSessionAsync(UserSession session, CancellationToken ct = default) =>
        await Db.UserSessions.AddAsync(session, ct);

    /// <summary>Newest first; active means neither revoked nor expired.</summary>
    public async Task<IReadOnlyList<UserSession>> ListSessionsAsync(int userId, bool activeOnly, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        var sessions = Db.UserSessions.Where(s => s.UserId == userId);
        if (activeOnly)
        {
            sessions = sessions.Where(s => !s.IsRevoked && s.ExpiresUtc > now);
        }

        return await sessions.OrderByDescending(s => s.CreatedUtc).ThenByDescending(s => s.Id).ToListAsync(ct);
    }

    /// <summary>
    /// Revokes the user's active sessions in the database at once (no save needed) and returns
    /// their number; copies already tracked in this scope are updated to match.
    /// </summary>
    public async Task<int> RevokeSessionsAsync(int userId, string reason, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        var revoked = await Db.UserSessions
            .Where(s => s.UserId == userId && !s.IsRevoked && s.ExpiresUtc > now)
            .ExecuteUpdateAsync(set => set
                .SetProperty(s => s.IsRevoked, true)
                .SetProperty(s => s.RevokedUtc, now)
                .SetProperty(s => s.RevokedReason, reason), ct);

        var tracked = Db.ChangeTracker.Entries<UserSession>()
            .Where(e => e.State is EntityState.Unchanged or EntityState.Modified)
            .Where(e => e.Entity.UserId == userId && !e.Entity.IsRevoked && e.Entity.ExpiresUtc > now)
            .ToList();
        foreach (var entry in tracked)
        {
            // Original and current values both take the stored values, so nothing is left to save.
            SetStored(entry.Property(s => s.IsRevoked), true);
            SetStored(entry.Property(s => s.RevokedUtc), now);
            SetStored(entry.Property(s => s.RevokedReason), reason);
        }

        return revoked;
    }

    /// <summary>Deletes every session past its expiry at once (no save needed).</summary>
    public Task<int> DeleteExpiredSessionsAsync(CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        return Db.UserSessions.Where(s => s.ExpiresUtc <= now).ExecuteDeleteAsync(ct);
    }

    /// <summary>Enabled users whose role is the built-in <see cref="BuiltInRole.SuperAdmin"/> role.</summary>
    public Task<int> CountSuperAdminsAsync(CancellationToken ct = default) =>
        Set.CountAsync(u => u.IsEnabled && u.Role != null && u.Role.BuiltInKind == BuiltInRole.SuperAdmin, ct);

    private static void SetStored<TProperty>(PropertyEntry<UserSession, TProperty> property, TProperty value)
    {
        property.CurrentValue = value;
        property.OriginalValue = value;
        property.IsModified = false;
    }

    private static IQueryable<User> WithRole(IQueryable<User> users) =>
        users.Include(u => u.Role).ThenInclude(r => r!.Permissions);
}
