using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Infrastructure.Security;

namespace NetMon.Services.Security;

/// <summary>
/// Handles signing in, session validation, API-token validation and password changes.
/// Every failed attempt is audited, and an account is locked once it has failed too often.
/// </summary>
public sealed class AuthenticationService : IAuthenticationService
{
    /// <summary>Settings key for the sign-in session length, in minutes.</summary>
    public const string SessionMinutesKey = "Security.SessionMinutes";
    /// <summary>Settings key for the number of failed attempts allowed before lockout.</summary>
    public const string MaxFailedLoginsKey = "Security.MaxFailedLogins";
    /// <summary>Settings key for how long an account stays locked, in minutes.</summary>
    public const string LockoutMinutesKey = "Security.LockoutMinutes";

    private const int DefaultSessionMinutes = 8 * 60;
    private const int DefaultMaxFailedLogins = 5;
    private const int DefaultLockoutMinutes = 15;
    private const int SessionTokenBytes = 32;
    private const int UserAgentMaxLength = 512;

    /// <summary>Deliberately vague, so an attacker cannot tell the difference between a wrong user name and a wrong password.</summary>
    private const string SignInFailed = "Invalid username or password.";
    private const string SessionInvalid = "Your session is no longer valid. Sign in again.";
    private const string TokenInvalid = "The API token is not valid.";

    private readonly IUserRepository _users;
    private readonly IRoleRepository _roles;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IPasswordHasher _hasher;
    private readonly IAuditService _audit;
    private readonly ISettingsProvider _settings;
    private readonly IClock _clock;
    private readonly ILogger<AuthenticationService> _logger;

    public AuthenticationService(
        IUserRepository users,
        IRoleRepository roles,
        IUnitOfWork unitOfWork,
        IPasswordHasher hasher,
        IAuditService audit,
        ISettingsProvider settings,
        IClock clock,
        ILogger<AuthenticationService> logger)
    {
        _users = users;
        _roles = roles;
        _unitOfWork = unitOfWork;
        _hasher = hasher;
        _audit = audit;
        _settings = settings;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>How long a freshly issued session lasts.</summary>
    private TimeSpan SessionLifetime
        => TimeSpan.FromMinutes(Math.Clamp(_settings.GetInt(SessionMinutesKey, DefaultSessionMinutes), 5, 43200));

    /// <inheritdoc />
    public async Task<Result<AuthenticationResult>> SignInAsync(
        string username, string password, string ipAddress, string userAgent, CancellationToken ct = default)
    {
        // The trimmed name is used both for the lookup and in the audit trail, so surrounding
        // spaces do not create a distinct account name.
        var name = string.IsNullOrWhiteSpace(username) ? string.Empty : username.Trim();
        if (name.Length == 0 || string.IsNullOrEmpty(password))
        {
            await _audit.RecordAsync(AuditAction.LoginFailed, "Sign-in attempted without a user name or password.",
                nameof(User), null, name, null, null, false, ct);
            return Result<AuthenticationResult>.Forbidden(SignInFailed);
        }

        var user = await _users.GetByUsernameAsync(name, ct);
        if (user is null)
        {
            // The same answer as a wrong password, so the audit trail is the only place
            // that remembers the name was not real.
            await _audit.RecordAsync(AuditAction.LoginFailed, $"Sign-in failed: no account named '{name}'.",
                nameof(User), null, name, null, null, false, ct);
            return Result<AuthenticationResult>.Forbidden(SignInFailed);
        }

        var now = _clock.UtcNow;

        // This check runs before the password is verified, so even the correct password is refused
        // until the lockout ends. The failure count is not cleared when the lock expires, only by
        // a successful sign-in or a password change.
        if (user.LockoutEndUtc is { } lockoutEnd && lockoutEnd > now)
        {
            await _audit.RecordAsync(AuditAction.LoginFailed,
                $"Sign-in refused for '{user.Username}': the account is locked until {lockoutEnd:u}.",
                nameof(User), user.Id.ToString(), user.Username, null, null, false, ct);
            return Result<AuthenticationResult>.Forbidden(SignInFailed);
        }

        if (!user.IsEnabled)
        {
            await _audit.RecordAsync(AuditAction.LoginFailed,
                $"Sign-in refused for '{user.Username}': the account is disabled.",
                nameof(User), user.Id.ToString(), user.Username, null, null, false, ct);
            return Result<AuthenticationResult>.Forbidden(SignInFailed);
        }

        // Only a wrong password counts toward lockout. Unknown names, locked accounts and disabled
        // accounts return the same message but leave the counters alone.
        if (!_hasher.Verify(password, user.PasswordHash, user.PasswordSalt, user.PasswordAlgorithm,
                user.PasswordIterations))
        {
            await RecordFailedAttemptAsync(user, ipAddress, now, ct);
            return Result<AuthenticationResult>.Forbidden(SignInFailed);
        }

        // The password was right, so sign the account in at once.
        if (_hasher.NeedsRehash(user.PasswordAlgorithm, user.PasswordIterations))
        {
            // The stored hash was made with weaker parameters. Rehash on the way in so it
            // upgrades itself; the password itself never has to be asked for again.
            var (hash, salt, algorithm, iterations) = _hasher.Hash(password);
            user.PasswordHash = hash;
            user.PasswordSalt = salt;
            user.PasswordAlgorithm = algorithm;
            user.PasswordIterations = iterations;
            _logger.LogInformation("Rehashed the password of {Username} with the current parameters", user.Username);
        }

        // A successful sign-in clears both the count and any expired lockout, so failures must be
        // consecutive to lock the account.
        user.FailedLoginCount = 0;
        user.LockoutEndUtc = null;
        user.LastLoginUtc = now;
        user.LastLoginIp = ipAddress;
        user.LoginCount++;

        // Only the hash of the token is stored. The raw value leaves this method once, in the
        // result, and cannot be recovered from the database later.
        var token = PasswordHasher.GenerateToken(SessionTokenBytes);
        var session = new UserSession
        {
            TokenHash = PasswordHasher.HashToken(token),
            UserId = user.Id,
            CreatedUtc = now,
            LastActivityUtc = now,
            ExpiresUtc = now + SessionLifetime,
            IpAddress = ipAddress,
            UserAgent = Truncate(userAgent, UserAgentMaxLength),
        };

        // The new session and the updated user are saved in one call, so the rehash, counters and
        // session persist together or not at all.
        await _users.AddSessionAsync(session, ct);
        _users.Update(user);
        await _unitOfWork.SaveChangesAsync(ct);

        // The audit entry and principal are produced only after the save succeeds, so a failed
        // save never records a sign-in.
        var principal = await BuildPrincipalAsync(user, ct);
        await _audit.RecordAsync(AuditAction.Login,
            $"{user.Username} signed in from {ipAddress ?? "an unrecorded address"}.",
            nameof(User), user.Id.ToString(), user.Username, null, null, true, ct);
        _logger.LogInformation("User {Username} signed in from {IpAddress}", user.Username, ipAddress);

        return Result<AuthenticationResult>.Success(
            new AuthenticationResult(principal, token, session.ExpiresUtc, user.MustChangePassword));
    }

    /// <inheritdoc />
    public async Task<Result> SignOutAsync(string sessionToken, CancellationToken ct = default)
    {
        // Signing out is idempotent. An empty, unknown or already revoked token still reports
        // success and writes no audit entry.
        if (string.IsNullOrWhiteSpace(sessionToken))
        {
            return Result.Success();
        }

        // Sessions are looked up by the hash of the presented token, matching how they were stored
        // at sign-in.
        var session = await _users.GetSessionAsync(PasswordHasher.HashToken(sessionToken), ct);
        if (session is null || session.IsRevoked)
        {
            return Result.Success();
        }

        session.IsRevoked = true;
        session.RevokedUtc = _clock.UtcNow;
        session.RevokedReason = "Signed out";
        await _unitOfWork.SaveChangesAsync(ct);

        await _audit.RecordAsync(AuditAction.Logout,
            $"{session.User?.Username ?? "A user"} signed out.",
            nameof(User), session.UserId.ToString(), session.User?.Username, null, null, true, ct);
        return Result.Success();
    }

    /// <inheritdoc />
    public async Task<Result<AuthenticatedUser>> ValidateSessionAsync(string sessionToken, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(sessionToken))
        {
            return Result<AuthenticatedUser>.Forbidden(SessionInvalid);
        }

        var session = await _users.GetSessionAsync(PasswordHasher.HashToken(sessionToken), ct);
        var now = _clock.UtcNow;
        if (session is null || session.IsRevoked || session.ExpiresUtc <= now)
        {
            return Result<AuthenticatedUser>.Forbidden(SessionInvalid);
        }

        // Falls back to loading the user with its role when the session did not bring the user
        // along.
        var user = session.User ?? await _users.GetWithRoleAsync(session.UserId, ct);
        if (user is null || !user.IsEnabled)
        {
            // The account was disabled (or deleted) after this session was issued. Cut it
            // off rather than letting the old token keep working.
            await _users.RevokeSessionsAsync(session.UserId, "Account is no longer active", ct);
            return Result<AuthenticatedUser>.Forbidden(SessionInvalid);
        }

        // Sliding expiry: once half the lifetime has gone, push the expiry back out.
        // Written at most once per half-lifetime, so an idle refresh does not punish the database.
        var lifetime = SessionLifetime;
        // With the default 480-minute lifetime, a session is extended only once fewer than 240
        // minutes remain. It is then pushed to now plus 480, so most validations never write to
        // the database.
        if (session.ExpiresUtc - now < lifetime / 2)
        {
            session.LastActivityUtc = now;
            session.ExpiresUtc = now + lifetime;
            await _unitOfWork.SaveChangesAsync(ct);
        }

        return Result<AuthenticatedUser>.Success(await BuildPrincipalAsync(user, ct));
    }

    /// <inheritdoc />
    public async Task<Result> ChangePasswordAsync(int userId, string currentPassword, string newPassword,
        CancellationToken ct = default)
    {
        var user = await _users.GetByIdAsync(userId, ct);
        if (user is null)
        {
            return Result.NotFound(nameof(User));
        }

        if (!_hasher.Verify(currentPassword, user.PasswordHash, user.PasswordSalt, user.PasswordAlgorithm,
                user.PasswordIterations))
        {
            await _audit.RecordAsync(AuditAction.ChangePassword,
                $"Password change refused for '{user.Username}': the current password was wrong.",
                nameof(User), user.Id.ToString(), user.Username, null, null, false, ct);
            return Result.Failure("The current password is not correct.", ResultErrorKind.Validation);
        }

        var policy = _hasher.ValidatePolicy(newPassword);
        if (policy.Count > 0)
        {
            return Result.Failure(string.Join(" ", policy), ResultErrorKind.Validation);
        }

        // The policy is checked before this comparison. A reused password that also breaks the
        // policy therefore reports the policy errors instead.
        if (string.Equals(currentPassword, newPassword, StringComparison.Ordinal))
        {
            return Result.Failure("The new password must be different from the current one.", ResultErrorKind.Validation);
        }

        var (hash, salt, algorithm, iterations) = _hasher.Hash(newPassword);
        var now = _clock.UtcNow;
        user.PasswordHash = hash;
        user.PasswordSalt = salt;
        user.PasswordAlgorithm = algorithm;
        user.PasswordIterations = iterations;
        user.PasswordChangedUtc = now;
        user.MustChangePassword = false;
        user.FailedLoginCount = 0;
        user.LockoutEndUtc = null;
        _users.Update(user);
        // The new hash is saved before the sessions are revoked. If revocation fails, the password
        // has still changed.
        await _unitOfWork.SaveChangesAsync(ct);

        // Changing the password retires every session, so a stolen one cannot outlive a reset.
        await _users.RevokeSessionsAsync(user.Id, "Password changed", ct);

        await _audit.RecordAsync(AuditAction.ChangePassword, $"{user.Username} changed their password.",
            nameof(User), user.Id.ToString(), user.Username, null, null, true, ct);
        _logger.LogInformation("User {Username} changed their password", user.Username);

        return Result.Success();
    }

    /// <inheritdoc />
    public async Task<Result<AuthenticatedUser>> ValidateApiTokenAsync(string token, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return Result<AuthenticatedUser>.Forbidden(TokenInvalid);
        }

        // API tokens are trimmed before hashing, while session tokens are hashed exactly as given.
        var user = await _users.GetByApiTokenHashAsync(PasswordHasher.HashToken(token.Trim()), ct);
        if (user is null || !user.IsEnabled)
        {
            return Result<AuthenticatedUser>.Forbidden(TokenInvalid);
        }

        // A null expiry means the API token does not expire.
        if (user.ApiTokenExpiresUtc is { } expires && expires <= _clock.UtcNow)
        {
            return Result<AuthenticatedUser>.Forbidden("The API token has expired.");
        }

        return Result<AuthenticatedUser>.Success(await BuildPrincipalAsync(user, ct));
    }

    /// <summary>Counts one more failure and locks the account once the limit is reached.</summary>
    private async Task RecordFailedAttemptAsync(User user, string ipAddress, DateTime now, CancellationToken ct)
    {
        // The floor of 1 means a setting of zero or below locks the account on the first wrong
        // password instead of never. With the default of 5, the fifth consecutive failure sets the
        // lockout.
        var maxFailures = Math.Max(1, _settings.GetInt(MaxFailedLoginsKey, DefaultMaxFailedLogins));

        user.FailedLoginCount++;
        string reason;
        if (user.FailedLoginCount >= maxFailures)
        {
            // With the default of 15, a failure at 10:00 UTC locks the account until 10:15 UTC.
            // Further failed attempts are refused by the lockout check without reaching here.
            var minutes = Math.Max(1, _settings.GetInt(LockoutMinutesKey, DefaultLockoutMinutes));
            user.LockoutEndUtc = now.AddMinutes(minutes);
            reason = $"Sign-in failed for '{user.Username}': wrong password, account locked until {user.LockoutEndUtc:u} after {user.FailedLoginCount} attempts.";
            _logger.LogWarning(
                "Locked {Username} until {LockoutEndUtc} after {FailedCount} failed sign-in attempts from {IpAddress}",
                user.Username, user.LockoutEndUtc, user.FailedLoginCount, ipAddress);
        }
        else
        {
            reason = $"Sign-in failed for '{user.Username}': wrong password ({user.FailedLoginCount} of {maxFailures} attempts).";
        }

        _users.Update(user);
        await _unitOfWork.SaveChangesAsync(ct);

        await _audit.RecordAsync(AuditAction.LoginFailed, reason,
            nameof(User), user.Id.ToString(), user.Username, null, null, false, ct);
    }

    /// <summary>Loads a user's role and permissions into an <see cref="AuthenticatedUser"/>.</summary>
    private async Task<AuthenticatedUser> BuildPrincipalAsync(User user, CancellationToken ct)
    {
        // A user with no resolvable role gets the name "Unassigned" and an empty permission set.
        var role = user.Role ?? await _roles.GetWithPermissionsAsync(user.RoleId, ct);

        // The built-in SuperAdmin role (the one /setup gives the first administrator) receives every
        // defined permission regardless of what is stored for it, and the super-admin flag. A
        // permission added to the enum is granted to super administrators automatically.
        var builtIn = role?.BuiltInKind == BuiltInRole.SuperAdmin;
        var permissions = builtIn
            ? Enum.GetValues<Permission>().ToHashSet()
            : (role?.Permissions.Select(p => p.Permission).ToHashSet() ?? new HashSet<Permission>());

        return new AuthenticatedUser(
            user.Id, user.Username, user.DisplayName, user.Email,
            user.RoleId, role?.Name ?? "Unassigned", permissions, builtIn, user.MustChangePassword);
    }

    private static string? Truncate(string? value, int maxLength)
    {
        if (value is null || value.Length <= maxLength)
        {
            return value;
        }
        // Keeps the first 512 characters. A 600-character user agent is stored as its first 512,
        // and null passes through unchanged.
        return value.Substring(0, maxLength);
    }
}
