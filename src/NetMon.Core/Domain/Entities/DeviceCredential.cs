using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>
/// Reusable credentials holding either SNMP community/v3 settings, SSH CLI credentials or
/// RouterOS API logins. Secret values are persisted in protected form, never in clear text.
/// </summary>
public class DeviceCredential : EntityBase, IAuditableEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }

    public CredentialType Type { get; set; }
    public SecretProtectionMode ProtectionMode { get; set; }
    /// <summary>
    /// True for both SNMP credential types. SnmpVersion is a separate setting that defaults to V2c
    /// and is not kept in step with Type.
    /// </summary>
    public bool IsSnmp => Type is CredentialType.SnmpV1V2c or CredentialType.SnmpV3;

    // --- SNMP / SNMPv3 ---
    public SnmpVersion SnmpVersion { get; set; } = SnmpVersion.V2c;

    /// <summary>Read community (protected).</summary>
    public string? ReadCommunityProtected { get; set; }

    /// <summary>Write community (protected).</summary>
    public string? WriteCommunityProtected { get; set; }

    // SNMPv3
    public string? SecurityName { get; set; }
    public SnmpSecurityLevel SecurityLevel { get; set; }
    public SnmpAuthProtocol AuthProtocol { get; set; }
    public string? AuthPassphraseProtected { get; set; }
    public SnmpPrivacyProtocol PrivacyProtocol { get; set; }
    public string? PrivacyPassphraseProtected { get; set; }
    public string? ContextName { get; set; }
    public string? EngineId { get; set; }

    // --- SSH / RouterOS ---
    public string? Username { get; set; }
    /// <summary>
    /// Username is plain text; only the fields ending in Protected hold protected values.
    /// </summary>
    public string? PasswordProtected { get; set; }

    /// <summary>SSH private key (protected).</summary>
    public string? PrivateKeyProtected { get; set; }
    public string? PrivateKeyPassphraseProtected { get; set; }
    public string? EnablePasswordProtected { get; set; }

    /// <summary>API token (protected).</summary>
    public string? ApiTokenProtected { get; set; }

    // --- Behaviour ---
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// Independent of IsEnabled; both default to true.
    /// </summary>
    public bool UseInDiscovery { get; set; } = true;

    /// <summary>Lower values are tried first during discovery.</summary>
    public int DiscoveryPriority { get; set; } = 100;

    /// <summary>
    /// Usage tracking starts empty, with no last-used time and a count of 0.
    /// </summary>
    public DateTime? LastUsedUtc { get; set; }
    public int UsageCount { get; set; }

    public int? CreatedByUserId { get; set; }
    public int? UpdatedByUserId { get; set; }
}
