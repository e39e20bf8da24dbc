/*
 * Manages stored credential profiles: it validates and saves them, deletes them only when no live
 * device refers to them, and tests one against a live address. CreateAsync and UpdateAsync both
 * run CheckAsync first, then Apply, which copies the settings and passes each given secret through
 * the protector. Both then save through the unit of work and write an audit entry whose snapshots
 * leave every secret out. TestAsync borrows ports from a known device at the address and sends the
 * profile to one protocol test. It then stamps the profile's last use and audits the outcome,
 * success or not.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Services.Security;

/// <summary>
/// Credential profiles. Secrets are stored only as <see cref="ISecretProtector"/> output (the
/// entity's *Protected fields, with <see cref="DeviceCredential.ProtectionMode"/> naming the
/// scheme); nothing here hands a decrypted secret back. On an update a secret left null keeps the
/// stored value, and an empty one clears it.
/// </summary>
public sealed class CredentialService : ICredentialService
{
    private const int MaxNameLength = 128;
    /// <summary>
    /// SNMP gets a short timeout and a single retry per candidate target, because TestSnmpAsync may
    /// walk through several targets one after another.
    /// </summary>
    private const int SnmpTimeoutMs = 2_000;
    private const int SnmpRetries = 1;
    private const int SshTimeoutMs = 15_000;
    private const int RouterOsTimeoutMs = 5_000;
    private const int TcpTimeoutMs = 3_000;
    private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(10);

    private readonly IRepository<DeviceCredential> _credentials;
    private readonly IDeviceRepository _devices;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ISecretProtector _protector;
    private readonly ICredentialResolver _resolver;
    private readonly ISnmpClient _snmp;
    private readonly ISshCommandRunner _ssh;
    private readonly IRouterOsClientFactory _routerOs;
    private readonly IPingService _ping;
    private readonly IAuditService _audit;
    private readonly ICurrentUser _currentUser;
    private readonly ILogger<CredentialService> _logger;

    public CredentialService(
        IRepository<DeviceCredential> credentials,
        IDeviceRepository devices,
        IUnitOfWork unitOfWork,
        ISecretProtector protector,
        ICredentialResolver resolver,
        ISnmpClient snmp,
        ISshCommandRunner ssh,
        IRouterOsClientFactory routerOs,
        IPingService ping,
        IAuditService audit,
        ICurrentUser currentUser,
        ILogger<CredentialService> logger)
    {
        _credentials = credentials;
        _devices = devices;
        _unitOfWork = unitOfWork;
        _protector = protector;
        _resolver = resolver;
        _snmp = snmp;
        _ssh = ssh;
        _routerOs = routerOs;
        _ping = ping;
        _audit = audit;
        _currentUser = currentUser;
        _logger = logger;
    }

    /// <summary>
    /// In discovery order: lowest priority first, then by name. Each carries the number of devices
    /// that use it and when NetMon last used it: the last poll of those devices or its last test.
    /// </summary>
    public async Task<IReadOnlyList<DeviceCredential>> ListAsync(bool includeDisabled = true, CancellationToken ct = default)
    {
        // Disabled profiles are dropped only when includeDisabled is false.
        var credentials = await _credentials.FindAsync(c => includeDisabled || c.IsEnabled, ct);
        // All live devices that hold any credential are loaded once and then matched in memory for
        // every profile, instead of querying the devices once per profile.
        var devices = await _devices.FindAsync(d => !d.IsDeleted
            && (d.SnmpCredentialId != null || d.CliCredentialId != null || d.ApiCredentialId != null), ct);
        foreach (var credential in credentials)
        {
            // A device counts once even if it uses the same profile for more than one role, since
            // the three checks are joined with "or".
            var users = devices.Where(d => d.SnmpCredentialId == credential.Id || d.CliCredentialId == credential.Id
                || d.ApiCredentialId == credential.Id).ToList();
            // These values are set on the loaded entities and are not saved here; they only fill
            // the returned list.
            credential.UsageCount = users.Count;
            // Max over nullable times skips nulls. For example, if one device was polled at 10:00,
            // another never, and the last test ran at 09:00, the result is 10:00. It is null only
            // if nothing has a time.
            credential.LastUsedUtc = users.Select(d => d.LastPolledUtc).Append(credential.LastUsedUtc).Max();
        }
        return credentials
            .OrderBy(c => c.DiscoveryPriority)
            .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public Task<DeviceCredential?> GetAsync(int credentialId, CancellationToken ct = default) =>
        _credentials.GetByIdAsync(credentialId, ct);

    public async Task<Result<DeviceCredential>> CreateAsync(CredentialInput input, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        var credential = new DeviceCredential();
        // For a new profile the empty entity stands in as "existing", so it has no stored secrets
        // and every secret the type needs must be in the input.
        var problem = await CheckAsync(credential, input, ct);
        if (problem is not null)
        {
            return problem;
        }

        // Apply trims Name without a null check and relies on CheckAsync having rejected a blank
        // name.
        Apply(credential, input);
        // Id(credential.Id) in the audit call is read after SaveChangesAsync, once the add has
        // been saved.
        credential.CreatedUtc = DateTime.UtcNow;
        credential.CreatedByUserId = _currentUser.UserId;
        await _credentials.AddAsync(credential, ct);
        await _unitOfWork.SaveChangesAsync(ct);

        await _audit.RecordAsync(AuditAction.Create, $"Created the credential profile '{credential.Name}' ({credential.Type}).",
            nameof(DeviceCredential), Id(credential.Id), credential.Name, null, Snapshot(credential), ct: ct);
        return Result<DeviceCredential>.Success(credential);
    }

    public async Task<Result<DeviceCredential>> UpdateAsync(int credentialId, CredentialInput input, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        var credential = await _credentials.GetByIdAsync(credentialId, ct);
        if (credential is null)
        {
            return Result<DeviceCredential>.NotFound("Credential");
        }
        // Validation runs before any field is changed, so a rejected update leaves the loaded
        // entity as it was.
        var problem = await CheckAsync(credential, input, ct);
        if (problem is not null)
        {
            return problem;
        }

        // The "before" snapshot has to be taken before Apply overwrites the fields.
        var before = Snapshot(credential);
        Apply(credential, input);
        credential.UpdatedUtc = DateTime.UtcNow;
        credential.UpdatedByUserId = _currentUser.UserId;
        _credentials.Update(credential);
        await _unitOfWork.SaveChangesAsync(ct);

        await _audit.RecordAsync(AuditAction.Update, $"Updated the credential profile '{credential.Name}'.",
            nameof(DeviceCredential), Id(credential.Id), credential.Name, before, Snapshot(credential), ct: ct);
        return Result<DeviceCredential>.Success(credential);
    }

    /// <summary>Only a profile that no device uses (for SNMP, CLI or API access) can be deleted.</summary>
    public async Task<Result> DeleteAsync(int credentialId, CancellationToken ct = default)
    {
        var credential = await _credentials.GetByIdAsync(credentialId, ct);
        if (credential is null)
        {
            return Result.NotFound("Credential");
        }

        // Soft-deleted devices do not block deletion; only live devices that use the profile in
        // any of the three roles count.
        var users = await _devices.FindAsync(d => !d.IsDeleted
            && (d.SnmpCredentialId == credentialId || d.CliCredentialId == credentialId || d.ApiCredentialId == credentialId), ct);
        if (users.Count > 0)
        {
            // With one user the device is named; with more, only the count is given.
            return Result.Conflict(users.Count == 1
                ? $"The device {users[0].Name} uses this profile. Give it another one first."
                : $"{users.Count} devices use this profile. Give them another one first.");
        }

        _credentials.Remove(credential);
        await _unitOfWork.SaveChangesAsync(ct);

        // The snapshot is read from the in-memory entity after its removal was saved, so the audit
        // still records what was deleted.
        await _audit.RecordAsync(AuditAction.Delete, $"Deleted the credential profile '{credential.Name}'.",
            nameof(DeviceCredential), Id(credential.Id), credential.Name, Snapshot(credential), null, ct: ct);
        return Result.Success();
    }

    /// <summary>
    /// The ports are those of the device at that address, if there is one. SNMP: a probe with each
    /// target the resolver builds for the profile. SSH: a login. RouterOS API: a login and a print
    /// of /system/identity and /system/resource. HTTP basic and API token: a GET of the host's root
    /// page over HTTPS, then HTTP, with the credential. Telnet: whether the port answers (no login
    /// is attempted). The message says what answered.
    /// </summary>
    public async Task<Result<string>> TestAsync(int credentialId, string ipAddress, CancellationToken ct = default)
    {
        var credential = await _credentials.GetByIdAsync(credentialId, ct);
        if (credential is null)
        {
            return Result<string>.NotFound("Credential");
        }
        // Surrounding whitespace is trimmed before parsing. A null address fails the parse and
        // gets the validation message.
        if (!IPAddress.TryParse(ipAddress?.Trim(), out var address))
        {
            return Result<string>.Failure("Type a valid IP address.", ResultErrorKind.Validation);
        }

        // A device NetMon already knows at this address lends its ports; otherwise the defaults.
        var host = address.ToString();
        var known = await _devices.GetByIpAsync(host, ct);
        // The device is built only for this test and never saved. Its ports stay at the entity
        // defaults unless a known device supplies them below.
        var device = new Device { Name = host, IpAddress = host };
        if (known is not null)
        {
            (device.SnmpPort, device.SshPort, device.ApiPort, device.UseApiTls) = (known.SnmpPort, known.SshPort, known.ApiPort, known.UseApiTls);
        }
        Result<string> result;
        try
        {
            // Any type not named here, which covers HTTP basic and API token, goes to the HTTP
            // test.
            result = credential.Type switch
            {
                CredentialType.SnmpV1V2c or CredentialType.SnmpV3 => await TestSnmpAsync(device, credential, ct),
                CredentialType.SshPassword or CredentialType.SshPrivateKey => await TestSshAsync(device, credential, ct),
                CredentialType.RouterOsApi => await TestRouterOsAsync(device, credential, ct),
                CredentialType.Telnet => await TestTelnetAsync(host, ct),
                _ => await TestHttpAsync(address, credential, ct),
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancellation is rethrown only if the caller asked for it. Other cancellations,
            // such as an HTTP client timeout, fall through to the next handler and become an
            // Unavailable failure.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Testing credential {Credential} against {Host} failed", credential.Name, host);
            // The innermost exception's message is shown, because wrapped transport errors often
            // carry the useful text there.
            result = Result<string>.Failure(ex.GetBaseException().Message, ResultErrorKind.Unavailable);
        }
        // The last-use time is stamped and saved whether the test passed or failed, and ListAsync
        // then reports it.
        credential.LastUsedUtc = DateTime.UtcNow;
        await _unitOfWork.SaveChangesAsync(ct);

        // The audit line carries the success message or the error text, so the trail shows what
        // answered.
        await _audit.RecordAsync(AuditAction.ConnectivityTested,
            $"Tested the credential profile '{credential.Name}' against {host}: {(result.IsSuccess ? result.Value : result.Error)}",
            nameof(DeviceCredential), Id(credential.Id), credential.Name, success: result.IsSuccess, ct: ct);
        return result;
    }

    // ---------------------------------------------------------------------
    // Tests by protocol

    private async Task<Result<string>> TestSnmpAsync(Device device, DeviceCredential credential, CancellationToken ct)
    {
        SnmpResponse? last = null;
        SnmpTarget? lastTarget = null;
        // The resolver may yield several targets for one profile. They are probed in order and the
        // first one that succeeds ends the test.
        foreach (var target in _resolver.BuildSnmpCandidates(device, credential, SnmpTimeoutMs, SnmpRetries))
        {
            var response = await _snmp.ProbeAsync(target, ct);
            if (response.Success)
            {
                var name = response.Find("1.3.6.1.2.1.1.5.0")?.AsString();
                // Only the first line of a multi-line value is kept, so the message stays on one
                // line.
                var description = response.Find("1.3.6.1.2.1.1.1.0")?.AsString()?.Split('\n')[0].Trim();
                // Example: if version 2c answers with name "core1" and description "Switch", the
                // message is "SNMP V2c answered: core1 (Switch)", using the enum's own text for
                // the version. If both values are blank it ends with a period instead.
                return Result<string>.Success($"SNMP {target.Version} answered"
                    + (string.IsNullOrWhiteSpace(name) ? "." : $": {name}")
                    + (string.IsNullOrWhiteSpace(description) ? string.Empty : $" ({description})"));
            }
            // The last failure is kept so the message can report how the final target failed.
            last = response;
            lastTarget = target;
        }

        // If there were no targets at all, the profile is reported as incomplete (a validation
        // problem) rather than as a device that did not answer.
        return last is null || lastTarget is null
            ? Result<string>.Failure("The profile holds nothing to try over SNMP.", ResultErrorKind.Validation)
            : Result<string>.Failure(last.ErrorKind == SnmpErrorKind.Authentication
                ? $"SNMP {lastTarget.Version}: the agent rejected the credential ({last.Error ?? "authentication failed"})."
                : $"SNMP {lastTarget.Version}: {last.ErrorKind} - {last.Error ?? "no answer"}", ResultErrorKind.Unavailable);
    }

    private async Task<Result<string>> TestSshAsync(Device device, DeviceCredential credential, CancellationToken ct)
    {
        var connection = _resolver.BuildSshConnection(device, credential, SshTimeoutMs);
        // This first call shows whether the server can be reached. Its message becomes the success
        // text if the login is confirmed below.
        var (reachable, serverVersion, message) = await _ssh.TestAsync(connection, ct);
        if (!reachable)
        {
            return Result<string>.Failure(message, ResultErrorKind.Unavailable);
        }

        // A server that sent its version counts as reachable even when it refused the login, so the
        // login is confirmed on a connection that runs no command.
        try
        {
            // An empty command list with no shell means the connection only has to authenticate. A
            // refused login comes back as AuthenticationException; any other exception reaches
            // TestAsync's general handler.
            await _ssh.RunAsync(connection, Array.Empty<string>(), new SshRunOptions { UseShell = false }, ct);
        }
        catch (AuthenticationException ex)
        {
            return Result<string>.Failure(ex.Message, ResultErrorKind.Unavailable);
        }
        return Result<string>.Success(serverVersion is null ? message : $"{message} Server: {serverVersion}.");
    }

    private async Task<Result<string>> TestRouterOsAsync(Device device, DeviceCredential credential, CancellationToken ct)
    {
        // The client is disposed when this method returns, whether or not a print throws.
        await using var client = await _routerOs.ConnectAsync(_resolver.BuildRouterOsConnection(device, credential, RouterOsTimeoutMs), ct);
        // Only the first data sentence in the reply is read; if there is none, the identity stays
        // null and the message ends with a period.
        var identity = (await client.PrintAsync("/system/identity", "name", ct)).FirstOrDefault(s => s.IsData)?["name"];
        var resource = (await client.PrintAsync("/system/resource", "version,board-name", ct)).FirstOrDefault(s => s.IsData);
        // Blank parts are dropped. For example, a board name B with version V gives " (B, RouterOS
        // V).", a missing board gives " (RouterOS V).", and if neither is present nothing is
        // added.
        var details = new[] { resource?["board-name"], resource?["version"] is { } v ? "RouterOS " + v : null }
            .Where(p => !string.IsNullOrWhiteSpace(p));
        return Result<string>.Success("The RouterOS API accepted the login"
            + (identity is null ? "." : $": {identity}")
            + (details.Any() ? $" ({string.Join(", ", details)})." : string.Empty));
    }

    private async Task<Result<string>> TestTelnetAsync(string host, CancellationToken ct)
    {
        // Telnet is always probed on port 23, whatever port a known device uses, and only the
        // first probe result is read.
        var probe = (await _ping.ProbePortsAsync(host, [23], TcpTimeoutMs, ct)).FirstOrDefault();
        return probe.IsOpen
            ? Result<string>.Success("The Telnet port 23 answered"
                + (string.IsNullOrWhiteSpace(probe.Banner) ? "." : $": {probe.Banner.Trim()}")
                + " The login itself is not tried.")
            : Result<string>.Failure("Nothing answered on the Telnet port 23.", ResultErrorKind.Unavailable);
    }

    private async Task<Result<string>> TestHttpAsync(IPAddress address, DeviceCredential credential, CancellationToken ct)
    {
        var secrets = _resolver.Decrypt(credential);
        // Basic sends "username:password" in UTF-8, encoded as base64. Bearer sends the token, or
        // an empty value if the profile holds none.
        AuthenticationHeaderValue authorization = credential.Type == CredentialType.HttpBasic
            ? new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{secrets.Username}:{secrets.Password}")))
            : new("Bearer", secrets.ApiToken ?? string.Empty);
        var host = address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{address}]" : address.ToString();

        // Devices mostly carry self-signed certificates; this only checks the credential.
        using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator };
        using var client = new HttpClient(handler) { Timeout = HttpTimeout };
        HttpRequestException? failure = null;
        // HTTPS is tried first. Only an HttpRequestException, such as a refused connection or a
        // TLS failure, moves on to plain HTTP. A timeout is not caught here and ends the test
        // through TestAsync.
        foreach (var scheme in new[] { "https", "http" })
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{scheme}://{host}/");
            // The same header value is attached to both requests, so the credential is sent with
            // each attempt.
            request.Headers.Authorization = authorization;
            try
            {
                // Only the headers are awaited; the body is never read, because the status alone
                // decides the result.
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                // TrimEnd removes the trailing space when the server sends no reason phrase, so
                // "204 " becomes "204".
                var status = $"{(int)response.StatusCode} {response.ReasonPhrase}".TrimEnd();
                // Only 401 and 403 count as a refusal. Any other status, including 404 or 500,
                // means the server took the request with the credential and counts as success.
                return response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                    ? Result<string>.Failure($"{scheme.ToUpperInvariant()} answered {status}: the credential was refused.", ResultErrorKind.Unavailable)
                    : Result<string>.Success($"{scheme.ToUpperInvariant()} answered {status} with the credential.");
            }
            catch (HttpRequestException ex)
            {
                failure = ex;
            }
        }
        // The message reports why the HTTP attempt failed, because that was the last one tried.
        return Result<string>.Failure($"Nothing answered over HTTPS or HTTP: {failure?.GetBaseException().Message}", ResultErrorKind.Unavailable);
    }

    // ---------------------------------------------------------------------
    // Validation and mapping

    /// <summary>
    /// The name and the fields each type needs. A secret counts as given when the input carries one
    /// or, for a null input, when one is stored already.
    /// </summary>
    private async Task<Result<DeviceCredential>?> CheckAsync(DeviceCredential existing, CredentialInput input, CancellationToken ct)
    {
        // A null name becomes empty, and the name is trimmed before the length and duplicate
        // checks, the same way Apply stores it.
        var name = input.Name?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            return Result<DeviceCredential>.Failure("Give the profile a name.", ResultErrorKind.Validation);
        }
        if (name.Length > MaxNameLength)
        {
            return Result<DeviceCredential>.Failure($"A profile name can be at most {MaxNameLength} characters.", ResultErrorKind.Validation);
        }

        // Has says whether a secret will exist after Apply. A null input falls back to the stored
        // value; an empty input clears it and so counts as missing. A non-empty input counts even
        // if it is only whitespace.
        bool Has(string? given, string? stored) => given is null ? !string.IsNullOrEmpty(stored) : given.Length > 0;
        var hasUsername = !string.IsNullOrWhiteSpace(input.Username);
        // The first arm that matches wins, so one message is returned at a time. For example, an
        // SSH password profile missing both fields reports the user name first, and SNMP v3
        // AuthPriv missing both passphrases reports the authentication one first.
        string? missing = input.Type switch
        {
            CredentialType.SnmpV1V2c when !Has(input.ReadCommunity, existing.ReadCommunityProtected) => "Give the read community.",
            CredentialType.SnmpV3 when string.IsNullOrWhiteSpace(input.SecurityName) => "Give the SNMP v3 user name (security name).",
            CredentialType.SnmpV3 when input.SecurityLevel is SnmpSecurityLevel.AuthNoPriv or SnmpSecurityLevel.AuthPriv
                && !Has(input.AuthPassphrase, existing.AuthPassphraseProtected) => "Give the authentication passphrase.",
            CredentialType.SnmpV3 when input.SecurityLevel == SnmpSecurityLevel.AuthPriv
                && !Has(input.PrivacyPassphrase, existing.PrivacyPassphraseProtected) => "Give the privacy passphrase.",
            CredentialType.SshPassword or CredentialType.SshPrivateKey or CredentialType.RouterOsApi
                or CredentialType.Telnet or CredentialType.HttpBasic when !hasUsername => "Give the user name.",
            CredentialType.SshPassword or CredentialType.RouterOsApi or CredentialType.HttpBasic
                when !Has(input.Password, existing.PasswordProtected) => "Give the password.",
            CredentialType.SshPrivateKey when !Has(input.PrivateKeyPem, existing.PrivateKeyProtected) => "Paste the private key.",
            CredentialType.ApiToken when !Has(input.ApiToken, existing.ApiTokenProtected) => "Give the API token.",
            _ => null,
        };
        if (missing is not null)
        {
            return Result<DeviceCredential>.Failure(missing, ResultErrorKind.Validation);
        }

        // Names are compared in lower case, so "Core" and "core" clash. The profile's own Id is
        // left out, so an update may keep its name or change only its case.
        var lowered = name.ToLower();
        var existingId = existing.Id;
        if (await _credentials.AnyAsync(c => c.Id != existingId && c.Name.ToLower() == lowered, ct))
        {
            return Result<DeviceCredential>.Conflict($"A credential profile named '{name}' already exists.");
        }
        return null;
    }

    private void Apply(DeviceCredential credential, CredentialInput input)
    {
        credential.Name = input.Name.Trim();
        credential.Description = Blank(input.Description);
        credential.Type = input.Type;
        credential.SnmpVersion = input.SnmpVersion;
        credential.SecurityName = Blank(input.SecurityName);
        credential.SecurityLevel = input.SecurityLevel;
        credential.AuthProtocol = input.AuthProtocol;
        credential.PrivacyProtocol = input.PrivacyProtocol;
        credential.ContextName = Blank(input.ContextName);
        credential.EngineId = Blank(input.EngineId);
        credential.Username = Blank(input.Username);
        credential.IsEnabled = input.IsEnabled;
        credential.UseInDiscovery = input.UseInDiscovery;
        credential.DiscoveryPriority = input.DiscoveryPriority;

        // Set by Secret whenever the input touched any secret field, whether it set a value or
        // cleared one.
        var written = false;
        credential.ReadCommunityProtected = Secret(input.ReadCommunity, credential.ReadCommunityProtected, ref written);
        credential.WriteCommunityProtected = Secret(input.WriteCommunity, credential.WriteCommunityProtected, ref written);
        credential.AuthPassphraseProtected = Secret(input.AuthPassphrase, credential.AuthPassphraseProtected, ref written);
        credential.PrivacyPassphraseProtected = Secret(input.PrivacyPassphrase, credential.PrivacyPassphraseProtected, ref written);
        credential.PasswordProtected = Secret(input.Password, credential.PasswordProtected, ref written);
        credential.PrivateKeyProtected = Secret(input.PrivateKeyPem, credential.PrivateKeyProtected, ref written);
        credential.PrivateKeyPassphraseProtected = Secret(input.PrivateKeyPassphrase, credential.PrivateKeyPassphraseProtected, ref written);
        credential.EnablePasswordProtected = Secret(input.EnablePassword, credential.EnablePasswordProtected, ref written);
        credential.ApiTokenProtected = Secret(input.ApiToken, credential.ApiTokenProtected, ref written);

        // The mode names how the secrets just written were protected; a profile that keeps all its
        // stored secrets keeps its mode.
        if (written || credential.Id == 0)
        {
            credential.ProtectionMode = _protector.Mode;
        }
    }

    /// <summary>Null keeps the stored value, empty clears it, anything else is protected and stored.</summary>
    private string? Secret(string? given, string? stored, ref bool written)
    {
        if (given is null)
        {
            // Null means "not given", so the stored protected value is returned unchanged and
            // written stays false.
            return stored;
        }
        written = true;
        // Both a new value and a clearing count as writes. For example, Password "" stores null
        // and sets written, so Apply then stamps the current protection mode.
        return given.Length == 0 ? null : _protector.Protect(given);
    }

    /// <summary>
    /// Optional text settings are stored either trimmed or as null, never as blank strings.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The invariant culture keeps the id text the same whatever the server's locale.
    /// </summary>
    private static string Id(int id) => id.ToString(CultureInfo.InvariantCulture);

    /// <summary>What the audit trail keeps of a profile: settings, never a secret.</summary>
    private static object Snapshot(DeviceCredential credential) => new
    {
        credential.Name,
        Type = credential.Type.ToString(),
        credential.SnmpVersion,
        credential.SecurityName,
        credential.SecurityLevel,
        credential.Username,
        credential.IsEnabled,
        credential.UseInDiscovery,
        credential.DiscoveryPriority,
    };
}
