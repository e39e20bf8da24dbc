/*
 * Holds one address-range discovery scan: its target and status times, probe options with
 * defaults, what to do with found devices, live progress counters and its per-address results.
 * ProgressPercent divides ScannedCount by TotalAddresses and rounds to one decimal, returning 0
 * when the total is 0 instead of dividing by zero; for example, 37 of 254 scanned gives 14.6.
 */
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>An asynchronous subnet/range discovery scan.</summary>
public class DiscoveryJob : EntityBase, IAuditableEntity
{
    /// <summary>
    /// The constant also seeds TcpPorts on every new job, so changing it alters the default for new
    /// jobs only, not for jobs already stored.
    /// </summary>
    public const string DefaultTcpPorts =
        "21,22,23,25,53,80,135,139,389,443,445,515,554,623,830,902,1433,1521,3306,"
        + "3389,5060,5432,5900,5985,6379,8006,8080,8081,8291,8443,8728,8729,9100,10000";

    public string Name { get; set; } = string.Empty;

    /// <summary>Subnet (CIDR) or IP range to scan.</summary>
    public string Target { get; set; } = string.Empty;

    public DiscoveryStatus Status { get; set; }
    public DateTime? StartedUtc { get; set; }
    public DateTime? CompletedUtc { get; set; }

    // --- Options ---
    public bool UseIcmp { get; set; } = true;
    public bool UseSnmp { get; set; } = true;
    public bool ProbeTcpPorts { get; set; } = true;

    /// <summary>Comma separated TCP ports to probe.</summary>
    public string TcpPorts { get; set; } = DefaultTcpPorts;

    /// <summary>Comma separated credential ids to try.</summary>
    public string? CredentialIds { get; set; }

    public bool AutoAddDevices { get; set; } = true;

    /// <summary>When true, only devices answering SNMP are added.</summary>
    public bool RequireSnmpForAdd { get; set; }

    public int? ForceTemplateId { get; set; }

    /// <summary>
    /// Nullable, unlike Device.InstanceId, so a job may name no instance.
    /// </summary>
    public int? InstanceId { get; set; }
    public string? AssignSite { get; set; }
    public string? AssignTags { get; set; }

    public int IcmpTimeoutMs { get; set; } = 1000;
    public int SnmpTimeoutMs { get; set; } = 1500;
    public int MaxConcurrency { get; set; } = 64;

    // --- Progress ---
    public int TotalAddresses { get; set; }
    /// <summary>
    /// These counters are plain values with no logic here; only ScannedCount and TotalAddresses
    /// feed ProgressPercent.
    /// </summary>
    public int ScannedCount { get; set; }
    public int RespondedCount { get; set; }
    public int SnmpCount { get; set; }
    public int SshCount { get; set; }
    public int CreatedCount { get; set; }
    public int DuplicateCount { get; set; }
    public int SkippedCount { get; set; }
    public string? CurrentAddress { get; set; }
    public string? ErrorMessage { get; set; }

    public int? CreatedByUserId { get; set; }
    public int? UpdatedByUserId { get; set; }

    /// <summary>Progress as a 0–100 percentage.</summary>
    public double ProgressPercent => TotalAddresses == 0
        ? 0
        : Math.Round(100d * ScannedCount / TotalAddresses, 1);

    public ICollection<DiscoveryResult> Results { get; set; } = new List<DiscoveryResult>();
}
