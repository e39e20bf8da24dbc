/*
 * Describes one network device as an entity: identity and inventory fields, per-device monitoring
 * switches and ports, links to credentials, a template and an instance, the latest poll results
 * and counters, provenance, soft-delete flags and child collections. Most members are plain stored
 * properties, and the few computed ones derive from others. MonitoringMode is not mapped to
 * storage; it reads and writes the IsIcmpEnabled and IsSnmpEnabled flags. IsPingOnly and IsUp read
 * MonitoringMode and Status, and TagList splits Tags on commas, trimming and dropping empty
 * entries, so " a, ,b " gives a and b.
 */
using System.ComponentModel.DataAnnotations.Schema;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>An inventoried and/or monitored network device.</summary>
public class Device : EntityBase, IAuditableEntity, ISoftDeletable
{
    public string Name { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public string? Hostname { get; set; }
    public string? MacAddress { get; set; }
    public string? SerialNumber { get; set; }
    public string? Model { get; set; }
    public DeviceVendor Vendor { get; set; }
    public string? VendorName { get; set; }
    public string? FirmwareVersion { get; set; }
    public string? SoftwareVersion { get; set; }
    public string? HardwareRevision { get; set; }
    public DeviceCategory Category { get; set; }
    public string? Location { get; set; }
    public string? Site { get; set; }
    public string? Rack { get; set; }
    public string? Notes { get; set; }

    /// <summary>Comma separated tags.</summary>
    public string? Tags { get; set; }

    // --- Monitoring ---
    public bool IsMonitoringEnabled { get; set; } = true;
    /// <summary>
    /// The three probe flags and IsMonitoringEnabled all default to true, and IsIcmpEnabled and
    /// IsSnmpEnabled are also the storage behind MonitoringMode, so a new device reads as Full.
    /// </summary>
    public bool IsIcmpEnabled { get; set; } = true;
    public bool IsSnmpEnabled { get; set; } = true;
    public bool IsInterfaceMonitoringEnabled { get; set; } = true;
    public int SnmpPort { get; set; } = 161;
    public int SshPort { get; set; } = 22;
    public int ApiPort { get; set; } = 8728;
    /// <summary>
    /// These four have no initializer, so a new device holds 0 in each until something assigns
    /// them.
    /// </summary>
    public int PollIntervalSeconds { get; set; }
    public int PingIntervalSeconds { get; set; }
    public int SnmpTimeoutMs { get; set; }
    public int DownAfterFailures { get; set; }

    /// <summary>
    /// The level of polling this device receives — derived from which probes are enabled.
    /// </summary>
    [NotMapped]
    public DeviceMonitoringMode MonitoringMode
    {
        // Only the pair (true, true) falls through to Full; for example, ICMP on with SNMP off
        // gives PingOnly. IsInterfaceMonitoringEnabled plays no part in the result.
        get => (IsIcmpEnabled, IsSnmpEnabled) switch
        {
            (true, false) => DeviceMonitoringMode.PingOnly,
            (false, true) => DeviceMonitoringMode.SnmpOnly,
            (false, false) => DeviceMonitoringMode.InventoryOnly,
            _ => DeviceMonitoringMode.Full
        };
        // Any value other than PingOnly, SnmpOnly or InventoryOnly, Full included, turns both
        // probes on.
        set
        {
            (IsIcmpEnabled, IsSnmpEnabled) = value switch
            {
                DeviceMonitoringMode.PingOnly => (true, false),
                DeviceMonitoringMode.SnmpOnly => (false, true),
                DeviceMonitoringMode.InventoryOnly => (false, false),
                _ => (true, true)
            };

            // A ping-only box has no interface table to walk.
            if (value == DeviceMonitoringMode.PingOnly)
            {
                // Only this branch touches the interface flag, and nothing here sets it back to
                // true, so moving from PingOnly to Full leaves interface monitoring off until it
                // is set directly.
                IsInterfaceMonitoringEnabled = false;
            }
        }
    }

    /// <summary>A box we can ping but talk to no other way.</summary>
    public bool IsPingOnly => MonitoringMode == DeviceMonitoringMode.PingOnly;

    public bool AllowConfigurationChanges { get; set; }

    public bool IsConfigBackupEnabled { get; set; }

    // --- Credentials ---
    public int? SnmpCredentialId { get; set; }
    /// <summary>
    /// Each role has its own nullable id and navigation, so a device can use no credential, some,
    /// or the same DeviceCredential for several roles.
    /// </summary>
    public DeviceCredential? SnmpCredential { get; set; }
    public int? CliCredentialId { get; set; }
    public DeviceCredential? CliCredential { get; set; }
    public int? ApiCredentialId { get; set; }
    public DeviceCredential? ApiCredential { get; set; }

    // --- Template ---
    public int? TemplateId { get; set; }
    public DeviceTemplate? Template { get; set; }

    // --- Instance ---
    public int InstanceId { get; set; }
    /// <summary>
    /// InstanceId is not nullable, so every device carries an instance id, while the Instance
    /// navigation may be null.
    /// </summary>
    public MonitoringInstance? Instance { get; set; }

    public bool IsFlowSourceEnabled { get; set; }

    public bool UseApiTls { get; set; }

    // --- Status ---
    public DeviceStatus Status { get; set; }
    /// <summary>
    /// Status, PreviousStatus and StatusChangedUtc are separate stored values; this class does not
    /// update one when another changes.
    /// </summary>
    public DeviceStatus PreviousStatus { get; set; }
    public DateTime? StatusChangedUtc { get; set; }
    public DateTime? LastPolledUtc { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    public DateTime? LastSnmpSuccessUtc { get; set; }
    public double? LastResponseMs { get; set; }
    public double? LastPacketLossPercent { get; set; }
    public double? LastJitterMs { get; set; }
    public int? LastTtl { get; set; }
    public double? LastCpuPercent { get; set; }
    public double? LastMemoryPercent { get; set; }
    public double? LastTemperatureCelsius { get; set; }
    public int ConsecutiveFailures { get; set; }
    public int ConsecutiveSuccesses { get; set; }
    public string? LastErrorMessage { get; set; }

    // --- Provenance ---
    public DeviceSource Source { get; set; }
    public DateTime? DiscoveredUtc { get; set; }
    public int? DiscoveryJobId { get; set; }

    // --- Lifecycle ---
    public int? CreatedByUserId { get; set; }
    public int? UpdatedByUserId { get; set; }

    public bool IsDeleted { get; set; }
    public DateTime? DeletedUtc { get; set; }

    /// <summary>Up and degraded (Warning) count as up; Unknown is neither.</summary>
    public bool IsUp => Status is DeviceStatus.Up or DeviceStatus.Warning;

    // --- Additional statistics ---
    public long? UptimeSeconds { get; set; }
    public DateTime? LastBootUtc { get; set; }
    public string? SysName { get; set; }
    public string? SysDescription { get; set; }
    public string? SysObjectId { get; set; }
    public string? SysContact { get; set; }
    public string? SysLocation { get; set; }

    // --- Navigation ---
    public ICollection<NetworkInterface> Interfaces { get; set; } = new List<NetworkInterface>();
    public ICollection<Alert> Alerts { get; set; } = new List<Alert>();
    public ICollection<ConfigBackup> ConfigBackups { get; set; } = new List<ConfigBackup>();
    /// <summary>
    /// Dependencies and Dependents both hold DeviceDependency rows, each linking a device to the
    /// device it depends on through DeviceId and DependsOnDeviceId.
    /// </summary>
    public ICollection<DeviceDependency> Dependencies { get; set; } = new List<DeviceDependency>();
    public ICollection<DeviceDependency> Dependents { get; set; } = new List<DeviceDependency>();
    public ICollection<CustomOid> CustomOids { get; set; } = new List<CustomOid>();

    /// <summary>Tag list derived from <see cref="Tags"/>.</summary>
    public IReadOnlyList<string> TagList => string.IsNullOrWhiteSpace(Tags)
        ? Array.Empty<string>()
        : Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
