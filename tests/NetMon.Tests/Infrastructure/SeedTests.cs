/*
 * Tests first-run database seeding and the setting service. The initializer runs twice on a shared
 * test database. The first run creates roles, settings, the admin user and built-in records, and
 * returns the generated admin password. The second run must return null and leave every counted
 * table unchanged. The setting service tests cover validation, trimming and protecting secrets on
 * update, and an environment variable that overrides the stored value.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Enums;
using NetMon.Infrastructure.Data;
using NetMon.Infrastructure.Security;

namespace NetMon.Tests.Infrastructure;

public class SeedInitializerTests : IClassFixture<TestDatabase>
{
    private readonly TestDatabase _database;

    public SeedInitializerTests(TestDatabase database) => _database = database;

    /// <summary>
    /// Counts eight tables in a fixed order, so two snapshots compare element by element.
    /// </summary>
    private static async Task<int[]> CountRowsAsync(NetMonDbContext db) =>
    [
        await db.Roles.CountAsync(), await db.RolePermissions.CountAsync(), await db.Settings.CountAsync(),
        await db.Users.CountAsync(), await db.AlertRules.CountAsync(), await db.MonitorLogProfiles.CountAsync(),
        await db.DeviceTemplates.CountAsync(), await db.MonitoringInstances.CountAsync(),
    ];

    [Fact]
    public async Task First_run_seeds_and_returns_the_admin_password_and_a_second_run_changes_nothing()
    {
        var hasher = new PasswordHasher();
        string? password;
        await using (var db = _database.NewContext())
        {
            // Passing null lets the initializer generate the admin password, which it returns on
            // the run that creates the admin.
            password = await new DbInitializer(db, hasher, NullLogger<DbInitializer>.Instance).InitializeAsync(null, CancellationToken.None);
        }

        Assert.False(string.IsNullOrEmpty(password));
        // The generated password must itself pass the password policy.
        Assert.Empty(hasher.ValidatePolicy(password));

        int[] before;
        await using (var db = _database.NewContext())
        {
            var roles = await db.Roles.Include(r => r.Permissions).ToListAsync();
            // Each BuiltInRole value has one seeded role; sorting both sides makes the check
            // ignore order.
            Assert.Equal(Enum.GetValues<BuiltInRole>().Order(), roles.Select(r => r.BuiltInKind!.Value).Order());
            var superAdmin = roles.Single(r => r.BuiltInKind == BuiltInRole.SuperAdmin);
            Assert.Equal(Enum.GetValues<Permission>().Length, superAdmin.Permissions.Count);

            var settings = await db.Settings.ToDictionaryAsync(s => s.Key);
            Assert.Equal(SettingDefinitions.All.Count, settings.Count);
            Assert.Equal("60", settings["Polling.DefaultIntervalSeconds"].Value);
            Assert.True(settings["Smtp.Password"].IsSecret);
            // A secret setting is seeded with a null value and only its IsSecret flag set.
            Assert.Null(settings["Smtp.Password"].Value);

            var admin = await db.Users.SingleAsync();
            Assert.Equal(("admin", true, true, superAdmin.Id), (admin.Username, admin.IsBuiltIn, admin.MustChangePassword, admin.RoleId));
            // The stored hash, salt, algorithm and iterations verify the returned password, tying
            // the return value to the seeded user.
            Assert.True(hasher.Verify(password!, admin.PasswordHash, admin.PasswordSalt, admin.PasswordAlgorithm, admin.PasswordIterations));

            Assert.Contains(await db.DeviceTemplates.ToListAsync(), t => t.Name == "Generic SNMP Device" && t.IsBuiltIn);
            Assert.True(await db.AlertRules.AnyAsync(r => r.IsBuiltIn));
            Assert.Equal(1, await db.MonitoringInstances.CountAsync(i => i.IsDefault));
            Assert.Equal(1, await db.MonitorLogProfiles.CountAsync(p => p.CreatedByUserId == null));
            before = await CountRowsAsync(db);
        }

        await using (var db = _database.NewContext())
        {
            // A second run returns null even when given a password, and the counts below show it
            // added nothing.
            Assert.Null(await new DbInitializer(db, hasher, NullLogger<DbInitializer>.Instance).InitializeAsync("Another1", CancellationToken.None));
        }
        await using (var db = _database.NewContext())
        {
            Assert.Equal(before, await CountRowsAsync(db));
        }
    }
}

public class SeedSettingServiceTests : IClassFixture<TestDatabase>, IDisposable
{
    private readonly TestDatabase _database;
    /// <summary>
    /// A unique file name per test instance keeps key files apart; Dispose removes it.
    /// </summary>
    private readonly string _keyFile = Path.Combine(Path.GetTempPath(), $"netmon-seed-{Guid.NewGuid():N}.key");

    public SeedSettingServiceTests(TestDatabase database) => _database = database;

    public void Dispose() => File.Delete(_keyFile);

    /// <summary>
    /// Each service gets a repository and unit of work on the given context, but always the same
    /// key file.
    /// </summary>
    private SettingService NewService(NetMonDbContext db) =>
        new(new SettingRepository(db), new UnitOfWork(db), new SecretProtector(_keyFile));

    [Fact]
    public async Task Validate_refuses_unknown_keys_wrong_types_and_values_out_of_range()
    {
        await using var db = _database.NewContext();
        var service = NewService(db);

        // Validate returns null when every entry passes, and otherwise the first failing entry
        // with its key and message. 20 is the top of PingCount's range, while 21 after a valid 4
        // for the same key still fails.
        Assert.Null(service.Validate([new("Polling.PingCount", "20"), new("Smtp.UseStartTls", "False"), new("Backup.ScheduleTime", "23:30")]));
        Assert.Equal("Polling.PingCount", service.Validate([new("Polling.PingCount", "4"), new("Polling.PingCount", "21")])?.Key);
        Assert.Contains("between 1 and 20", service.Validate([new("Polling.PingCount", "0")])!.Message);
        Assert.NotNull(service.Validate([new("Polling.PingCount", "four")]));
        // A null value is refused, as are an unparsable boolean and an hour of 25.
        Assert.NotNull(service.Validate([new("Polling.PingCount", null)]));
        Assert.NotNull(service.Validate([new("Smtp.UseStartTls", "maybe")]));
        Assert.NotNull(service.Validate([new("Backup.ScheduleTime", "25:00")]));
        Assert.NotNull(service.Validate([new("No.Such.Key", "1")]));
    }

    [Fact]
    public async Task Update_stores_valid_values_protects_secrets_and_stores_nothing_for_an_invalid_one()
    {
        await using (var db = _database.NewContext())
        {
            var service = NewService(db);
            // The surrounding spaces are trimmed before the value is checked and stored.
            var stored = await service.UpdateAsync("Security.SessionMinutes", " 60 ", "test", CancellationToken.None);
            Assert.Null(stored.Failure);
            Assert.Equal("60", stored.EffectiveValue);

            // 1 is out of range for session minutes, and the stored 60 stays, as the second
            // context shows.
            var refused = await service.UpdateAsync("Security.SessionMinutes", "1", "test", CancellationToken.None);
            Assert.NotNull(refused.Failure);

            var secret = await service.UpdateAsync("Smtp.Password", "hunter2", "test", CancellationToken.None);
            Assert.Null(secret.Failure);
            // A secret's effective value is reported as null while the stored value is encrypted.
            Assert.Null(secret.EffectiveValue);
        }

        await using (var db = _database.NewContext())
        {
            Assert.Equal("60", (await db.Settings.FindAsync("Security.SessionMinutes"))!.Value);
            var password = (await db.Settings.FindAsync("Smtp.Password"))!;
            // A new protector on the same key file can decrypt what the service stored.
            var protector = new SecretProtector(_keyFile);
            Assert.True(password.IsSecret);
            Assert.True(protector.IsProtected(password.Value!));
            Assert.Equal("hunter2", protector.Unprotect(password.Value!));
        }
    }

    [Fact]
    public async Task An_environment_override_is_the_effective_value()
    {
        var definition = SettingDefinitions.Get("Terminal.ConnectTimeoutSeconds");
        // The variable name is NETMON_Settings__ followed by the key with each dot turned into a
        // double underscore.
        Assert.Equal("NETMON_Settings__Terminal__ConnectTimeoutSeconds", definition.EnvironmentVariable);
        Environment.SetEnvironmentVariable(definition.EnvironmentVariable, "30");
        try
        {
            await using var db = _database.NewContext();
            Assert.True(definition.HasEnvironmentOverride);
            // With the override set, UpdateAsync reports the environment value 30 rather than the
            // 20 just given.
            var result = await NewService(db).UpdateAsync(definition.Key, "20", "test", CancellationToken.None);
            Assert.Equal("30", result.EffectiveValue);
        }
        finally
        {
            // Environment variables are process-wide, so the finally clears this one for later
            // tests.
            Environment.SetEnvironmentVariable(definition.EnvironmentVariable, null);
        }
    }
}
