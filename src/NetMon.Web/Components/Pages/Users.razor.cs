/*
 * Code behind the Blazor admin page for sign-in accounts and roles. It drives dialogs that create,
 * edit, disable, unlock and delete accounts, reset passwords, issue and revoke API tokens, revoke
 * sessions, and edit each role's permission set. Each action copies the values it needs from
 * fields into locals, then calls IUserService through InScopeAsync, ActAsync or LoadAsync. After a
 * successful change it calls RefreshAsync to reread the lists. Each dialog has its own open flag
 * and error string. The dialogs bind to a UserForm or a copied Role, so the listed User and Role
 * objects are not edited in place.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Components.Pages;

/// <summary>
/// Administers the people who may sign in and what each may do.
///
/// A <see cref="Role"/> is a named set of <see cref="Permission"/> flags, so
/// together the two pages below are the whole of the application's
/// authorisation model: nothing is checked against a role name anywhere else.
/// </summary>
[Authorize(Policy = "UserView")]
[Route("/users")]
public partial class Users
{
    /// <summary>Every permission, for the count under the role editor's heading.</summary>
    private static readonly Permission[] AllPermissions = Enum.GetValues<Permission>();

    /// <summary>The permissions grouped as the role editor presents them.</summary>
    private static readonly IReadOnlyList<KeyValuePair<string, Permission[]>>
        PermissionGroups =
    [
        new("Devices and discovery",
        [
            Permission.DeviceView, Permission.DeviceEdit, Permission.DeviceDelete,
            Permission.DiscoveryRun, Permission.ToolsRun,
        ]),
        new("Credentials", [ Permission.CredentialView, Permission.CredentialEdit, ]),
        new("Alerting",
        [
            Permission.AlertView, Permission.AlertAcknowledge, Permission.AlertRuleEdit,
            Permission.MaintenanceEdit, Permission.NotificationEdit,
        ]),
        new("Logs and traffic",
        [
            Permission.SyslogView, Permission.FlowView, Permission.ConfigBackupView,
            Permission.ConfigBackupRun,
        ]),
        new("Reporting", [ Permission.ReportView, Permission.ReportEdit, ]),
        new("Administration",
        [
            Permission.SettingsView, Permission.SettingsEdit, Permission.TemplateEdit,
            Permission.UserView, Permission.UserEdit, Permission.AuditView,
        ]),
    ];

    /// <summary>
    /// The page starts on the accounts view; Tab has only Accounts and Roles.
    /// </summary>
    private Tab _tab = Tab.Accounts;
    /// <summary>
    /// Each action sets this flag before its service call and clears it in a finally block, so a
    /// thrown exception cannot leave it stuck on.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Replaced on every RefreshAsync; RoleName and UserCount read these lists, so their answers
    /// are only as fresh as the last refresh.
    /// </summary>
    private IReadOnlyList<User> _users = [];
    private IReadOnlyList<Role> _roles = [];
    /// <summary>
    /// An empty list means "not fetched yet", which is how RefreshAsync decides to fill it only
    /// once.
    /// </summary>
    private IReadOnlyList<TimeZoneInfo> _timeZones = [];
    private IReadOnlyList<string> _passwordRules = [];

    // The account being edited, mirrored into plain members for the dialog.
    private bool _userOpen;
    private string? _userError;
    private UserForm _user = new();
    /// <summary>
    /// The reset, token and sessions dialogs share these target fields, and whichever Open method
    /// ran last sets them.
    /// </summary>
    private string _targetName = string.Empty;
    private int _targetId;
    private bool _targetHasToken;
    /// <summary>
    /// When true, ResetPasswordAsync passes null instead of the typed password.
    /// </summary>
    private bool _generatePassword = true;
    private string? _resetPassword;
    private bool _resetOpen;
    /// <summary>
    /// Holds the plain password returned by a reset until CloseReset or the next OpenReset clears
    /// it.
    /// </summary>
    private string? _issuedPassword;
    private string? _resetError;
    private bool _tokenOpen;
    /// <summary>
    /// Raw text from the expiry input; GenerateTokenAsync parses it and treats blank as no expiry.
    /// </summary>
    private string? _tokenExpiry;
    private string? _issuedToken;
    private string? _tokenError;

    private bool _sessionsOpen;
    private IReadOnlyList<UserSession> _sessions = [];

    private bool _roleOpen;
    private string? _roleError;
    private Role _role = new();
    /// <summary>
    /// Readonly, so the dialogs clear and refill the same set rather than replace it; as a set it
    /// ignores a permission added twice.
    /// </summary>
    private readonly HashSet<Permission> _rolePermissions = [];

    /// <summary>Runs the browser's clipboard helper.</summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// The first render waits on the same load that follows every change.
    /// </summary>
    protected override Task OnInitializedAsync() => RefreshAsync();

    /// <summary>Reads the accounts, the roles and, once, the display settings.</summary>
    private Task RefreshAsync() => LoadAsync(async (services, ct) =>
    {
        IUserService users = services.GetRequiredService<IUserService>();
        // All accounts are stored as returned; the service decides their order.
        _users = await users.ListAsync(true, ct);

        IReadOnlyList<Role> roles = await users.ListRolesAsync(ct);
        // Sorted by Rank ascending, then by name ignoring case: ranks 10 and 100 list the 10
        // first, and two roles of equal rank named "beta" and "Alpha" list Alpha first.
        _roles = [.. roles
            .OrderBy(r => r.Rank)
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)];

        // Both descriptions are fixed for the life of the server, so an open tab
        // keeps the copy it fetched the first time.
        if (_timeZones.Count == 0)
        {
            // The host's time zones, read once for the account dialog's zone list.
            _timeZones = TimeZoneInfo.GetSystemTimeZones();
        }

        if (_passwordRules.Count == 0)
        {
            // Filled once from the hasher's own messages; see DescribePasswordPolicy.
            _passwordRules = DescribePasswordPolicy(services.GetRequiredService<IPasswordHasher>());
        }
    }, showSpinner: true);

    // ---- Accounts ----

    /// <summary>The name a role row points at, or an em dash if it is gone.</summary>
    private string RoleName(int roleId) =>
        _roles.FirstOrDefault(r => r.Id == roleId)?.Name ?? "—";

    /// <summary>How many accounts hold a role, for the role list.</summary>
    private int UserCount(int roleId) => _users.Count(u => u.RoleId == roleId);

    private void OpenUserCreate()
    {
        // A new account defaults to the highest-ranked role. With ranks 10, 50 and 100 it picks
        // the 100; with no roles it gets 0, which SaveUserAsync rejects with "Choose a role."
        _user = new UserForm
        {
            RoleId = _roles.OrderByDescending(r => r.Rank).FirstOrDefault()?.Id
                  ?? _roles.FirstOrDefault()?.Id ?? 0,
            IsEnabled = true,
            MustChangePassword = true,
            TimeZoneId = TimeZoneInfo.Local.Id,
            Theme = "system",
            DashboardRefreshSeconds = 30,
        };

        // Clearing the old error first stops a message from an earlier attempt showing in the new
        // dialog.
        _userError = null;
        _userOpen = true;
    }

    private void OpenUserEdit(User user)
    {
        // Edits work on a copy whose Password starts null, so saving without typing one sends no
        // password change.
        _user = UserForm.From(user);
        _userError = null;
        _userOpen = true;
    }

    /// <summary>Checks the form; the service enforces the same rules and more.</summary>
    private async Task SaveUserAsync()
    {
        _userError = null;

        // Checks run in order and stop at the first failure, so only one message shows at a time.
        if (string.IsNullOrWhiteSpace(_user.Username))
        {
            _userError = "Give the account a user name.";
            return;
        }

        if (_user.RoleId == 0)
        {
            _userError = "Choose a role.";
            return;
        }

        // Only a new account (Id 0) needs a first password; for an existing account an empty box
        // becomes null in ToInput.
        if (_user.Id == 0 && string.IsNullOrEmpty(_user.Password))
        {
            _userError = "Set a first password for the new account.";
            return;
        }

        _busy = true;

        try
        {
            // The mode, input and id are captured before the await, so the lambda does not read
            // form fields that the dialog might change while the call runs.
            bool isNew = _user.Id == 0;
            UserInput input = _user.ToInput();
            int id = _user.Id;

            Result<User> result = await InScopeAsync(
                (services, ct) =>
                {
                    IUserService users = services.GetRequiredService<IUserService>();
                    // Id 0 decides between create and update.
                    return isNew ? users.CreateAsync(input, ct) : users.UpdateAsync(id, input, ct);
                });

            // A failed Result keeps the dialog open with the service's message in it.
            if (result.IsFailure)
            {
                _userError = result.Error;
                return;
            }

            Toast.Success(isNew
                ? $"{result.Value!.Username} was added."
                : $"{result.Value!.Username} was saved.");

            // The dialog closes first, and the refresh then shows the saved account in the list.
            _userOpen = false;
            await RefreshAsync();
        }
        catch (Exception exception)
        {
            // Keep the dialog open and name the reason rather than closing as
            // though the account was saved.
            _userError = exception.Message;
        }
        finally
        {
            // Runs on success, failure and exception alike.
            _busy = false;
        }
    }

    /// <summary>A disabled account cannot sign in and its sessions go with it.</summary>
    private async Task ToggleEnabledAsync()
    {
        // The target is the opposite of the form's current state, and it also picks which of the
        // two toast texts ActAsync shows.
        int id = _user.Id;
        bool enabling = !_user.IsEnabled;

        _busy = true;

        try
        {
            bool ok = await ActAsync(
                (services, ct) => services.GetRequiredService<IUserService>().SetEnabledAsync(id, enabling, ct),
                enabling ? $"{_user.Username} may sign in again." : $"{_user.Username} is disabled and its open sessions were revoked.");

            if (ok)
            {
                // The form is updated only when ActAsync returns true, so the open dialog shows
                // the new state without being reopened.
                _user.IsEnabled = enabling;
                await RefreshAsync();
            }
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task DeleteUserAsync()
    {
        // The name is captured before the call so the toast can still name the account after it is
        // gone.
        int id = _user.Id;
        string name = _user.Username;

        _busy = true;

        try
        {
            bool ok = await ActAsync(
                (services, ct) => services.GetRequiredService<IUserService>().DeleteAsync(id, ct),
                $"{name} was deleted.");

            if (ok)
            {
                // Only a successful delete closes the dialog; otherwise it stays open on the
                // account.
                _userOpen = false;
                await RefreshAsync();
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Works straight from a list row, with no dialog, so it uses the row's User rather than _user.
    /// </summary>
    private async Task UnlockAsync(User user)
    {
        _busy = true;

        try
        {
            bool ok = await ActAsync(
                (services, ct) => services.GetRequiredService<IUserService>().UnlockAsync(user.Id, ct),
                $"{user.Username} was unlocked.");

            if (ok)
            {
                await RefreshAsync();
            }
        }
        finally
        {
            _busy = false;
        }
    }

    private void OpenReset(User user)
    {
        // Every reset field is cleared, so a password issued for an earlier account is never shown
        // against this one.
        _targetId = user.Id;
        _targetName = user.Username;
        _resetPassword = null;
        _issuedPassword = null;
        _resetError = null;
        _generatePassword = true;
        _resetOpen = true;
    }

    private void CloseReset()
    {
        _resetOpen = false;
        // Clearing both strings on close keeps the plain password out of the page's state once the
        // dialog is gone.
        _issuedPassword = null;
        _resetPassword = null;
    }

    /// <summary>
    /// The new password is returned once, because the database holds only its
    /// hash. The administrator must pass it on by hand.
    /// </summary>
    private async Task ResetPasswordAsync()
    {
        _resetError = null;

        // A typed password is required only when generation is switched off.
        if (!_generatePassword && string.IsNullOrEmpty(_resetPassword))
        {
            _resetError = "Type the new password, or let NetMon generate one.";
            return;
        }

        _busy = true;

        try
        {
            int id = _targetId;
            // When generating, null goes in place of a password, and the string the service
            // returns is what the dialog shows.
            string? replacement = _generatePassword ? null : _resetPassword;

            Result<string> result = await InScopeAsync(
                (services, ct) => services.GetRequiredService<IUserService>()
                    .ResetPasswordAsync(id, replacement, ct));

            if (result.IsFailure)
            {
                _resetError = result.Error;
                return;
            }

            // Setting this shows the one-time password in the dialog; the refresh then updates the
            // list behind it.
            _issuedPassword = result.Value;
            await RefreshAsync();
        }
        catch (Exception exception)
        {
            _resetError = exception.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    // ---- API tokens ----

    private void OpenToken(User user)
    {
        _targetId = user.Id;
        _targetName = user.Username;
        // The account counts as having a token when its stored token hash is non-empty.
        _targetHasToken = !string.IsNullOrEmpty(user.ApiTokenHash);
        _issuedToken = null;
        _tokenError = null;
        _tokenExpiry = null;
        _tokenOpen = true;
    }

    private void CloseToken()
    {
        _tokenOpen = false;
        _issuedToken = null;
    }

    /// <summary>Issuing a token replaces whatever the account already had.</summary>
    private async Task GenerateTokenAsync()
    {
        _tokenError = null;
        DateTime? expires = null;

        // A blank expiry leaves expires null, so no expiry date is sent.
        if (!string.IsNullOrWhiteSpace(_tokenExpiry))
        {
            // The text is read with the invariant culture and taken as local time. With a local
            // offset of +02:00, midnight typed becomes 22:00 UTC on the day before.
            if (!DateTime.TryParse(_tokenExpiry, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out DateTime parsed))
            {
                _tokenError = "That expiry date could not be read.";
                return;
            }

            expires = parsed.ToUniversalTime();
        }

        _busy = true;

        try
        {
            int id = _targetId;

            Result<string> result = await InScopeAsync(
                (services, ct) => services.GetRequiredService<IUserService>()
                    .GenerateApiTokenAsync(id, expires, ct));

            if (result.IsFailure)
            {
                _tokenError = result.Error;
                return;
            }

            _issuedToken = result.Value;
            // The token state is set right away so the dialog offers revoke without being
            // reopened.
            _targetHasToken = true;
            await RefreshAsync();
        }
        catch (Exception exception)
        {
            _tokenError = exception.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Taking the token away ends scripted access for the account.</summary>
    private async Task RevokeTokenAsync()
    {
        // The id is captured before the await, while _targetName is read when the toast text is
        // built.
        int id = _targetId;
        _busy = true;

        try
        {
            bool ok = await ActAsync(
                (services, ct) => services.GetRequiredService<IUserService>().RevokeApiTokenAsync(id, ct),
                $"The token for {_targetName} was revoked.");

            if (ok)
            {
                _targetHasToken = false;
                _tokenOpen = false;
                await RefreshAsync();
            }
        }
        finally
        {
            _busy = false;
        }
    }

    // ---- Sessions ----

    private async Task OpenSessionsAsync(User user)
    {
        // The dialog opens before the load, so it appears straight away and fills in when the
        // sessions arrive.
        _targetId = user.Id;
        _targetName = user.Username;
        _sessionsOpen = true;

        await LoadAsync(async (services, ct) =>
        {
            // Only active sessions are listed.
            _sessions = await services.GetRequiredService<IUserService>()
                .ListSessionsAsync(user.Id, activeOnly: true, ct);
        }, showSpinner: true);
    }

    private async Task RevokeSessionsAsync()
    {
        _busy = true;

        try
        {
            int id = _targetId;

            // The reason text goes to the service with the revoke; the result carries how many
            // sessions ended.
            Result<int> result = await InScopeAsync(
                (services, ct) => services.GetRequiredService<IUserService>()
                    .RevokeSessionsAsync(id, "Revoked by an administrator", ct));

            if (result.IsFailure)
            {
                Toast.Error(result.Error ?? "The sessions could not be revoked.");
                return;
            }

            // One gives the singular sentence; any other count, 0 included, uses the plural, e.g.
            // 3 gives "3 sessions were revoked."
            Toast.Success(result.Value == 1
                ? "One session was revoked."
                : $"{Invariant(result.Value)} sessions were revoked.");

            // The same captured id reloads the list, so the dialog shows what remains active.
            await LoadAsync(async (services, ct) =>
            {
                _sessions = await services.GetRequiredService<IUserService>()
                    .ListSessionsAsync(id, activeOnly: true, ct);
            }, showSpinner: true);
        }
        catch (Exception exception)
        {
            // The sessions dialog has no error field, so exceptions surface as a toast.
            Toast.Error(exception.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    // ---- Roles ----

    private void OpenRoleCreate()
    {
        // A new role starts at Rank 100 with three view permissions ticked.
        _role = new Role { Rank = 100 };
        _rolePermissions.Clear();

        // A useful starting point rather than an empty role.
        _rolePermissions.Add(Permission.DeviceView);
        _rolePermissions.Add(Permission.AlertView);
        _rolePermissions.Add(Permission.ReportView);

        _roleError = null;
        _roleOpen = true;
    }

    private void OpenRoleEdit(Role role)
    {
        // The dialog binds to a copy, so a cancel or a failed save leaves the listed role alone.
        _role = new Role { Id = role.Id, Name = role.Name, Description = role.Description, IsBuiltIn = role.IsBuiltIn };
        // The shared set is cleared, then refilled from the role's grants, so ticks from an
        // earlier dialog do not carry over.
        _rolePermissions.Clear();

        foreach (RolePermission grant in role.Permissions)
        {
            _rolePermissions.Add(grant.Permission);
        }

        _roleError = null;
        _roleOpen = true;
    }

    /// <summary>Flips one permission in the set being edited.</summary>
    private void TogglePermission(Permission permission, object? value)
    {
        // Only a boxed true grants; false, null or any other value removes the permission.
        if (value is true)
        {
            _rolePermissions.Add(permission);
        }
        else
        {
            _rolePermissions.Remove(permission);
        }
    }

    /// <summary>Grants or clears a whole group at once.</summary>
    private void SelectGroup(Permission[] permissions, bool granted)
    {
        // Adding or removing a permission the set already has or lacks changes nothing, so a group
        // can be toggled whatever its current mix.
        foreach (Permission permission in permissions)
        {
            if (granted)
            {
                _rolePermissions.Add(permission);
            }
            else
            {
                _rolePermissions.Remove(permission);
            }
        }
    }

    private async Task SaveRoleAsync()
    {
        _roleError = null;

        // Whitespace alone counts as no name.
        if (string.IsNullOrWhiteSpace(_role.Name))
        {
            _roleError = "Give the role a name.";
            return;
        }

        _busy = true;

        try
        {
            bool isNew = _role.Id == 0;
            int id = _role.Id;
            // The name is trimmed, both for the service and for the toast; the description is sent
            // as typed.
            string name = _role.Name.Trim();
            string? description = _role.Description;
            // The set is copied into an array in ascending enum order, so later ticks cannot
            // change what is sent.
            Permission[] permissions = [.. _rolePermissions.Order()];

            Result<Role> result = await InScopeAsync(
                (services, ct) =>
                {
                    IUserService users = services.GetRequiredService<IUserService>();
                    return isNew
                        ? users.CreateRoleAsync(name, description, permissions, ct)
                        : users.UpdateRoleAsync(id, name, description, permissions, ct);
                });

            if (result.IsFailure)
            {
                _roleError = result.Error;
                return;
            }

            // The toast uses the trimmed name captured before the call.
            Toast.Success(isNew ? $"{name} was added." : $"{name} was saved.");
            _roleOpen = false;
            await RefreshAsync();
        }
        catch (Exception exception)
        {
            // Same shape as SaveUserAsync: keep the dialog open and name the
            // reason rather than closing as though the role was saved.
            _roleError = exception.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task DeleteRoleAsync()
    {
        // Id and name are captured before the call so the toast can still name the role after it
        // is deleted.
        int id = _role.Id;
        string name = _role.Name;

        _busy = true;

        try
        {
            bool ok = await ActAsync(
                (services, ct) => services.GetRequiredService<IUserService>().DeleteRoleAsync(id, ct),
                $"{name} was deleted.");

            if (ok)
            {
                _roleOpen = false;
                await RefreshAsync();
            }
        }
        finally
        {
            _busy = false;
        }
    }

    // ---- Clipboard and copy ----

    private async Task CopyAsync(string? value)
    {
        // Null or empty values return at once, with no toast.
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        try
        {
            // Leaving is passed as the cancellation token. The helper's true or false return picks
            // one of the two messages, both shown as info.
            bool copied = await JS.InvokeAsync<bool>("netmon.copyToClipboard", Leaving, new object?[] { value });
            Toast.Show(copied ? "Copied to the clipboard." : "The browser would not allow the copy.",
                "info");
        }
        catch (Exception exception)
        {
            // Any exception, cancellation included, becomes an error toast, so a failed copy never
            // breaks the page.
            Toast.Error(exception.Message);
        }
    }

    // ---- Description helpers ----

    /// <summary>
    /// The policy as sentences, or nothing when the administrator has not set
    /// one, so the page does not show an empty list under its field.
    /// </summary>
    private static IReadOnlyList<string> DescribePasswordPolicy(IPasswordHasher hasher)
    {
        // Each probe is checked against the policy, and every message it draws is collected. The
        // two probes differ only in letter case, so a message drawn by either one is shown. A
        // message drawn by both is kept once, compared ignoring case.
        List<string> rules = [];

        foreach (string probe in new[] { "a", "A" })
        {
            foreach (string problem in hasher.ValidatePolicy(probe))
            {
                if (!rules.Contains(problem, StringComparer.OrdinalIgnoreCase))
                {
                    rules.Add(problem);
                }
            }
        }

        return rules;
    }

    /// <summary>A sentence for a checkbox, rather than the enum's own name.</summary>
    private static string PermissionLabel(Permission permission) => permission switch
    {
        Permission.DeviceView => "See devices",
        Permission.DeviceEdit => "Add and edit devices",
        Permission.DeviceDelete => "Delete devices",
        Permission.DiscoveryRun => "Run discovery scans",
        Permission.CredentialView => "See credential profiles",
        Permission.CredentialEdit => "Add and edit credential profiles",
        Permission.AlertView => "See alerts",
        Permission.AlertAcknowledge => "Acknowledge and close alerts",
        Permission.AlertRuleEdit => "Edit alert rules",
        Permission.MaintenanceEdit => "Edit maintenance windows",
        Permission.NotificationEdit => "Edit notification rules",
        Permission.SyslogView => "See syslog and traps",
        Permission.FlowView => "See traffic and flows",
        Permission.ConfigBackupView => "See configuration backups",
        Permission.ConfigBackupRun => "Run configuration backups",
        Permission.ReportView => "See and run reports",
        Permission.ReportEdit => "Edit report definitions",
        Permission.SettingsView => "See system settings",
        Permission.SettingsEdit => "Change system settings",
        Permission.ToolsRun => "Run tools such as ping, trace route and Torch",
        Permission.UserView => "See users and roles",
        Permission.UserEdit => "Add and edit users and roles",
        Permission.AuditView => "See the audit trail",
        _ => "Edit device templates and MIBs",
    };

    /// <summary>
    /// Formats counts without culture-specific digits or separators.
    /// </summary>
    private static string Invariant(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Which page is showing.</summary>
    private enum Tab { Accounts, Roles }

    /// <summary>
    /// A plain, mutable mirror of the account being edited, so the dialog's
    /// inputs have something to bind to while the service keeps its own open
    /// <see cref="User"/> untouched until the save succeeds.
    /// </summary>
    private sealed class UserForm
    {
        /// <summary>
        /// Zero marks a new account, and both SaveUserAsync and ToInput's caller branch on it.
        /// </summary>
        public int Id { get; set; }
        public string Username { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string? Email { get; set; }
        public int RoleId { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool MustChangePassword { get; set; } = true;
        /// <summary>
        /// Defaults apply only to a bare new form; OpenUserCreate replaces the zone with the host's
        /// local one.
        /// </summary>
        public string TimeZoneId { get; set; } = "UTC";
        public string Theme { get; set; } = "system";
        public int DashboardRefreshSeconds { get; set; } = 30;

        /// <summary>Only entered when setting or replacing the sign-in password.</summary>
        public string? Password { get; set; }

        /// <summary>
        /// Copied in by From; ToInput leaves it out, so it is never sent back to the service.
        /// </summary>
        public bool IsBuiltIn { get; set; }

        /// <summary>
        /// Password is not copied, so an edit form always starts with an empty password box.
        /// </summary>
        public static UserForm From(User user) => new()
        {
            Id = user.Id,
            Username = user.Username,
            DisplayName = user.DisplayName,
            Email = user.Email,
            RoleId = user.RoleId,
            IsEnabled = user.IsEnabled,
            MustChangePassword = user.MustChangePassword,
            TimeZoneId = user.TimeZoneId,
            Theme = user.Theme,
            DashboardRefreshSeconds = user.DashboardRefreshSeconds,
            IsBuiltIn = user.IsBuiltIn,
        };

        /// <summary>
        /// Strings are trimmed, and blank values become fallbacks. With Username " jdoe " and a
        /// blank display name, both fields come out as "jdoe". A blank email and an empty password
        /// are sent as null rather than empty strings.
        /// </summary>
        public UserInput ToInput() => new()
        {
            Username = Username.Trim(),
            DisplayName = string.IsNullOrWhiteSpace(DisplayName) ? Username.Trim() : DisplayName.Trim(),
            Email = string.IsNullOrWhiteSpace(Email) ? null : Email.Trim(),
            RoleId = RoleId,
            Password = string.IsNullOrEmpty(Password) ? null : Password,
            IsEnabled = IsEnabled,
            MustChangePassword = MustChangePassword,
            TimeZoneId = TimeZoneId,
            Theme = Theme,
            DashboardRefreshSeconds = DashboardRefreshSeconds,
        };
    }
}
