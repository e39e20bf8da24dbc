using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>The outcome of probing a single address in a discovery job.</summary>
public class DiscoveryResult
{
    /// <summary>
    /// Uses a long key and does not derive from EntityBase, so there is no CreatedUtc; ProbedUtc
    /// records the time instead.
    /// </summary>
    public long Id { get; set; }
    public int JobId { get; set; }
    public DiscoveryJob? Job { get; set; }

    public string IpAddress { get; set; } = string.Empty;
    /// <summary>
    /// Stamped when the object is constructed, not when the probe finishes, unless assigned again.
    /// </summary>
    public DateTime ProbedUtc { get; set; } = DateTime.UtcNow;

    public bool IcmpResponded { get; set; }
    public double? IcmpRoundTripMs { get; set; }
    public int? IcmpTtl { get; set; }

    public bool SnmpResponded { get; set; }
    public SnmpVersion? SnmpVersion { get; set; }

    public SnmpProbeOutcome SnmpOutcome { get; set; }

    public string? SnmpDetail { get; set; }

    /// <summary>Whether SSH credentials produced identity.</summary>
    public bool SshResponded { get; set; }

    /// <summary>
    /// Kept apart from CredentialId, which records the credential accepted when the device was
    /// created.
    /// </summary>
    public int? SshCredentialId { get; set; }

    public DeviceIdentitySource IdentitySource { get; set; }

    /// <summary>Credential that the device accepted, when created.</summary>
    public int? CredentialId { get; set; }

    public string? SysName { get; set; }
    public string? SysDescription { get; set; }
    public string? SysObjectId { get; set; }
    public string? SysLocation { get; set; }
    public string? SysContact { get; set; }

    public DeviceVendor DetectedVendor { get; set; }
    public DeviceCategory DetectedCategory { get; set; }
    public string? DetectedModel { get; set; }
    public int? MatchedTemplateId { get; set; }

    /// <summary>Detected open TCP ports, e.g. "22,80,443".</summary>
    public string? OpenPorts { get; set; }

    public string? MacAddress { get; set; }
    public string? ReverseDnsName { get; set; }

    /// <summary>
    /// Free text rather than an enum; a result that is never updated reads "NoResponse".
    /// </summary>
    public string Outcome { get; set; } = "NoResponse";

    /// <summary>The device created (or matched) for this address.</summary>
    public int? DeviceId { get; set; }

    public string? ErrorMessage { get; set; }
}
