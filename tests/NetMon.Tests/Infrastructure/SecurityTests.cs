/*
 * Tests PBKDF2 password hashing with its rehash check and password policy, random tokens and their
 * hashes, and secret protection with a key file. Also tests the resolver that turns stored
 * credentials into SNMP, SSH and RouterOS API settings, and the user, role and setting
 * repositories on a test database. The resolver tests protect the credential fields with a real
 * protector, so the resolver must decrypt them to give the plain values asserted. Repository tests
 * write through one context and read through fresh ones, so they check what reached the database,
 * not the change tracker.
 */
using System.Security.Cryptography;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Infrastructure.Data;
using NetMon.Infrastructure.Security;

namespace NetMon.Tests.Infrastructure;

public class SecurityPasswordHasherTests
{
    private readonly PasswordHasher _hasher = new();

    [Fact]
    public void A_hash_verifies_its_password_only_and_older_parameters_ask_for_a_rehash()
    {
        // Hash returns the encoded hash and salt with the algorithm name and iteration count,
        // which Verify and NeedsRehash take back to rebuild the same derivation.
        var (hash, salt, algorithm, iterations) = _hasher.Hash("Correct horse 1");

        Assert.True(_hasher.Verify("Correct horse 1", hash, salt, algorithm, iterations));
        // A one-letter case change fails, and so does naming another algorithm with otherwise
        // matching inputs.
        Assert.False(_hasher.Verify("correct horse 1", hash, salt, algorithm, iterations));
        Assert.False(_hasher.Verify("Correct horse 1", hash, salt, "BCRYPT", iterations));
        Assert.False(_hasher.NeedsRehash(algorithm, iterations));

        // A hash made with fewer rounds still verifies, and is marked for an upgrade.
        var saltBytes = Convert.FromBase64String(salt);
        // A hash rebuilt by hand with PBKDF2-SHA256, 10,000 iterations and 32 bytes from the same
        // salt is accepted, so Verify derives with the count it is given, not its current one.
        var older = Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2("Correct horse 1", saltBytes, 10_000, HashAlgorithmName.SHA256, 32));
        Assert.True(_hasher.Verify("Correct horse 1", older, salt, algorithm, 10_000));
        Assert.True(_hasher.NeedsRehash(algorithm, 10_000));
        // NeedsRehash flags both a lower iteration count and a different algorithm name.
        Assert.True(_hasher.NeedsRehash("PBKDF2-SHA1", iterations));
    }

    [Fact]
    public void The_policy_lists_its_rules_for_short_samples_and_accepts_a_good_password()
    {
        // Each one-letter sample breaks several rules. Union drops messages both samples return,
        // leaving four distinct rules.
        var rules = _hasher.ValidatePolicy("a").Union(_hasher.ValidatePolicy("A")).ToList();

        Assert.Equal(4, rules.Count);
        Assert.Contains(rules, r => r.Contains("8 characters"));
        // Eight characters with an upper-case letter, a lower-case letter and a digit pass every
        // rule.
        Assert.Empty(_hasher.ValidatePolicy("Abcdefg1"));
    }

    [Fact]
    public void Tokens_are_random_and_their_hash_is_deterministic()
    {
        var token = PasswordHasher.GenerateToken(32);

        Assert.NotEqual(token, PasswordHasher.GenerateToken(32));
        // 32 random bytes are 256 bits. Unpadded base64 carries 6 bits per character, so 256 / 6 =
        // 42.7 rounds up to 43.
        Assert.Equal(43, token.Length);
        // The same token must always give the same hash so it can be looked up by hash, and one
        // extra character must change it.
        Assert.Equal(PasswordHasher.HashToken(token), PasswordHasher.HashToken(token));
        Assert.NotEqual(PasswordHasher.HashToken(token), PasswordHasher.HashToken(token + "x"));
    }
}

public sealed class SecuritySecretProtectorTests : IDisposable
{
    /// <summary>
    /// xUnit builds the class for each test, so each test gets its own temporary directory, removed
    /// in Dispose.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("netmon-secrets").FullName;

    /// <summary>
    /// The config subdirectory does not exist yet, so the protector must create it when it writes
    /// the key.
    /// </summary>
    private string KeyFile => Path.Combine(_directory, "config", "secrets.key");

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void Secrets_round_trip_through_an_owner_only_key_file_and_are_recognised()
    {
        var protector = new SecretProtector(KeyFile);
        var first = protector.Protect("s3cret community");
        var second = protector.Protect("s3cret community");

        // Protecting the same text twice gives different outputs, so each call adds randomness.
        Assert.NotEqual(first, second);
        Assert.True(protector.IsProtected(first));
        Assert.False(protector.IsProtected("s3cret community"));
        Assert.Equal(SecretProtectionMode.AesKeyFile, protector.Mode);

        // Another instance reads the key file that the first one created.
        Assert.Equal("s3cret community", new SecretProtector(KeyFile).Unprotect(first));
        // 32 bytes is 256 bits of key.
        Assert.Equal(32, File.ReadAllBytes(KeyFile).Length);
        if (!OperatingSystem.IsWindows())
        {
            // On Unix the key file must be readable and writable by its owner only, mode 0600.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(KeyFile));
        }

        // Text that was never protected, or text protected under another file's freshly made key,
        // is rejected with a CryptographicException or a subtype instead of being returned.
        Assert.ThrowsAny<CryptographicException>(() => protector.Unprotect("plain text"));
        var otherKey = new SecretProtector(Path.Combine(_directory, "other.key"));
        Assert.ThrowsAny<CryptographicException>(() => otherKey.Unprotect(first));
    }
}

public sealed class SecurityCredentialResolverTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("netmon-resolver").FullName;
    private readonly SecretProtector _protector;
    private readonly CredentialResolver _resolver;

    /// <summary>
    /// The resolver shares this protector, so it can decrypt whatever the tests protect with it.
    /// </summary>
    public SecurityCredentialResolverTests()
    {
        _protector = new SecretProtector(Path.Combine(_directory, "secrets.key"));
        _resolver = new CredentialResolver(_protector);
    }

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void A_community_credential_tries_its_version_then_the_other_one()
    {
        // A device timeout of 0 makes the resolver use the 2000 ms passed in, as the assertions
        // below expect.
        var device = new Device { IpAddress = "127.0.0.1", SnmpPort = 1161, SnmpTimeoutMs = 0 };
        var credential = new DeviceCredential
        {
            Type = CredentialType.SnmpV1V2c,
            SnmpVersion = SnmpVersion.V2c,
            ReadCommunityProtected = _protector.Protect("private-ro"),
        };

        // A v2c credential yields v2c first and then v1, both with the decrypted community.
        var candidates = _resolver.BuildSnmpCandidates(device, credential, 2000, 1);

        Assert.Equal(new[] { SnmpVersion.V2c, SnmpVersion.V1 }, candidates.Select(c => c.Version));
        Assert.All(candidates, c =>
        {
            Assert.Equal("private-ro", c.Community);
            Assert.Equal(("127.0.0.1", 1161, 2000, 1), (c.Host, c.Port, c.TimeoutMs, c.Retries));
        });
        // BuildSnmpTarget gives the first candidate, and an SSH credential gives no SNMP
        // candidates at all.
        Assert.Equal(candidates[0], _resolver.BuildSnmpTarget(device, credential, 2000, 1));
        Assert.Empty(_resolver.BuildSnmpCandidates(device, new DeviceCredential { Type = CredentialType.SshPassword }, 2000, 1));
    }

    [Fact]
    public void A_v3_credential_expands_auto_strongest_first_and_decrypts_its_passphrases()
    {
        // With no SnmpPort set the default 161 applies, and the device's 5000 ms timeout wins over
        // the 2000 passed in.
        var device = new Device { IpAddress = "127.0.0.1", SnmpTimeoutMs = 5000 };
        var credential = new DeviceCredential
        {
            Type = CredentialType.SnmpV3,
            SecurityName = "monitor",
            SecurityLevel = SnmpSecurityLevel.AuthPriv,
            AuthProtocol = SnmpAuthProtocol.Auto,
            AuthPassphraseProtected = _protector.Protect("auth-pass"),
            PrivacyProtocol = SnmpPrivacyProtocol.Aes128,
            PrivacyPassphraseProtected = _protector.Protect("priv-pass"),
        };

        // Auto expands to one candidate per auth protocol, from SHA-512 down to MD5, each with the
        // same decrypted passphrases.
        var candidates = _resolver.BuildSnmpCandidates(device, credential, 2000, 1);

        Assert.Equal(
            new[] { SnmpAuthProtocol.Sha512, SnmpAuthProtocol.Sha384, SnmpAuthProtocol.Sha256, SnmpAuthProtocol.Sha1, SnmpAuthProtocol.Md5 },
            candidates.Select(c => c.AuthProtocol));
        Assert.All(candidates, c =>
        {
            Assert.Equal((SnmpVersion.V3, "monitor", SnmpPrivacyProtocol.Aes128), (c.Version, c.SecurityName, c.PrivacyProtocol));
            Assert.Equal(("auth-pass", "priv-pass"), (c.AuthPassphrase, c.PrivacyPassphrase));
            Assert.Equal((161, 5000), (c.Port, c.TimeoutMs));
        });

        // Without privacy, the privacy protocol and passphrase are dropped.
        credential.SecurityLevel = SnmpSecurityLevel.AuthNoPriv;
        credential.AuthProtocol = SnmpAuthProtocol.Sha256;
        var single = Assert.Single(_resolver.BuildSnmpCandidates(device, credential, 2000, 1));
        Assert.Equal((SnmpAuthProtocol.Sha256, SnmpPrivacyProtocol.None, (string?)null), (single.AuthProtocol, single.PrivacyProtocol, single.PrivacyPassphrase));
    }

    [Fact]
    public void Cli_and_api_connections_carry_the_device_ports_and_decrypted_secrets()
    {
        var device = new Device { IpAddress = "127.0.0.1", SshPort = 2222, ApiPort = 8729, UseApiTls = true };
        var credential = new DeviceCredential
        {
            Id = 7,
            Type = CredentialType.SshPassword,
            Username = "netops",
            PasswordProtected = _protector.Protect("pw"),
            EnablePasswordProtected = "legacy-plain",
        };

        // The enable password was stored unprotected and comes back unchanged, while the protected
        // password is decrypted. The SSH port comes from the device and the timeout from the
        // argument.
        var ssh = _resolver.BuildSshConnection(device, credential, 12_000);
        Assert.Equal(("127.0.0.1", 2222, "netops", "pw", "legacy-plain", 12_000),
            (ssh.Host, ssh.Port, ssh.Username, ssh.Password, ssh.EnablePassword, ssh.TimeoutMs));

        // The API connection takes the device's API port and TLS flag, and the same decrypted
        // password.
        var api = _resolver.BuildRouterOsConnection(device, credential, 5000);
        Assert.Equal((8729, true, "pw"), (api.Port, api.UseTls, api.Password));
    }
}

public class SecurityRepositoryTests : IClassFixture<TestDatabase>
{
    private readonly TestDatabase _database;

    /// <summary>
    /// IClassFixture shares one TestDatabase among this class's tests, so one test's rows stay
    /// visible to the others.
    /// </summary>
    public SecurityRepositoryTests(TestDatabase database) => _database = database;

    [Fact]
    public async Task Sessions_are_found_by_hash_with_their_role_and_revoked_in_one_statement()
    {
        int userId;
        await using (var db = _database.NewContext())
        {
            var role = new Role { Name = "Sessions", Permissions = [new RolePermission { Permission = Permission.DeviceView }] };
            var user = new User { Username = "Session.User", DisplayName = "S", Role = role };
            db.Users.Add(user);
            // Saving first gives the user its generated Id for the sessions below.
            await db.SaveChangesAsync();
            userId = user.Id;

            var users = new UserRepository(db);
            await users.AddSessionAsync(new UserSession { UserId = userId, TokenHash = "live", ExpiresUtc = DateTime.UtcNow.AddHours(1) });
            await users.AddSessionAsync(new UserSession { UserId = userId, TokenHash = "old", ExpiresUtc = DateTime.UtcNow.AddHours(-1) });
            // AddSessionAsync leaves saving to the unit of work.
            await using (var other = _database.NewContext())
            {
                // A separate context finding nothing shows the sessions are only tracked so far,
                // not written.
                Assert.Empty(await new UserRepository(other).ListSessionsAsync(userId, activeOnly: false));
            }

            await new UnitOfWork(db).SaveChangesAsync();
        }

        await using (var db = _database.NewContext())
        {
            var users = new UserRepository(db);
            // The lower-case name finds the user stored as Session.User, so the lookup ignores
            // case.
            Assert.Equal(userId, (await users.GetByUsernameAsync("session.user"))?.Id);

            var session = await users.GetSessionAsync("live");
            // The session comes back with its user, role and permissions loaded.
            Assert.Equal(Permission.DeviceView, session?.User?.Role?.Permissions.Single().Permission);
            // activeOnly leaves out the session that expired an hour ago.
            Assert.Single(await users.ListSessionsAsync(userId, activeOnly: true));
            Assert.Equal(2, (await users.ListSessionsAsync(userId, activeOnly: false)).Count);

            // Only the live session counts, the tracked copy follows, and nothing is left to save.
            Assert.Equal(1, await users.RevokeSessionsAsync(userId, "Password changed"));
            Assert.True(session!.IsRevoked);
            Assert.Equal(0, await db.SaveChangesAsync());
        }

        await using (var db = _database.NewContext())
        {
            var users = new UserRepository(db);
            Assert.Equal("Password changed", (await users.GetSessionAsync("live"))?.RevokedReason);
            // Only the expired session is deleted; the revoked live one stays.
            Assert.Equal(1, await users.DeleteExpiredSessionsAsync());
            Assert.Null(await users.GetSessionAsync("old"));
        }
    }

    [Fact]
    public async Task Only_enabled_users_of_the_built_in_super_admin_role_count_as_super_admins()
    {
        await using (var db = _database.NewContext())
        {
            var superAdmin = new Role { Name = "Super administrator", IsBuiltIn = true, BuiltInKind = BuiltInRole.SuperAdmin };
            var administrator = new Role { Name = "Administrator", IsBuiltIn = true, BuiltInKind = BuiltInRole.Administrator };
            db.Users.AddRange(
                new User { Username = "root1", Role = superAdmin },
                new User { Username = "root2", Role = superAdmin, IsEnabled = false },
                new User { Username = "admin1", Role = administrator });
            await db.SaveChangesAsync();
        }

        await using (var db = _database.NewContext())
        {
            // root2 is disabled and admin1 has another built-in role, so only root1 counts.
            Assert.Equal(1, await new UserRepository(db).CountSuperAdminsAsync());
            Assert.Equal("Super administrator", (await new RoleRepository(db).GetBuiltInAsync(BuiltInRole.SuperAdmin))?.Name);
        }
    }

    [Fact]
    public async Task Settings_upsert_and_delete_are_saved_by_the_unit_of_work()
    {
        await using (var db = _database.NewContext())
        {
            var settings = new SettingRepository(db);
            // The first UpsertAsync of a key inserts it; a later one with the same key updates the
            // value instead of adding a row.
            await settings.UpsertAsync(new Setting { Key = "Polling.PingCount", Value = "4", Category = "Polling", DataType = "int" });
            await settings.UpsertAsync(new Setting { Key = "Smtp.Host", Value = "127.0.0.1", Category = "Smtp" });
            await new UnitOfWork(db).SaveChangesAsync();
        }

        await using (var db = _database.NewContext())
        {
            var settings = new SettingRepository(db);
            await settings.UpsertAsync(new Setting { Key = "Polling.PingCount", Value = "6", Category = "Polling", DataType = "int" });
            await settings.DeleteAsync("Smtp.Host");
            await new UnitOfWork(db).SaveChangesAsync();
        }

        await using (var db = _database.NewContext())
        {
            var settings = new SettingRepository(db);
            Assert.Equal("6", (await settings.GetAsync("Polling.PingCount"))?.Value);
            Assert.Null(await settings.GetAsync("Smtp.Host"));
            // ListAsync filters by category, and after the delete only one Polling setting is
            // left.
            Assert.Single(await settings.ListAsync("Polling"));
        }
    }
}
