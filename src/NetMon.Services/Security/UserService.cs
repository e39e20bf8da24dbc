/*
 * Manages accounts and roles for administrators. Each public method loads its entity through the
 * user or role repository and runs every check first. It then changes the entity and commits once
 * through the unit of work; only after that does it end sessions and write the audit record, so a
 * refused request leaves nothing saved, revoked or recorded. Failures come back as Result values
 * of kind validation, not found or conflict; of the checks here, only a null UserInput throws.
 * Passwords and API tokens reach the entities only as hashes from the hasher or the PasswordHasher
 * helpers, and neither audit snapshot carries them.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Infrastructure.Security;

namespace NetMon.Services.Security;

/// <summary>
/// Users, roles and their permission grants. Passwords go through the hasher's policy; an API token
/// is shown once and only its hash is stored; an account that loses its access (disabled, or given
/// a new password) loses its open sessions too. The last enabled super administrator can be neither
/// deleted, disabled nor moved to another role. Every change is audited.
/// </summary>
public sealed class UserService : IUserService
{
    /// <summary>
    /// Byte count handed to PasswordHasher.GenerateToken for each new API token; the length of the
    /// returned text depends on that helper's encoding.
    /// </summary>
    private const int ApiTokenBytes = 32;
    /// <summary>
    /// Source bytes for a generated password; GeneratePassword's own note puts the resulting text
    /// at 16 characters.
    /// </summary>
    private const int GeneratedPasswordBytes = 12;
    /// <summary>
    /// Compared with the trimmed name, after CheckUsername's empty and whitespace checks have
    /// passed.
    /// </summary>
    private const int MaxUsernameLength = 64;
    /// <summary>
    /// Applies to the trimmed role name; roles have no character rule, only this length and the
    /// non-empty check.
    /// </summary>
    private const int MaxRoleNameLength = 64;

    /// <summary>The rank a new role gets: below every built-in role.</summary>
    private const int NewRoleRank = 100;

    /// <summary>
    /// Shared text for every refusal that would leave no enabled super administrator; update,
    /// delete and disable each return it as a Conflict.
    /// </summary>
    private const string LastSuperAdmin =
        "This is the last enabled super administrator. Give another account the super administrator role first.";

    private readonly IUserRepository _users;
    private readonly IRoleRepository _roles;
    /// <summary>
    /// Commits what was changed through both repositories; each mutating method saves once, before
    /// any session revocation or auditing.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    private readonly IPasswordHasher _hasher;
    private readonly IAuditService _audit;
    /// <summary>
    /// Methods that stamp several fields read this clock once, so CreatedUtc, UpdatedUtc and
    /// PasswordChangedUtc agree within one call.
    /// </summary>
    private readonly IClock _clock;
    private readonly ILogger<UserService> _logger;

    public UserService(
        IUserRepository users,
        IRoleRepository roles,
        IUnitOfWork unitOfWork,
        IPasswordHasher hasher,
        IAuditService audit,
        IClock clock,
        ILogger<UserService> logger)
    {
        _users = users;
        _roles = roles;
        _unitOfWork = unitOfWork;
        _hasher = hasher;
        _audit = audit;
        _clock = clock;
        _logger = logger;
    }

    // ---------------------------------------------------------------------
    // Users

    /// <summary>Ordered by user name, each with its role and the role's grants.</summary>
    public async Task<IReadOnlyList<User>> ListAsync(bool includeDisabled = true, CancellationToken ct = default)
    {
        // Loading the roles into the same scope links every user to its role.
        await _roles.ListAsync(ct);
        // The predicate keeps every account when includeDisabled is true, otherwise only enabled
        // ones.
        var users = await _users.FindAsync(u => includeDisabled || u.IsEnabled, ct);
        // Sorted in memory ignoring case, so 'alice' comes before 'Bob' rather than after it as an
        // ordinal sort would place it.
        return users.OrderBy(u => u.Username, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Loads the user together with its role, unlike the lookups in the password, unlock and token
    /// methods.
    /// </summary>
    public Task<User?> GetAsync(int userId, CancellationToken ct = default) => _users.GetWithRoleAsync(userId, ct);

    public async Task<Result<User>> CreateAsync(UserInput input, CancellationToken ct = default)
    {
        // Only a null input throws; every other problem below comes back as a Result.
        ArgumentNullException.ThrowIfNull(input);

        // A missing name becomes empty, so CheckUsername reports it as not given rather than
        // failing on null.
        var username = input.Username?.Trim() ?? string.Empty;
        // The ?? chain stops at the first problem: name checks come before the dashboard refresh
        // range.
        var problem = CheckUsername(username) ?? CheckPreferences(input);
        if (problem is not null)
        {
            return Result<User>.Failure(problem, ResultErrorKind.Validation);
        }
        // An update may omit the password, but a new account may not; null and empty both end
        // here.
        if (string.IsNullOrEmpty(input.Password))
        {
            return Result<User>.Failure("Set a first password for the new account.", ResultErrorKind.Validation);
        }
        if (CheckPassword(input.Password) is { } weak)
        {
            return Result<User>.Failure(weak, ResultErrorKind.Validation);
        }
        // A taken name gives Conflict rather than Validation; whether the lookup ignores case is
        // up to the repository.
        if (await _users.GetByUsernameAsync(username, ct) is not null)
        {
            return Result<User>.Conflict($"The user name '{username}' is already taken.");
        }
        // A RoleId that matches no role is reported as if no role had been chosen.
        var role = await _roles.GetWithPermissionsAsync(input.RoleId, ct);
        if (role is null)
        {
            return Result<User>.Failure("Choose a role.", ResultErrorKind.Validation);
        }

        var now = _clock.UtcNow;
        // Role is set beside RoleId so the returned user carries its role and grants without
        // another load.
        var user = new User
        {
            Username = username,
            RoleId = role.Id,
            Role = role,
            CreatedUtc = now,
        };
        // Must follow the Username assignment: a blank display name falls back to user.Username.
        ApplyProfile(user, input);
        SetPassword(user, input.Password, now);
        // Set separately because SetPassword does not touch this flag.
        user.MustChangePassword = input.MustChangePassword;

        await _users.AddAsync(user, ct);
        // Auditing follows the save, so nothing is recorded for an account that failed to store.
        await _unitOfWork.SaveChangesAsync(ct);

        // No before state for a creation; the after state is the snapshot, which leaves out hash,
        // salt and token fields.
        await _audit.RecordAsync(AuditAction.Create, $"Created the account '{user.Username}' with the role {role.Name}.",
            nameof(User), Id(user.Id), user.Username, null, Snapshot(user), ct: ct);
        _logger.LogInformation("Created user {Username} with role {Role}", user.Username, role.Name);
        return Result<User>.Success(user);
    }

    /// <summary>A null password keeps the current one; a new one ends the account's open sessions.</summary>
    public async Task<Result<User>> UpdateAsync(int userId, UserInput input, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        // The role is loaded too; IsSuperAdmin and the reuse of the current role below both read
        // user.Role.
        var user = await _users.GetWithRoleAsync(userId, ct);
        if (user is null)
        {
            return Result<User>.NotFound(nameof(User));
        }

        var username = input.Username?.Trim() ?? string.Empty;
        var problem = CheckUsername(username) ?? CheckPreferences(input);
        if (problem is not null)
        {
            return Result<User>.Failure(problem, ResultErrorKind.Validation);
        }
        // Ordinal comparison, so even a change of letter case, such as 'Admin' to 'admin', is
        // refused for the built-in account.
        if (user.IsBuiltIn && !string.Equals(username, user.Username, StringComparison.Ordinal))
        {
            return Result<User>.Failure("The built-in administrator keeps its name.", ResultErrorKind.Validation);
        }
        // Null keeps the current password and skips the policy; an empty string is not null, so it
        // goes through the policy check and, if accepted, replaces the password.
        if (input.Password is not null && CheckPassword(input.Password) is { } weak)
        {
            return Result<User>.Failure(weak, ResultErrorKind.Validation);
        }
        // Finding this same account under the name is allowed, so a save that keeps the name
        // passes.
        if (await _users.GetByUsernameAsync(username, ct) is { } other && other.Id != user.Id)
        {
            return Result<User>.Conflict($"The user name '{username}' is already taken.");
        }

        // The loaded role is reused when the id is unchanged, saving a lookup; otherwise the new
        // role is loaded with its grants.
        var role = user.Role is { } current && current.Id == input.RoleId
            ? current
            : await _roles.GetWithPermissionsAsync(input.RoleId, ct);
        if (role is null)
        {
            return Result<User>.Failure("Choose a role.", ResultErrorKind.Validation);
        }

        // Losing the super administrator role or being disabled both take the account out of the count.
        var staysSuperAdmin = input.IsEnabled && role.BuiltInKind == BuiltInRole.SuperAdmin;
        // Worked case: the only enabled super administrator is saved with IsEnabled false;
        // staysSuperAdmin is false, the count is 1, and the update is refused before any field
        // changes. An account that is not an enabled super administrator now skips the count.
        if (IsSuperAdmin(user) && !staysSuperAdmin && await _users.CountSuperAdminsAsync(ct) <= 1)
        {
            return Result<User>.Conflict(LastSuperAdmin);
        }

        // Taken before any field changes so the audit has the old values; wasEnabled is kept
        // because ApplyProfile overwrites IsEnabled.
        var before = Snapshot(user);
        var wasEnabled = user.IsEnabled;
        var now = _clock.UtcNow;
        user.Username = username;
        user.RoleId = role.Id;
        user.Role = role;
        ApplyProfile(user, input);
        user.MustChangePassword = input.MustChangePassword;
        user.UpdatedUtc = now;
        // Only a supplied password is rehashed; with null, hash, salt and PasswordChangedUtc stay
        // as stored.
        if (input.Password is not null)
        {
            SetPassword(user, input.Password, now);
        }

        _users.Update(user);
        await _unitOfWork.SaveChangesAsync(ct);

        // Sessions end only after the save, and only for a new password or a change from enabled
        // to disabled; re-enabling or saving an unchanged state keeps them. With both, the
        // password reason is the one passed.
        if (input.Password is not null || (wasEnabled && !user.IsEnabled))
        {
            await _users.RevokeSessionsAsync(user.Id, input.Password is not null ? "Password changed by an administrator" : "Account disabled", ct);
        }

        await _audit.RecordAsync(AuditAction.Update, $"Updated the account '{user.Username}'.",
            nameof(User), Id(user.Id), user.Username, before, Snapshot(user), ct: ct);
        return Result<User>.Success(user);
    }

    public async Task<Result> DeleteAsync(int userId, CancellationToken ct = default)
    {
        var user = await _users.GetWithRoleAsync(userId, ct);
        if (user is null)
        {
            return Result.NotFound(nameof(User));
        }
        // Checked before the super administrator rule, so the built-in account gets its own
        // message even when other super administrators exist.
        if (user.IsBuiltIn)
        {
            return Result.Conflict("The built-in administrator cannot be deleted. Disable it instead.");
        }
        // A disabled super administrator fails IsSuperAdmin and is deleted without the count being
        // read.
        if (IsSuperAdmin(user) && await _users.CountSuperAdminsAsync(ct) <= 1)
        {
            return Result.Conflict(LastSuperAdmin);
        }

        _users.Remove(user);
        await _unitOfWork.SaveChangesAsync(ct);

        // The snapshot is read from the removed entity still held in memory, as the before state
        // with no after state.
        await _audit.RecordAsync(AuditAction.Delete, $"Deleted the account '{user.Username}'.",
            nameof(User), Id(user.Id), user.Username, Snapshot(user), null, ct: ct);
        _logger.LogInformation("Deleted user {Username}", user.Username);
        return Result.Success();
    }

    /// <summary>Disabling also revokes the account's open sessions.</summary>
    public async Task<Result> SetEnabledAsync(int userId, bool enabled, CancellationToken ct = default)
    {
        var user = await _users.GetWithRoleAsync(userId, ct);
        if (user is null)
        {
            return Result.NotFound(nameof(User));
        }
        // Nothing to change: success without saving, revoking or auditing, so a repeated call
        // writes nothing.
        if (user.IsEnabled == enabled)
        {
            return Result.Success();
        }
        // Only disabling can empty the super administrator set; enabling never lowers the count.
        if (!enabled && IsSuperAdmin(user) && await _users.CountSuperAdminsAsync(ct) <= 1)
        {
            return Result.Conflict(LastSuperAdmin);
        }

        user.IsEnabled = enabled;
        user.UpdatedUtc = _clock.UtcNow;
        _users.Update(user);
        await _unitOfWork.SaveChangesAsync(ct);
        if (!enabled)
        {
            // Runs after the save, so sessions are not revoked for a disable that failed to store.
            await _users.RevokeSessionsAsync(user.Id, "Account disabled", ct);
        }

        await _audit.RecordAsync(AuditAction.Update,
            enabled ? $"Enabled the account '{user.Username}'." : $"Disabled the account '{user.Username}' and revoked its sessions.",
            nameof(User), Id(user.Id), user.Username, ct: ct);
        return Result.Success();
    }

    /// <summary>
    /// Sets the given password, or with none given (null or empty) a generated one that meets the
    /// policy; returns the password set, which the administrator passes on. The account must change
    /// it at its next sign-in, any lockout is lifted and its open sessions end.
    /// </summary>
    public async Task<Result<string>> ResetPasswordAsync(int userId, string? newPassword, CancellationToken ct = default)
    {
        // Loaded without its role, as this path has no super administrator check.
        var user = await _users.GetByIdAsync(userId, ct);
        if (user is null)
        {
            return Result<string>.NotFound(nameof(User));
        }

        // Empty is treated like null and gets a generated password; whitespace-only text is not
        // empty and goes to the policy as given.
        var password = string.IsNullOrEmpty(newPassword) ? GeneratePassword() : newPassword;
        // The generated password is checked as well, which refuses the reset if GeneratePassword
        // stopped after its last draw without a passing one.
        if (CheckPassword(password) is { } weak)
        {
            return Result<string>.Failure(weak, ResultErrorKind.Validation);
        }

        var now = _clock.UtcNow;
        SetPassword(user, password, now);
        user.MustChangePassword = true;
        // Clearing the failed count and lockout end, as UnlockAsync does, lifts any lockout along
        // with the new password.
        user.FailedLoginCount = 0;
        user.LockoutEndUtc = null;
        user.UpdatedUtc = now;
        _users.Update(user);
        await _unitOfWork.SaveChangesAsync(ct);
        // Follows the save, so open sessions end only once the new hash is stored.
        await _users.RevokeSessionsAsync(user.Id, "Password reset by an administrator", ct);

        await _audit.RecordAsync(AuditAction.ChangePassword, $"Reset the password of '{user.Username}'.",
            nameof(User), Id(user.Id), user.Username, ct: ct);
        // The plain password goes back to the caller only; the entity holds its hash and the audit
        // text leaves it out.
        return Result<string>.Success(password);
    }

    public async Task<Result> UnlockAsync(int userId, CancellationToken ct = default)
    {
        var user = await _users.GetByIdAsync(userId, ct);
        if (user is null)
        {
            return Result.NotFound(nameof(User));
        }

        // Runs even when the account is not locked; the fields are reset, saved and audited
        // regardless.
        user.FailedLoginCount = 0;
        user.LockoutEndUtc = null;
        user.UpdatedUtc = _clock.UtcNow;
        _users.Update(user);
        await _unitOfWork.SaveChangesAsync(ct);

        await _audit.RecordAsync(AuditAction.Update, $"Unlocked the account '{user.Username}'.",
            nameof(User), Id(user.Id), user.Username, ct: ct);
        return Result.Success();
    }

    // ---------------------------------------------------------------------
    // API tokens and sessions

    /// <summary>Replaces any token the account had; a null expiry never expires.</summary>
    public async Task<Result<string>> GenerateApiTokenAsync(int userId, DateTime? expiresUtc = null, CancellationToken ct = default)
    {
        var user = await _users.GetByIdAsync(userId, ct);
        if (user is null)
        {
            return Result<string>.NotFound(nameof(User));
        }

        var now = _clock.UtcNow;
        // A DateTime of unspecified kind is treated as local by ToUniversalTime, then compared
        // with the UTC clock; an expiry equal to now is refused.
        if (expiresUtc is { } expires && expires.ToUniversalTime() <= now)
        {
            return Result<string>.Failure("The expiry date must lie in the future.", ResultErrorKind.Validation);
        }

        // The raw token leaves this method once; only its hash is kept.
        var token = PasswordHasher.GenerateToken(ApiTokenBytes);
        // Overwrites any earlier hash, so the account holds at most one token hash at a time.
        user.ApiTokenHash = PasswordHasher.HashToken(token);
        user.ApiTokenCreatedUtc = now;
        // Stored in UTC with the same conversion as the check; null leaves the token without an
        // expiry.
        user.ApiTokenExpiresUtc = expiresUtc?.ToUniversalTime();
        user.UpdatedUtc = now;
        _users.Update(user);
        await _unitOfWork.SaveChangesAsync(ct);

        // The 'u' format writes the expiry in the universal sortable layout, independent of the
        // server's culture.
        await _audit.RecordAsync(AuditAction.Update,
            $"Issued an API token for '{user.Username}'" + (user.ApiTokenExpiresUtc is { } until
                ? $", valid until {until.ToString("u", CultureInfo.InvariantCulture)}."
                : " that does not expire."),
            nameof(User), Id(user.Id), user.Username, ct: ct);
        return Result<string>.Success(token);
    }

    public async Task<Result> RevokeApiTokenAsync(int userId, CancellationToken ct = default)
    {
        var user = await _users.GetByIdAsync(userId, ct);
        if (user is null)
        {
            return Result.NotFound(nameof(User));
        }
        // A null or empty hash both count as no token; the call then fails as validation and
        // writes nothing.
        if (string.IsNullOrEmpty(user.ApiTokenHash))
        {
            return Result.Failure($"{user.Username} has no API token.", ResultErrorKind.Validation);
        }

        // Creation and expiry times are cleared with the hash so no stale token metadata remains.
        user.ApiTokenHash = null;
        user.ApiTokenCreatedUtc = null;
        user.ApiTokenExpiresUtc = null;
        user.UpdatedUtc = _clock.UtcNow;
        _users.Update(user);
        await _unitOfWork.SaveChangesAsync(ct);

        await _audit.RecordAsync(AuditAction.Update, $"Revoked the API token of '{user.Username}'.",
            nameof(User), Id(user.Id), user.Username, ct: ct);
        return Result.Success();
    }

    public Task<IReadOnlyList<UserSession>> ListSessionsAsync(int userId, bool activeOnly = true, CancellationToken ct = default) =>
        _users.ListSessionsAsync(userId, activeOnly, ct);

    public async Task<Result<int>> RevokeSessionsAsync(int userId, string reason, CancellationToken ct = default)
    {
        var user = await _users.GetByIdAsync(userId, ct);
        if (user is null)
        {
            return Result<int>.NotFound(nameof(User));
        }

        // A blank reason gets a fixed text; the repository's count is audited and returned, even
        // when it is zero.
        var revoked = await _users.RevokeSessionsAsync(userId,
            string.IsNullOrWhiteSpace(reason) ? "Revoked by an administrator" : reason.Trim(), ct);
        await _audit.RecordAsync(AuditAction.Update, $"Revoked {revoked} session(s) of '{user.Username}'.",
            nameof(User), Id(user.Id), user.Username, ct: ct);
        return Result<int>.Success(revoked);
    }

    // ---------------------------------------------------------------------
    // Roles

    public async Task<IReadOnlyList<Role>> ListRolesAsync(CancellationToken ct = default)
    {
        var roles = await _roles.ListAsync(ct);
        // Ascending Rank, then name ignoring case within the same rank.
        return roles.OrderBy(r => r.Rank).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public Task<Role?> GetRoleAsync(int roleId, CancellationToken ct = default) => _roles.GetWithPermissionsAsync(roleId, ct);

    public async Task<Result<Role>> CreateRoleAsync(string name, string? description, IReadOnlyList<Permission> permissions,
        CancellationToken ct = default)
    {
        // A null name becomes empty and is refused by CheckRoleName.
        var trimmed = name?.Trim() ?? string.Empty;
        if (CheckRoleName(trimmed) is { } problem)
        {
            return Result<Role>.Failure(problem, ResultErrorKind.Validation);
        }
        // Passing 0 as the excluded id lets every existing role count as a clash.
        if (await RoleNameTakenAsync(trimmed, 0, ct))
        {
            return Result<Role>.Conflict($"A role named '{trimmed}' already exists.");
        }

        var role = new Role
        {
            Name = trimmed,
            Description = Blank(description),
            Rank = NewRoleRank,
            CreatedUtc = _clock.UtcNow,
        };
        // Repeated permissions collapse to one grant each; a null list gives a role with no
        // permissions.
        foreach (var permission in (permissions ?? []).Distinct())
        {
            role.Permissions.Add(new RolePermission { Permission = permission });
        }

        await _roles.AddAsync(role, ct);
        await _unitOfWork.SaveChangesAsync(ct);

        await _audit.RecordAsync(AuditAction.Create, $"Created the role '{role.Name}' with {role.Permissions.Count} permission(s).",
            nameof(Role), Id(role.Id), role.Name, null, RoleSnapshot(role), ct: ct);
        return Result<Role>.Success(role);
    }

    /// <summary>The permission list replaces the grants; a built-in role keeps its name.</summary>
    public async Task<Result<Role>> UpdateRoleAsync(int roleId, string name, string? description, IReadOnlyList<Permission> permissions,
        CancellationToken ct = default)
    {
        var role = await _roles.GetWithPermissionsAsync(roleId, ct);
        if (role is null)
        {
            return Result<Role>.NotFound(nameof(Role));
        }

        var trimmed = name?.Trim() ?? string.Empty;
        if (CheckRoleName(trimmed) is { } problem)
        {
            return Result<Role>.Failure(problem, ResultErrorKind.Validation);
        }
        // Ordinal, so a built-in role cannot change even the case of its name.
        if (role.IsBuiltIn && !string.Equals(trimmed, role.Name, StringComparison.Ordinal))
        {
            return Result<Role>.Failure("A built-in role keeps its name.", ResultErrorKind.Validation);
        }
        // The role's own id is excluded, so keeping the name, or changing only its case on a
        // custom role, passes.
        if (await RoleNameTakenAsync(trimmed, role.Id, ct))
        {
            return Result<Role>.Conflict($"A role named '{trimmed}' already exists.");
        }

        var before = RoleSnapshot(role);
        role.Name = trimmed;
        role.Description = Blank(description);
        role.UpdatedUtc = _clock.UtcNow;

        // Grants are changed one by one, so a kept permission keeps its row.
        var wanted = (permissions ?? []).ToHashSet();
        // ToList copies the grants to drop first, so role.Permissions is not changed while it is
        // being enumerated.
        foreach (var grant in role.Permissions.Where(g => !wanted.Contains(g.Permission)).ToList())
        {
            role.Permissions.Remove(grant);
        }
        // Only permissions with no grant yet are added, in enum order. Worked case: grants {A, B}
        // and list {B, C} remove A, keep B's row and add C.
        foreach (var permission in wanted.Where(p => role.Permissions.All(g => g.Permission != p)).Order())
        {
            role.Permissions.Add(new RolePermission { RoleId = role.Id, Permission = permission });
        }

        await _unitOfWork.SaveChangesAsync(ct);

        await _audit.RecordAsync(AuditAction.Update, $"Updated the role '{role.Name}' ({role.Permissions.Count} permission(s)).",
            nameof(Role), Id(role.Id), role.Name, before, RoleSnapshot(role), ct: ct);
        return Result<Role>.Success(role);
    }

    public async Task<Result> DeleteRoleAsync(int roleId, CancellationToken ct = default)
    {
        var role = await _roles.GetWithPermissionsAsync(roleId, ct);
        if (role is null)
        {
            return Result.NotFound(nameof(Role));
        }
        if (role.IsBuiltIn)
        {
            return Result.Conflict("A built-in role cannot be deleted.");
        }

        // Counts every holder, disabled accounts included, since the predicate checks only RoleId.
        var holders = (await _users.FindAsync(u => u.RoleId == roleId, ct)).Count;
        if (holders > 0)
        {
            return Result.Conflict($"{holders} account(s) hold this role. Give them another role first.");
        }

        _roles.Remove(role);
        await _unitOfWork.SaveChangesAsync(ct);

        await _audit.RecordAsync(AuditAction.Delete, $"Deleted the role '{role.Name}'.",
            nameof(Role), Id(role.Id), role.Name, RoleSnapshot(role), null, ct: ct);
        return Result.Success();
    }

    // ---------------------------------------------------------------------
    // Helpers

    private static string? CheckUsername(string username)
    {
        if (username.Length == 0)
        {
            return "Give the account a user name.";
        }
        // Any whitespace is refused, tabs and line breaks as well as spaces; leading and trailing
        // ones were trimmed before.
        if (username.Any(char.IsWhiteSpace))
        {
            return "The user name cannot contain spaces.";
        }
        // The length check comes last, so a 70-character name containing a space reports the
        // space.
        return username.Length > MaxUsernameLength ? $"A user name can be at most {MaxUsernameLength} characters." : null;
    }

    /// <summary>The limits <see cref="UserInput"/> declares, for callers that did not validate it.</summary>
    private static string? CheckPreferences(UserInput input)
    {
        // Inclusive range: 4 and 601 fail, 5 and 600 pass.
        return input.DashboardRefreshSeconds is < 5 or > 600
            ? "The dashboard refresh must be between 5 and 600 seconds."
            : null;
    }

    private string? CheckPassword(string password)
    {
        // Checked before ValidatePolicy, so an over-long password gets only this message.
        if (password.Length > 512)
        {
            return "A password can be at most 512 characters.";
        }
        var problems = _hasher.ValidatePolicy(password);
        // All policy problems are joined into one message, separated by spaces.
        return problems.Count > 0 ? string.Join(" ", problems) : null;
    }

    private static string? CheckRoleName(string name)
    {
        if (name.Length == 0)
        {
            return "Give the role a name.";
        }
        return name.Length > MaxRoleNameLength ? $"A role name can be at most {MaxRoleNameLength} characters." : null;
    }

    private async Task<bool> RoleNameTakenAsync(string name, int exceptId, CancellationToken ct)
    {
        // Both sides are lowered so names differing only in case clash, e.g. 'Operators' and
        // 'operators'.
        var lowered = name.ToLower();
        return await _roles.AnyAsync(r => r.Id != exceptId && r.Name.ToLower() == lowered, ct);
    }

    private static void ApplyProfile(User user, UserInput input)
    {
        // A blank display name falls back to the user name already set on the entity.
        user.DisplayName = string.IsNullOrWhiteSpace(input.DisplayName) ? user.Username : input.DisplayName.Trim();
        user.Email = Blank(input.Email);
        user.IsEnabled = input.IsEnabled;
        // Blank time zone and theme get 'UTC' and 'system'; other text is stored trimmed without
        // being checked against known values.
        user.TimeZoneId = string.IsNullOrWhiteSpace(input.TimeZoneId) ? "UTC" : input.TimeZoneId.Trim();
        user.Theme = string.IsNullOrWhiteSpace(input.Theme) ? "system" : input.Theme.Trim();
        user.DashboardRefreshSeconds = input.DashboardRefreshSeconds;
    }

    private void SetPassword(User user, string password, DateTime now)
    {
        // Algorithm and iteration count are stored with hash and salt, so each account records how
        // its own hash was made.
        var (hash, salt, algorithm, iterations) = _hasher.Hash(password);
        user.PasswordHash = hash;
        user.PasswordSalt = salt;
        user.PasswordAlgorithm = algorithm;
        user.PasswordIterations = iterations;
        user.PasswordChangedUtc = now;
    }

    /// <summary>A random password that the policy accepts (16 URL-safe characters; drawn again on the rare miss).</summary>
    private string GeneratePassword()
    {
        string password;
        var attempts = 0;
        // At most 100 draws: attempts counts failed ones, and the loop ends on the first password
        // the policy accepts or after the hundredth failure, returning the last draw either way.
        do
        {
            password = PasswordHasher.GenerateToken(GeneratedPasswordBytes);
        }
        while (_hasher.ValidatePolicy(password).Count > 0 && ++attempts < 100);
        return password;
    }

    /// <summary>
    /// A disabled account never counts, so the last-super-administrator checks skip it; with Role
    /// not loaded the result is false.
    /// </summary>
    private static bool IsSuperAdmin(User user) => user.IsEnabled && user.Role?.BuiltInKind == BuiltInRole.SuperAdmin;

    /// <summary>
    /// Whitespace-only text becomes null; anything else is stored trimmed.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Culture-independent text for the audit record's entity id.
    /// </summary>
    private static string Id(int id) => id.ToString(CultureInfo.InvariantCulture);

    /// <summary>What the audit trail keeps of an account: never a hash.</summary>
    private static object Snapshot(User user) => new
    {
        user.Username,
        user.DisplayName,
        user.Email,
        user.RoleId,
        user.IsEnabled,
        user.MustChangePassword,
        user.TimeZoneId,
        user.Theme,
        user.DashboardRefreshSeconds,
    };

    /// <summary>
    /// Permission names are sorted ordinally so snapshots of the same grants read alike whatever
    /// order the rows came in.
    /// </summary>
    private static object RoleSnapshot(Role role) => new
    {
        role.Name,
        role.Description,
        role.Rank,
        Permissions = role.Permissions.Select(p => p.Permission.ToString()).Order(StringComparer.Ordinal).ToList(),
    };
}
