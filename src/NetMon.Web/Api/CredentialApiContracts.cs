/*
 * Builds the outward shape of a stored device credential. Descriptive and settings fields are
 * copied one to one, and every protected secret becomes a yes-or-no flag. The static From method
 * is the only path shown from the DeviceCredential entity to this response, so any field added to
 * the record must also be set there. A separate one-field record carries the text result of a
 * credential test.
 */
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>
/// Immutable response record; Name is required, so any object initializer outside From must also
/// set it.
/// </summary>
public sealed record CredentialResponse
{
    public int Id { get; init; }
    public required string Name { get; init; }
    public string? Description { get; init; }
    public CredentialType Type { get; init; }
    public SecretProtectionMode ProtectionMode { get; init; }
    public bool IsSnmp { get; init; }
    public SnmpVersion SnmpVersion { get; init; }
    /// <summary>
    /// Each Has flag reports only whether a value is present; the protected value itself has no
    /// property on this record.
    /// </summary>
    public bool HasReadCommunity { get; init; }
    public bool HasWriteCommunity { get; init; }
    public string? SecurityName { get; init; }
    public SnmpSecurityLevel SecurityLevel { get; init; }
    public SnmpAuthProtocol AuthProtocol { get; init; }
    public bool HasAuthPassphrase { get; init; }
    public SnmpPrivacyProtocol PrivacyProtocol { get; init; }
    public bool HasPrivacyPassphrase { get; init; }
    public string? ContextName { get; init; }
    public string? EngineId { get; init; }
    public string? Username { get; init; }
    public bool HasPassword { get; init; }
    public bool HasPrivateKey { get; init; }
    public bool HasPrivateKeyPassphrase { get; init; }
    public bool HasEnablePassword { get; init; }
    public bool HasApiToken { get; init; }
    public bool IsEnabled { get; init; }
    public bool UseInDiscovery { get; init; }
    public int DiscoveryPriority { get; init; }
    public DateTime? LastUsedUtc { get; init; }
    public int UsageCount { get; init; }
    public DateTime CreatedUtc { get; init; }
    public DateTime? UpdatedUtc { get; init; }

    /// <summary>
    /// Each Has flag is true only when the matching protected string holds at least one
    /// non-whitespace character, so null, empty and blank values all read as absent; for example, a
    /// PasswordProtected of three spaces gives HasPassword false. Nullable timestamps pass through
    /// unchanged.
    /// </summary>
    public static CredentialResponse From(DeviceCredential credential) => new()
    {
        Id = credential.Id,
        Name = credential.Name,
        Description = credential.Description,
        Type = credential.Type,
        ProtectionMode = credential.ProtectionMode,
        IsSnmp = credential.IsSnmp,
        SnmpVersion = credential.SnmpVersion,
        HasReadCommunity = !string.IsNullOrWhiteSpace(credential.ReadCommunityProtected),
        HasWriteCommunity = !string.IsNullOrWhiteSpace(credential.WriteCommunityProtected),
        SecurityName = credential.SecurityName,
        SecurityLevel = credential.SecurityLevel,
        AuthProtocol = credential.AuthProtocol,
        HasAuthPassphrase = !string.IsNullOrWhiteSpace(credential.AuthPassphraseProtected),
        PrivacyProtocol = credential.PrivacyProtocol,
        HasPrivacyPassphrase = !string.IsNullOrWhiteSpace(credential.PrivacyPassphraseProtected),
        ContextName = credential.ContextName,
        EngineId = credential.EngineId,
        Username = credential.Username,
        HasPassword = !string.IsNullOrWhiteSpace(credential.PasswordProtected),
        HasPrivateKey = !string.IsNullOrWhiteSpace(credential.PrivateKeyProtected),
        HasPrivateKeyPassphrase = !string.IsNullOrWhiteSpace(credential.PrivateKeyPassphraseProtected),
        HasEnablePassword = !string.IsNullOrWhiteSpace(credential.EnablePasswordProtected),
        HasApiToken = !string.IsNullOrWhiteSpace(credential.ApiTokenProtected),
        IsEnabled = credential.IsEnabled,
        UseInDiscovery = credential.UseInDiscovery,
        DiscoveryPriority = credential.DiscoveryPriority,
        LastUsedUtc = credential.LastUsedUtc,
        UsageCount = credential.UsageCount,
        CreatedUtc = credential.CreatedUtc,
        UpdatedUtc = credential.UpdatedUtc
    };
}

/// <summary>
/// Positional record whose single Message property holds the text for a credential test result.
/// </summary>
public sealed record CredentialTestResponse(string Message);
