/*
 * Tests the user, role, credential and purge services directly over a seeded test database, with
 * no HTTP layer in between. AccountHost, visible only in this file, builds a ServiceHost with
 * these services registered. Its helpers resolve a service in a fresh scope for each call, so
 * every action runs against its own scope and reads back what earlier calls saved. Each test class
 * takes TestDatabase as a class fixture, and each test starts its own host on that database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Infrastructure.Data;
using NetMon.Infrastructure.RouterOs;
using NetMon.Infrastructure.Security;
using NetMon.Infrastructure.Ssh;
using NetMon.Services.Hosting;
using NetMon.Services.Security;
using NetMon.Tests.Infrastructure;

namespace NetMon.Tests.Services;

/// <summary>
/// The account services over a seeded test database: the infrastructure as AddNetMonInfrastructure
/// registers it (the secret key file in a temporary folder), the system user as the actor, and the user, credential and purge services.
/// </summary>
file sealed class AccountHost() : ServiceHost("account")
{
    /// <summary>
    /// Builds the host with the user, credential and purge services added as scoped services on top
    /// of what the base host registers.
    /// </summary>
    public static async Task<AccountHost> StartAsync(TestDatabase database)
    {
        var host = new AccountHost();
        await host.BuildAsync(database, "Account-test-1!", services =>
        {
            services.AddScoped<IUserService, UserService>();
            services.AddScoped<ICredentialService, CredentialService>();
            services.AddScoped<IRecordPurgeService, RecordPurgeService>();
        });
        return host;
    }

    /// <summary>
    /// Each call opens a new scope, so consecutive calls do not share tracked entities.
    /// </summary>
    public Task<T> Users<T>(Func<IUserService, Task<T>> action) => InScopeAsync(sp => action(sp.GetRequiredService<IUserService>()));

    public Task<T> Credentials<T>(Func<ICredentialService, Task<T>> action) => InScopeAsync(sp => action(sp.GetRequiredService<ICredentialService>()));

    /// <summary>
    /// The ! assumes the seeded database always holds every built-in role.
    /// </summary>
    public Task<int> RoleIdAsync(BuiltInRole kind) =>
        InScopeAsync(async sp => (await sp.GetRequiredService<IRoleRepository>().GetBuiltInAsync(kind))!.Id);

    public Task<User> UserAsync(string username) =>
        InScopeAsync(async sp => (await sp.GetRequiredService<IUserRepository>().GetByUsernameAsync(username))!);

    /// <summary>
    /// Builds a user input whose default password is valid. A null password is passed when a user
    /// is updated, as in the demotion test.
    /// </summary>
    public static UserInput Input(string username, int roleId, string? password = "Account-pass-1", bool enabled = true) => new()
    {
        Username = username,
        DisplayName = username,
        RoleId = roleId,
        Password = password,
        IsEnabled = enabled,
    };
}

public class AccountUserTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task Roles_carry_their_grants_users_hold_roles_and_names_are_unique()
    {
        await using var host = await AccountHost.StartAsync(database);

        // The name is given with surrounding spaces and AuditView appears twice. The role comes
        // back trimmed, with two grants instead of three entries.
        var role = await host.Users(u => u.CreateRoleAsync(" Auditors ", "Reads the trail", [Permission.AuditView, Permission.DeviceView, Permission.AuditView]));
        Assert.True(role.IsSuccess, role.Error);
        Assert.Equal("Auditors", role.Value.Name);
        // The grants are sorted before comparing, so the order in which they were stored does not
        // matter.
        Assert.Equal(new[] { Permission.DeviceView, Permission.AuditView }, role.Value.Permissions.Select(p => p.Permission).Order());
        // Role names are unique without regard to case, so "auditors" conflicts with "Auditors".
        Assert.Equal(ResultErrorKind.Conflict, (await host.Users(u => u.CreateRoleAsync("auditors", "", []))).ErrorKind);

        var created = await host.Users(u => u.CreateAsync(AccountHost.Input("alice", role.Value.Id)));
        Assert.True(created.IsSuccess, created.Error);
        // User names are unique without regard to case as well.
        var duplicate = await host.Users(u => u.CreateAsync(AccountHost.Input("ALICE", role.Value.Id)));
        Assert.Equal(ResultErrorKind.Conflict, duplicate.ErrorKind);
        Assert.Contains("already taken", duplicate.Error);
        // A password with no upper-case letter is rejected, and the error says why.
        var weak = await host.Users(u => u.CreateAsync(AccountHost.Input("bob", role.Value.Id, password: "alllowercase")));
        Assert.Contains("upper-case", weak.Error);

        // The permission list replaces the grants.
        var updated = await host.Users(u => u.UpdateRoleAsync(role.Value.Id, "Auditors", "Reads the trail", [Permission.AuditView, Permission.SyslogView]));
        Assert.True(updated.IsSuccess, updated.Error);
        var listed = await host.Users(u => u.ListAsync());
        // The listed user carries its role together with the updated grants: DeviceView is gone
        // and SyslogView is new.
        var alice = listed.Single(u => u.Username == "alice");
        Assert.Equal(new[] { Permission.SyslogView, Permission.AuditView }, alice.Role!.Permissions.Select(p => p.Permission).Order());

        // A role somebody holds, or a built-in one, stays.
        Assert.Equal(ResultErrorKind.Conflict, (await host.Users(u => u.DeleteRoleAsync(role.Value.Id))).ErrorKind);
        var readOnly = await host.RoleIdAsync(BuiltInRole.ReadOnly);
        Assert.Equal(ResultErrorKind.Conflict, (await host.Users(u => u.DeleteRoleAsync(readOnly))).ErrorKind);
        Assert.True((await host.Users(u => u.DeleteAsync(alice.Id))).IsSuccess);
        Assert.True((await host.Users(u => u.DeleteRoleAsync(role.Value.Id))).IsSuccess);
    }

    [Fact]
    public async Task An_api_token_is_returned_once_and_only_its_hash_is_kept()
    {
        await using var host = await AccountHost.StartAsync(database);
        var user = (await host.Users(async u => await u.CreateAsync(AccountHost.Input("tokens", await host.RoleIdAsync(BuiltInRole.Operator))))).Value;

        // An expiry in the past is a validation error.
        Assert.Equal(ResultErrorKind.Validation, (await host.Users(u => u.GenerateApiTokenAsync(user.Id, DateTime.UtcNow.AddDays(-1)))).ErrorKind);
        var token = await host.Users(u => u.GenerateApiTokenAsync(user.Id, DateTime.UtcNow.AddDays(30)));
        Assert.True(token.IsSuccess, token.Error);

        var stored = await host.UserAsync("tokens");
        // Only PasswordHasher.HashToken of the token is stored. The plain token exists only in
        // this method's result.
        Assert.Equal(PasswordHasher.HashToken(token.Value), stored.ApiTokenHash);
        Assert.NotEqual(token.Value, stored.ApiTokenHash);
        Assert.NotNull(stored.ApiTokenExpiresUtc);

        // A new token replaces the old one; revoking leaves none.
        var second = await host.Users(u => u.GenerateApiTokenAsync(user.Id));
        Assert.Equal(PasswordHasher.HashToken(second.Value), (await host.UserAsync("tokens")).ApiTokenHash);
        Assert.True((await host.Users(u => u.RevokeApiTokenAsync(user.Id))).IsSuccess);
        Assert.Null((await host.UserAsync("tokens")).ApiTokenHash);
        // Revoking again fails, because there is no token left to revoke.
        Assert.False((await host.Users(u => u.RevokeApiTokenAsync(user.Id))).IsSuccess);
    }

    [Fact]
    public async Task Unlock_and_password_reset_clear_a_lockout_and_a_reset_ends_the_sessions()
    {
        await using var host = await AccountHost.StartAsync(database);
        var user = (await host.Users(async u => await u.CreateAsync(AccountHost.Input("locked", await host.RoleIdAsync(BuiltInRole.Operator))))).Value;

        // Locks the user directly through the repository (5 failures, locked for 15 minutes ahead)
        // and adds one session per call.
        async Task LockAsync() => await host.InScopeAsync(async sp =>
        {
            var users = sp.GetRequiredService<IUserRepository>();
            var stored = (await users.GetByIdAsync(user.Id))!;
            stored.FailedLoginCount = 5;
            stored.LockoutEndUtc = DateTime.UtcNow.AddMinutes(15);
            await users.AddSessionAsync(new UserSession { UserId = user.Id, TokenHash = Guid.NewGuid().ToString("N"), ExpiresUtc = DateTime.UtcNow.AddHours(1) });
            return await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        });

        await LockAsync();
        Assert.True((await host.UserAsync("locked")).IsLockedOut);
        Assert.True((await host.Users(u => u.UnlockAsync(user.Id))).IsSuccess);
        var unlocked = await host.UserAsync("locked");
        Assert.False(unlocked.IsLockedOut);
        Assert.Equal(0, unlocked.FailedLoginCount);

        await LockAsync();
        // There are two sessions: one from each LockAsync. This shows that unlocking left the
        // first session in place.
        Assert.Equal(2, (await host.Users(u => u.ListSessionsAsync(user.Id))).Count);
        // With no password given, a password is generated and returned in reset.Value.
        var reset = await host.Users(u => u.ResetPasswordAsync(user.Id, null!));
        Assert.True(reset.IsSuccess, reset.Error);
        var after = await host.UserAsync("locked");
        var hasher = new PasswordHasher();
        // The returned password checks out against the stored hash, salt, algorithm and iteration
        // count. The reset also forces a password change, clears the lockout and ends every
        // session.
        Assert.True(hasher.Verify(reset.Value, after.PasswordHash, after.PasswordSalt, after.PasswordAlgorithm, after.PasswordIterations));
        Assert.True(after.MustChangePassword);
        Assert.False(after.IsLockedOut);
        Assert.Empty(await host.Users(u => u.ListSessionsAsync(user.Id)));

        // An explicit password with no digit is rejected.
        Assert.Contains("digit", (await host.Users(u => u.ResetPasswordAsync(user.Id, "NoDigitsHere"))).Error);
    }

    [Fact]
    public async Task The_last_super_administrator_cannot_be_disabled_demoted_or_deleted()
    {
        await using var host = await AccountHost.StartAsync(database);
        // The seeded admin is the only super administrator at this point, so disabling, demoting
        // and deleting it are all refused.
        var admin = await host.UserAsync(DbInitializer.AdminUsername);
        var superAdmin = await host.RoleIdAsync(BuiltInRole.SuperAdmin);
        var administrator = await host.RoleIdAsync(BuiltInRole.Administrator);

        Assert.Equal(ResultErrorKind.Conflict, (await host.Users(u => u.SetEnabledAsync(admin.Id, false))).ErrorKind);
        // Same username, Administrator role, and a null password.
        var demote = AccountHost.Input(admin.Username, administrator, password: null);
        Assert.Equal(ResultErrorKind.Conflict, (await host.Users(u => u.UpdateAsync(admin.Id, demote))).ErrorKind);
        Assert.Equal(ResultErrorKind.Conflict, (await host.Users(u => u.DeleteAsync(admin.Id))).ErrorKind);

        // A second super administrator counts only while enabled: with it disabled the first still
        // cannot be demoted, with it enabled the first can, and then the second is the last one.
        var second = (await host.Users(u => u.CreateAsync(AccountHost.Input("root2", superAdmin)))).Value;
        Assert.True((await host.Users(u => u.SetEnabledAsync(second.Id, false))).IsSuccess);
        Assert.Equal(ResultErrorKind.Conflict, (await host.Users(u => u.UpdateAsync(admin.Id, demote))).ErrorKind);
        Assert.True((await host.Users(u => u.SetEnabledAsync(second.Id, true))).IsSuccess);
        Assert.True((await host.Users(u => u.UpdateAsync(admin.Id, demote))).IsSuccess);
        // Once the admin is demoted, root2 is the only enabled super administrator left, so it
        // cannot be deleted.
        Assert.Equal(ResultErrorKind.Conflict, (await host.Users(u => u.DeleteAsync(second.Id))).ErrorKind);
    }
}

public class AccountCredentialTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    /// <summary>
    /// A v2c profile with the given read community and, unless one is passed, no write community.
    /// </summary>
    private static CredentialInput Snmp(string name, string? community, string? write = null) => new()
    {
        Name = name,
        Type = CredentialType.SnmpV1V2c,
        SnmpVersion = SnmpVersion.V2c,
        ReadCommunity = community,
        WriteCommunity = write,
    };

    [Fact]
    public async Task Secrets_are_stored_protected_kept_when_left_null_and_a_used_profile_stays()
    {
        await using var host = await AccountHost.StartAsync(database);
        var protector = host.Services.GetRequiredService<ISecretProtector>();

        // The profile is created with both a read and a write community.
        var created = await host.Credentials(c => c.CreateAsync(Snmp("office", "r3ad-secret", "wr1te-secret")));
        Assert.True(created.IsSuccess, created.Error);
        var stored = await host.Credentials(c => c.GetAsync(created.Value.Id));
        // The stored value is marked as protected, does not contain the plain text, unprotects
        // back to it, and records the protector's mode.
        Assert.True(protector.IsProtected(stored!.ReadCommunityProtected!));
        Assert.DoesNotContain("r3ad-secret", stored.ReadCommunityProtected);
        Assert.Equal("r3ad-secret", protector.Unprotect(stored.ReadCommunityProtected!));
        Assert.Equal(protector.Mode, stored.ProtectionMode);

        // Null keeps the stored value; empty clears it.
        var updated = await host.Credentials(c => c.UpdateAsync(created.Value.Id, Snmp("office-renamed", null, "")));
        Assert.True(updated.IsSuccess, updated.Error);
        var after = await host.Credentials(c => c.GetAsync(created.Value.Id));
        // The protected string is unchanged exactly, not protected again.
        Assert.Equal(stored.ReadCommunityProtected, after!.ReadCommunityProtected);
        Assert.Null(after.WriteCommunityProtected);
        Assert.Equal("office-renamed", after.Name);

        // A v2c profile with no read community fails validation.
        Assert.Equal(ResultErrorKind.Validation, (await host.Credentials(c => c.CreateAsync(Snmp("no-community", null)))).ErrorKind);
        // Conflicts with "office-renamed" because names are compared without regard to case.
        Assert.Equal(ResultErrorKind.Conflict, (await host.Credentials(c => c.CreateAsync(Snmp("OFFICE-renamed", "x")))).ErrorKind);

        // A profile a device uses cannot be deleted.
        await host.InScopeAsync(async sp =>
        {
            // A device in the default instance now refers to the profile by SnmpCredentialId, so
            // deleting the profile must fail with Conflict.
            var instance = await sp.GetRequiredService<IMonitoringInstanceRepository>().GetDefaultAsync();
            await sp.GetRequiredService<IDeviceRepository>().AddAsync(new Device
            {
                Name = "uses-office", IpAddress = "127.0.0.9", InstanceId = instance!.Id, SnmpCredentialId = created.Value.Id,
            });
            return await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        });
        Assert.Equal(ResultErrorKind.Conflict, (await host.Credentials(c => c.DeleteAsync(created.Value.Id))).ErrorKind);
        var unused = await host.Credentials(c => c.CreateAsync(Snmp("unused", "x")));
        Assert.True((await host.Credentials(c => c.DeleteAsync(unused.Value.Id))).IsSuccess);
    }

    [Fact]
    public async Task An_snmp_profile_is_tested_against_the_agent()
    {
        if (!File.Exists(Path.Combine(StandIns.Root, "stubs", "snmp", "start"))) return;
        StandIns.Start("snmp");
        await using var host = await AccountHost.StartAsync(database);

        var good = (await host.Credentials(c => c.CreateAsync(Snmp("agent-public", "public")))).Value;
        var answer = await host.Credentials(c => c.TestAsync(good.Id, "127.0.0.1"));
        Assert.True(answer.IsSuccess, answer.Error);
        Assert.Contains("netmon-snmpd", answer.Value);

        var wrong = (await host.Credentials(c => c.CreateAsync(Snmp("agent-wrong", "not-the-community")))).Value;
        // A wrong community gets no valid answer, so the test fails.
        Assert.False((await host.Credentials(c => c.TestAsync(wrong.Id, "127.0.0.1"))).IsSuccess);
    }
}

public class AccountPurgeTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task Each_scope_counts_and_purges_by_age_and_open_alerts_are_kept()
    {
        await using var host = await AccountHost.StartAsync(database);
        // The age limit used below is 30 days, so rows 40 days old are matched and rows 1 day old
        // are not.
        var old = DateTime.UtcNow.AddDays(-40);
        var recent = DateTime.UtcNow.AddDays(-1);
        // The seed rows go in through a fresh context of their own, outside the host's scopes.
        await using (var db = database.NewContext())
        {
            db.SyslogEntries.AddRange(new SyslogEntry { ReceivedUtc = old }, new SyslogEntry { ReceivedUtc = old }, new SyslogEntry { ReceivedUtc = recent });
            db.TrapEntries.AddRange(new TrapEntry { ReceivedUtc = old }, new TrapEntry { ReceivedUtc = recent });
            db.FlowRecords.AddRange(new NetFlowRecord { ReceivedUtc = old }, new NetFlowRecord { ReceivedUtc = recent });
            db.MonitorLogEntries.AddRange(new MonitorLogEntry { TimestampUtc = old }, new MonitorLogEntry { TimestampUtc = recent });
            db.Alerts.AddRange(
                new Alert { Title = "old closed", State = AlertState.Closed, RaisedUtc = old },
                new Alert { Title = "old resolved", State = AlertState.Resolved, RaisedUtc = old },
                new Alert { Title = "old open", State = AlertState.Active, RaisedUtc = old },
                new Alert { Title = "new closed", State = AlertState.Closed, RaisedUtc = recent });
            await db.SaveChangesAsync();
        }

        Task<T> Purge<T>(Func<IRecordPurgeService, Task<T>> action) => host.InScopeAsync(sp => action(sp.GetRequiredService<IRecordPurgeService>()));
        var month = TimeSpan.FromDays(30);

        // Each preview matches the seed. Syslog has 2 rows older than 30 days out of 3. Alerts
        // have 2 old closed or resolved rows out of 4, and the old open alert is counted apart in
        // the third number rather than as matching.
        Assert.Equal(new PurgePreview(2, 3, 0), await Purge(p => p.CountAsync(PurgeScope.Syslog, month)));
        Assert.Equal(new PurgePreview(1, 2, 0), await Purge(p => p.CountAsync(PurgeScope.Traps, month)));
        Assert.Equal(new PurgePreview(1, 2, 0), await Purge(p => p.CountAsync(PurgeScope.Flows, month)));
        Assert.Equal(new PurgePreview(1, 2, 0), await Purge(p => p.CountAsync(PurgeScope.MonitorLog, month)));
        Assert.Equal(new PurgePreview(2, 4, 1), await Purge(p => p.CountAsync(PurgeScope.Alerts, month)));

        Assert.Equal(2, (await Purge(p => p.PurgeAsync(PurgeScope.Syslog, month))).Value);
        Assert.Equal(2, (await Purge(p => p.PurgeAsync(PurgeScope.Alerts, month))).Value);
        // After the purge, no alert matches. The 2 remaining alerts are the open one and the new
        // closed one, and the open one is still counted apart.
        Assert.Equal(new PurgePreview(0, 2, 1), await Purge(p => p.CountAsync(PurgeScope.Alerts, month)));

        // Everything: the age of zero takes every row of the scope, and still no open alert.
        Assert.Equal(2, (await Purge(p => p.PurgeAsync(PurgeScope.Flows, TimeSpan.Zero))).Value);
        Assert.Equal(1, (await Purge(p => p.PurgeAsync(PurgeScope.Alerts, TimeSpan.Zero))).Value);
        await using (var db = database.NewContext())
        {
            // Only the open alert is left. Syslog still holds its recent row, because its zero-age
            // purge was never run; flows are empty.
            Assert.Equal(new[] { "old open" }, await db.Alerts.Select(a => a.Title).ToListAsync());
            Assert.Equal(1, await db.SyslogEntries.CountAsync());
            Assert.Equal(0, await db.FlowRecords.CountAsync());
        }
    }
}
