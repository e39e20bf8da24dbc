using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Infrastructure.Security;

/// <summary>
/// Turns a device and one of its credential rows into transport settings. The host is the device's
/// IP address, or its hostname when no address is stored; a port of zero or less falls back to the
/// protocol's default. Stored values that <see cref="ISecretProtector.IsProtected"/> does not
/// recognise are taken as plain text.
/// </summary>
public sealed class CredentialResolver(ISecretProtector protector) : ICredentialResolver
{
    /// <summary>Strongest first, as SNMP has no negotiation: "Auto" means trying these in turn.</summary>
    private static readonly SnmpAuthProtocol[] AutoAuthProtocols =
        [SnmpAuthProtocol.Sha512, SnmpAuthProtocol.Sha384, SnmpAuthProtocol.Sha256, SnmpAuthProtocol.Sha1, SnmpAuthProtocol.Md5];

    private static readonly SnmpPrivacyProtocol[] AutoPrivacyProtocols =
        [SnmpPrivacyProtocol.Aes256, SnmpPrivacyProtocol.Aes192, SnmpPrivacyProtocol.Aes128, SnmpPrivacyProtocol.TripleDes, SnmpPrivacyProtocol.Des];

    /// <summary>
    /// The first of <see cref="BuildSnmpCandidates"/>: the configured community version, or for v3
    /// the strongest protocols an "Auto" setting stands for. Throws
    /// <see cref="ArgumentException"/> for a credential that is not an SNMP one.
    /// </summary>
    public SnmpTarget BuildSnmpTarget(Device device, DeviceCredential credential, int defaultTimeoutMs, int defaultRetries)
    {
        var candidates = BuildSnmpCandidates(device, credential, defaultTimeoutMs, defaultRetries);
        return candidates.Count > 0
            ? candidates[0]
            : throw new ArgumentException($"Credential '{credential.Name}' is not an SNMP credential.", nameof(credential));
    }

    /// <summary>
    /// SNMP v1/v2c: the configured version, then the other community version with the same read
    /// community. SNMP v3: one target per protocol combination, an "Auto" protocol expanded
    /// strongest first (authentication in the outer loop); the security level decides which of
    /// authentication and privacy apply. The device's SNMP timeout wins over the default when set.
    /// Any other credential type gives an empty list.
    /// </summary>
    public IReadOnlyList<SnmpTarget> BuildSnmpCandidates(Device device, DeviceCredential credential, int defaultTimeoutMs, int defaultRetries)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(credential);

        var template = new SnmpTarget
        {
            Host = HostOf(device),
            Port = device.SnmpPort > 0 ? device.SnmpPort : 161,
            TimeoutMs = device.SnmpTimeoutMs > 0 ? device.SnmpTimeoutMs : defaultTimeoutMs,
            Retries = defaultRetries,
        };

        switch (credential.Type)
        {
            case CredentialType.SnmpV1V2c:
            {
                // SnmpVersion is not kept in step with Type, so anything but V1 reads as v2c here.
                var community = Reveal(credential.ReadCommunityProtected);
                var (first, second) = credential.SnmpVersion == SnmpVersion.V1
                    ? (SnmpVersion.V1, SnmpVersion.V2c)
                    : (SnmpVersion.V2c, SnmpVersion.V1);
                return
                [
                    template with { Version = first, Community = community },
                    template with { Version = second, Community = community },
                ];
            }

            case CredentialType.SnmpV3:
            {
                var level = credential.SecurityLevel;
                var authenticates = level is SnmpSecurityLevel.AuthNoPriv or SnmpSecurityLevel.AuthPriv;
                var encrypts = level == SnmpSecurityLevel.AuthPriv;
                var authPassphrase = authenticates ? Reveal(credential.AuthPassphraseProtected) : null;
                var privacyPassphrase = encrypts ? Reveal(credential.PrivacyPassphraseProtected) : null;

                SnmpAuthProtocol[] authProtocols = !authenticates ? [SnmpAuthProtocol.None]
                    : credential.AuthProtocol == SnmpAuthProtocol.Auto ? AutoAuthProtocols
                    : [credential.AuthProtocol];
                SnmpPrivacyProtocol[] privacyProtocols = !encrypts ? [SnmpPrivacyProtocol.None]
                    : credential.PrivacyProtocol == SnmpPrivacyProtocol.Auto ? AutoPrivacyProtocols
                    : [credential.PrivacyProtocol];

                return authProtocols
                    .SelectMany(auth => privacyProtocols.Select(privacy => template with
                    {
                        Version = SnmpVersion.V3,
                        Community = null,
                        SecurityName = credential.SecurityName,
                        SecurityLevel = level,
                        AuthProtocol = auth,
                        AuthPassphrase = authPassphrase,
                        PrivacyProtocol = privacy,
                        PrivacyPassphrase = privacyPassphrase,
                        ContextName = credential.ContextName,
                        EngineId = credential.EngineId,
                    }))
                    .ToList();
            }

            default:
                return [];
        }
    }

    public DecryptedCredential Decrypt(DeviceCredential credential)
    {
        ArgumentNullException.ThrowIfNull(credential);
        return new DecryptedCredential(
            credential.Id,
            credential.Username,
            Reveal(credential.PasswordProtected),
            Reveal(credential.PrivateKeyProtected),
            Reveal(credential.PrivateKeyPassphraseProtected),
            Reveal(credential.EnablePasswordProtected),
            Reveal(credential.ApiTokenProtected));
    }

    /// <summary>Port <see cref="Device.SshPort"/>, or 22.</summary>
    public SshConnection BuildSshConnection(Device device, DeviceCredential credential, int timeoutMs)
    {
        ArgumentNullException.ThrowIfNull(device);
        var secrets = Decrypt(credential);
        return new SshConnection(
            HostOf(device),
            device.SshPort > 0 ? device.SshPort : 22,
            secrets.Username ?? string.Empty,
            secrets.Password,
            secrets.PrivateKeyPem,
            secrets.PrivateKeyPassphrase,
            secrets.EnablePassword,
            timeoutMs);
    }

    /// <summary>
    /// Port <see cref="Device.ApiPort"/> as stored (UseApiTls does not change it), or 8728 / 8729
    /// (api-ssl) when none is stored; TLS follows <see cref="Device.UseApiTls"/>.
    /// </summary>
    public RouterOsConnection BuildRouterOsConnection(Device device, DeviceCredential credential, int timeoutMs)
    {
        ArgumentNullException.ThrowIfNull(device);
        var secrets = Decrypt(credential);
        return new RouterOsConnection(
            HostOf(device),
            device.ApiPort > 0 ? device.ApiPort : device.UseApiTls ? 8729 : 8728,
            secrets.Username ?? string.Empty,
            secrets.Password ?? string.Empty,
            UseTls: device.UseApiTls,
            TimeoutMs: timeoutMs);
    }

    private static string HostOf(Device device) =>
        string.IsNullOrWhiteSpace(device.IpAddress) ? device.Hostname?.Trim() ?? string.Empty : device.IpAddress.Trim();

    private string? Reveal(string? stored) =>
        stored is not null && protector.IsProtected(stored) ? protector.Unprotect(stored) : stored;
}
