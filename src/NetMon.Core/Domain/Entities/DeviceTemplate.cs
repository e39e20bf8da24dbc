using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>
/// A device template defines how devices of a given vendor/model family are polled and matched.
/// </summary>
public class DeviceTemplate : EntityBase, IAuditableEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// Defaults to Generic, unlike Category, which takes the enum's zero value.
    /// </summary>
    public DeviceVendor Vendor { get; set; } = DeviceVendor.Generic;
    public DeviceCategory Category { get; set; }
    public bool IsBuiltIn { get; set; }
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Defaults to 100, so templates that never set it tie.
    /// </summary>
    public int MatchPriority { get; set; } = 100;

    /// <summary>Pattern matched against sysObjectID (e.g. "1.3.6.1.4.1.9.*").</summary>
    public string? MatchSysObjectIdPrefix { get; set; }

    /// <summary>Pattern matched against sysDescr.</summary>
    public string? MatchSysDescriptionPattern { get; set; }

    /// <summary>Pattern matched against the model.</summary>
    public string? MatchModelPattern { get; set; }

    /// <summary>
    /// By default only system info, interfaces, CPU and memory are collected; every other Collect
    /// flag starts off.
    /// </summary>
    public bool CollectSystemInfo { get; set; } = true;
    public bool CollectInterfaces { get; set; } = true;
    /// <summary>
    /// A 32-bit octet counter wraps after 2^32 bytes. At 1 Gbit/s that is about 34 seconds, well
    /// inside the default 60-second poll.
    /// </summary>
    public bool PreferHighCapacityCounters { get; set; } = true;
    public bool CollectCpu { get; set; } = true;
    public bool CollectMemory { get; set; } = true;
    public bool CollectTemperature { get; set; }
    public bool CollectFans { get; set; }
    public bool CollectPowerSupplies { get; set; }
    public bool CollectPoe { get; set; }
    public bool CollectVlans { get; set; }
    public bool CollectRoutingNeighbors { get; set; }
    public bool CollectArpTable { get; set; }
    public bool CollectRouteTable { get; set; }
    public bool CollectLldpNeighbors { get; set; }
    public bool CollectCdpNeighbors { get; set; }
    public bool CollectWireless { get; set; }
    public bool CollectQueues { get; set; }
    public bool CollectStorage { get; set; }

    /// <summary>Default polling interval for device facts.</summary>
    public int DefaultPollIntervalSeconds { get; set; } = 60;

    /// <summary>How often the interface table is rescanned.</summary>
    public int InterfaceDiscoveryIntervalSeconds { get; set; } = 3600;

    // --- Config backup ---
    public ConfigBackupMethod BackupMethod { get; set; }

    /// <summary>Newline separated commands used to retrieve the config.</summary>
    public string? BackupCommands { get; set; }

    /// <summary>Regex of config lines whose values are redacted.</summary>
    public string? BackupRedactionPattern { get; set; }

    /// <summary>Regex of config lines to ignore.</summary>
    public string? BackupIgnorePattern { get; set; }

    public int? CreatedByUserId { get; set; }
    public int? UpdatedByUserId { get; set; }

    // --- Children ---
    public ICollection<DeviceTemplateMetric> Metrics { get; set; } = new List<DeviceTemplateMetric>();
    public ICollection<Device> Devices { get; set; } = new List<Device>();
}
