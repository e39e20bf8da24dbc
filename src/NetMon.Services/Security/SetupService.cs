/*
 * Runs the one-time first-run setup and reports how far it has got, keeping that progress in
 * settings keys. CompleteAsync validates the request in a fixed order, finds or creates the
 * administrator account and saves it through the unit of work. It then revokes that account's
 * sessions, writes the authorisation and completion settings, and records an audit entry.
 * GetStateAsync combines those settings with a count of super-admins read from the user
 * repository.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Security;

/// <summary>First-run setup: records the acceptance of authorisation to monitor and creates the first administrator.</summary>
public sealed class SetupService : ISetupService
{
    /// <summary>
    /// Settings keys read by GetStateAsync and written by CompleteAsync; CompletedKey gates
    /// CompleteAsync and is written last.
    /// </summary>
    public const string CompletedKey = "Setup.Completed";
    public const string CompletedUtcKey = "Setup.CompletedUtc";
    public const string AuthorizedByKey = "Setup.AuthorizedBy";
    public const string AuthorizedOrganisationKey = "Setup.AuthorizedOrganisation";
    public const string AuthorizationAcceptedUtcKey = "Setup.AuthorizationAcceptedUtc";
    /// <summary>
    /// Authorisation flag kept under a separate key from the Setup ones; CompleteAsync sets it to
    /// "true" and GetStateAsync reads it.
    /// </summary>
    private const string AuthorizationFlagKey = "General.AuthorizationAccepted";

    private readonly IUserRepository _users;
    private readonly IRoleRepository _roles;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IPasswordHasher _hasher;
    private readonly ISettingsProvider _settings;
    private readonly IAuditService _audit;
    private readonly IClock _clock;
    private readonly ILogger<SetupService> _logger;

    public SetupService(IUserRepository users, IRoleRepository roles, IUnitOfWork unitOfWork, IPasswordHasher hasher,
        ISettingsProvider settings, IAuditService audit, IClock clock, ILogger<SetupService> logger)
    {
        _users = users;
        _roles = roles;
        _unitOfWork = unitOfWork;
        _hasher = hasher;
        _settings = settings;
        _audit = audit;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Reads only the completion flag synchronously and wraps it in a completed task.
    /// </summary>
    public Task<bool> IsSetupCompleteAsync(CancellationToken ct = default)
        => Task.FromResult(_settings.GetBool(CompletedKey, defaultValue: false));

    public async Task<SetupState> GetStateAsync(CancellationToken ct = default)
    {
        // Whether an administrator exists comes from the user store, not settings, so the state
        // can report one even while the completion flag is false.
        var superAdmins = await _users.CountSuperAdminsAsync(ct);
        var complete = _settings.GetBool(CompletedKey, defaultValue: false);
        var authorized = _settings.GetBool(AuthorizationFlagKey, defaultValue: false);
        // A missing or unparsable timestamp becomes null rather than failing.
        var completedUtc = ParseUtc(_settings.GetString(CompletedUtcKey));
        var authorizedBy = _settings.GetString(AuthorizedByKey);
        var organisation = _settings.GetString(AuthorizedOrganisationKey);

        return new SetupState(complete, superAdmins > 0, authorized, completedUtc, authorizedBy, organisation);
    }

    public async Task<Result> CompleteAsync(SetupRequest request, CancellationToken ct = default)
    {
        // Checked before any validation, so once setup is complete every request gets a conflict,
        // valid or not.
        if (_settings.GetBool(CompletedKey, defaultValue: false))
        {
            return Result.Conflict("Setup has already been completed. Sign in and use the Users page instead.");
        }

        if (!request.AuthorizationAccepted)
        {
            return Result.Failure("Confirm that you are authorised to monitor this network before continuing.");
        }

        // A null name is treated as empty, and a whitespace-only name fails after trimming.
        var acceptedBy = (request.AuthorizedBy ?? string.Empty).Trim();
        if (acceptedBy.Length == 0)
        {
            return Result.Failure("The name of the person accepting the authorisation is required.");
        }

        var username = (request.Username ?? string.Empty).Trim();
        if (username.Length == 0)
        {
            return Result.Failure("An administrator user name is required.");
        }

        // Runs after trimming, so only whitespace inside the name is rejected, e.g. "net admin".
        if (username.Any(char.IsWhiteSpace))
        {
            return Result.Failure("The user name cannot contain spaces.");
        }

        // All policy messages are joined into one, and the password is hashed only after the
        // policy passes.
        var policyProblems = _hasher.ValidatePolicy(request.Password);
        if (policyProblems.Count > 0)
        {
            return Result.Failure(string.Join(" ", policyProblems));
        }

        // Looked up before any user is touched, so a missing seed fails without writing anything.
        var superAdmin = await _roles.GetBuiltInAsync(BuiltInRole.SuperAdmin, ct);
        if (superAdmin is null)
        {
            return Result.Failure("The built-in roles are missing. Restart NetMon so the database can be seeded, then run setup again.",
                ResultErrorKind.Server);
        }

        // Reuse an account with the same user name, else the seeded built-in administrator (keeping its identity,
        // so existing references stay valid); otherwise start a fresh one.
        var administrator = await _users.GetByUsernameAsync(username, ct)
                            ?? await _users.FirstOrDefaultAsync(u => u.IsBuiltIn, ct);

        // Decided before the ??= below, so it records whether either lookup found an account; it
        // selects Add or Update and the audit wording.
        var isNewAccount = administrator is null;
        administrator ??= new User();

        // One timestamp serves the password change and both settings timestamps, so they match
        // exactly.
        var now = _clock.UtcNow;
        var (hash, salt, algorithm, iterations) = _hasher.Hash(request.Password);

        // Every field is overwritten, so a reused account that was disabled, locked out or flagged
        // for a password change becomes an enabled built-in super-admin.
        administrator.Username = username;
        administrator.DisplayName = string.IsNullOrWhiteSpace(request.DisplayName) ? username : request.DisplayName.Trim();
        administrator.Email = string.IsNullOrWhiteSpace(request.Email) ? null : request.Email.Trim();
        administrator.PasswordHash = hash;
        administrator.PasswordSalt = salt;
        administrator.PasswordAlgorithm = algorithm;
        administrator.PasswordIterations = iterations;
        administrator.PasswordChangedUtc = now;
        administrator.MustChangePassword = false;
        administrator.IsEnabled = true;
        administrator.IsBuiltIn = true;
        administrator.RoleId = superAdmin.Id;
        administrator.Role = superAdmin;
        administrator.FailedLoginCount = 0;
        administrator.LockoutEndUtc = null;

        if (isNewAccount)
        {
            await _users.AddAsync(administrator, ct);
        }
        else
        {
            _users.Update(administrator);
        }

        // The account is saved before sessions are revoked and before setup is marked complete.
        await _unitOfWork.SaveChangesAsync(ct);

        // Ends any sessions of a reused account that were started under its old password.
        await _users.RevokeSessionsAsync(administrator.Id, "Setup completed", ct);

        var organisation = string.IsNullOrWhiteSpace(request.AuthorizedOrganisation)
            ? null
            : request.AuthorizedOrganisation.Trim();
        // Written in round-trip format, which ParseUtc reads back with RoundtripKind.
        var timestamp = now.ToString("O", CultureInfo.InvariantCulture);

        // Completion is written last, so if an earlier write fails the flag stays false and setup
        // can run again, reusing the account by user name.
        await _settings.SetAsync(AuthorizedByKey, acceptedBy, ct);
        await _settings.SetAsync(AuthorizedOrganisationKey, organisation, ct);
        await _settings.SetAsync(AuthorizationAcceptedUtcKey, timestamp, ct);
        await _settings.SetAsync(AuthorizationFlagKey, "true", ct);
        await _settings.SetAsync(CompletedUtcKey, timestamp, ct);
        await _settings.SetAsync(CompletedKey, "true", ct);

        // The suffix is empty when no organisation was given, so the text reads "accepted by X" or
        // "accepted by X for Y".
        var forOrganisation = organisation is null ? string.Empty : $" for {organisation}";
        await _audit.RecordAsync(AuditAction.AuthorizationAccepted,
            $"Monitoring authorisation accepted by {acceptedBy}{forOrganisation}; administrator account '{username}' was {(isNewAccount ? "created" : "updated")}.",
            "Setup", administrator.Id.ToString(), username, ct: ct);

        _logger.LogInformation("First-run setup completed by {AcceptedBy}{ForOrganisation}; administrator {Username} is ready",
            acceptedBy, forOrganisation, username);

        return Result.Success();
    }

    /// <summary>
    /// A null value fails TryParse and yields null, and RoundtripKind keeps the UTC kind of a value
    /// ending in "Z".
    /// </summary>
    private static DateTime? ParseUtc(string? value)
        => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : null;
}
