using System.Diagnostics.CodeAnalysis;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Application input used to create or replace a device credential.
/// </summary>
public sealed record CredentialInput
{
    /// <summary>
    /// Gets the credential display name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets an optional credential description.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// Gets the credential type.
    /// </summary>
    public CredentialType Type { get; init; }

    /// <summary>
    /// Gets the SNMP protocol version for SNMP credentials.
    /// </summary>
    public SnmpVersion SnmpVersion { get; init; } = SnmpVersion.V2c;

    /// <summary>
    /// Gets the SNMPv1 or SNMPv2c read community.
    /// </summary>
    public string? ReadCommunity { get; init; }

    /// <summary>
    /// Gets the SNMPv1 or SNMPv2c write community.
    /// </summary>
    public string? WriteCommunity { get; init; }

    /// <summary>
    /// Gets the SNMPv3 security name.
    /// </summary>
    public string? SecurityName { get; init; }

    /// <summary>
    /// Gets the SNMPv3 security level.
    /// </summary>
    public SnmpSecurityLevel SecurityLevel { get; init; }

    /// <summary>
    /// Gets the SNMPv3 authentication protocol.
    /// </summary>
    public SnmpAuthProtocol AuthProtocol { get; init; } = SnmpAuthProtocol.None;

    /// <summary>
    /// Gets the SNMPv3 authentication passphrase.
    /// </summary>
    public string? AuthPassphrase { get; init; }

    /// <summary>
    /// Gets the SNMPv3 privacy protocol.
    /// </summary>
    public SnmpPrivacyProtocol PrivacyProtocol { get; init; } = SnmpPrivacyProtocol.None;

    /// <summary>
    /// Gets the SNMPv3 privacy passphrase.
    /// </summary>
    public string? PrivacyPassphrase { get; init; }

    /// <summary>
    /// Gets the SNMPv3 context name.
    /// </summary>
    public string? ContextName { get; init; }

    /// <summary>
    /// Gets the SNMPv3 engine identifier.
    /// </summary>
    public string? EngineId { get; init; }

    /// <summary>
    /// Gets the SSH username.
    /// </summary>
    public string? Username { get; init; }

    /// <summary>
    /// Gets the SSH write or authentication password.
    /// </summary>
    public string? Password { get; init; }

    /// <summary>
    /// Gets the SSH private key PEM text.
    /// </summary>
    public string? PrivateKeyPem { get; init; }

    /// <summary>
    /// Gets the SSH private key passphrase.
    /// </summary>
    public string? PrivateKeyPassphrase { get; init; }

    /// <summary>
    /// Gets the enable-mode password.
    /// </summary>
    public string? EnablePassword { get; init; }

    /// <summary>
    /// Gets the HTTPS API bearer token or secret token.
    /// </summary>
    public string? ApiToken { get; init; }

    /// <summary>
    /// Gets a value indicating whether this credential may be used.
    /// </summary>
    public bool IsEnabled { get; init; } = true;

    /// <summary>
    /// Gets a value indicating whether this credential may be considered during discovery.
    /// </summary>
    public bool UseInDiscovery { get; init; } = true;

    /// <summary>
    /// Gets the discovery priority.
    /// </summary>
    public int DiscoveryPriority { get; init; } = 100;
}
