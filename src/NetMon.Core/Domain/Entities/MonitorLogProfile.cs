namespace NetMon.Core.Domain.Entities;

/// <summary>A config for the Monitor Log's background logger - which devices to watch, what events to capture, what
/// thresholds mark a probe "failed", and which optional columns appear in a written log file. A managed list rather than one global config so an
/// operator can keep separate logging setups running side by side.</summary>
public class MonitorLogProfile : EntityBase, IAuditableEntity
{
    /// <summary>
    /// Display name only; profiles are told apart by Id.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>false = this profile isn't applying anything right now; true = the background logger applies it.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>Narrows the device list to one instance. null means "every instance".</summary>
    public int? InstanceId { get; set; }

    /// <summary>When true the logger watches every matching device; when false only the devices picked into <see cref="DeviceIds"/> below.</summary>
    public bool AppliesToAllDevices { get; set; } = true;
    /// <summary>JSON array of Device.Id values the user picked when <see cref="AppliesToAllDevices"/> is false.</summary>
    public string? DeviceIds { get; set; }
    /// <summary>JSON array of tag names - narrow to devices carrying any of them.</summary>
    public string? Tags { get; set; }
    /// <summary>Narrow to devices at a particular <see cref="Device.Site"/>.</summary>
    public string? Site { get; set; }

    /// <summary>Keeps the log about failures instead of drowning in "pinged fine" rows.</summary>
    public bool LogFailuresOnly { get; set; } = true;
    /// <summary>Logs every probe, successful ones included.</summary>
    public bool LogEveryProbe { get; set; }
    /// <summary>Logs SNMP poll results.</summary>
    public bool LogSnmpPolls { get; set; }
    /// <summary>A row per Up/Degraded/Down transition - reachability, deliberately separate from <see cref="LogThresholdBreaches"/> (performance).</summary>
    public bool LogStatusChanges { get; set; } = true;
    /// <summary>A row when a poll's numeric result crosses the thresholds below - a performance signal, deliberately separate from
    /// <see cref="LogStatusChanges"/> (reachability).</summary>
    public bool LogThresholdBreaches { get; set; } = true;
    /// <summary>A row when a device's configuration is backed up.</summary>
    public bool LogConfigBackups { get; set; } = true;
    /// <summary>Catch-all for other events (interface up/down, ARP/route/VLAN changes, poller errors) - off unless an operator explicitly wants
    /// noisier output, since a busy network generates a lot of these.</summary>
    public bool LogDiscoveryEvents { get; set; }

    /// <summary>ICMP pings per probe.</summary>
    public int ProbeCount { get; set; } = 4;
    /// <summary>Seconds between background probes.</summary>
    public int ProbeIntervalSeconds { get; set; }
    /// <summary>The ICMP echo request payload size in bytes.</summary>
    public int ProbePayloadBytes { get; set; } = 32;
    /// <summary>
    /// How long each single ping waits for a reply. With ProbeCount 4 and the default 1000 ms, one
    /// fully failed probe can take about 4 seconds.
    /// </summary>
    public int ProbeTimeoutMs { get; set; } = 1000;

    /// <summary>Thresholds that mark a probe as breached; null turns that threshold off.</summary>
    public double? RttWarningMs { get; set; }
    /// <summary>
    /// A value of 0 counts as a real threshold, unlike null which turns it off, so 0 would flag any
    /// non-zero jitter.
    /// </summary>
    public double? JitterWarningMs { get; set; }
    /// <summary>
    /// Expressed in percent, from 0 to 100, on the same scale as MonitorLogEntry.PacketLossPercent.
    /// </summary>
    public double? LossWarningPercent { get; set; }
    /// <summary>
    /// A lower bound, unlike the other thresholds: a reply whose TTL falls below this value counts
    /// as a breach.
    /// </summary>
    public int? TtlMinimum { get; set; }

    /// <summary>Which columns appear in a written log file.</summary>
    public bool ColumnTimestamp { get; set; } = true;
    /// <summary>
    /// Each column flag is independent of the others; turning one off drops that field from the
    /// file without changing what gets recorded.
    /// </summary>
    public bool ColumnDevice { get; set; } = true;
    public bool ColumnIpAddress { get; set; } = true;
    public bool ColumnEntryType { get; set; } = true;
    public bool ColumnStatus { get; set; } = true;
    public bool ColumnRtt { get; set; } = true;
    public bool ColumnJitter { get; set; } = true;
    public bool ColumnPacketLoss { get; set; } = true;
    public bool ColumnTtl { get; set; } = true;
    /// <summary>
    /// Off by default, along with ColumnSentReceived, because these add several extra columns to
    /// every line.
    /// </summary>
    public bool ColumnMinMaxAvg { get; set; }
    public bool ColumnSentReceived { get; set; }
    public bool ColumnMessage { get; set; } = true;

    /// <summary>A .NET standard format string (e.g. "yyyy-MM-dd HH:mm:ss") applied to whatever timestamp a log line records.</summary>
    public string TimestampFormat { get; set; } = "yyyy-MM-dd HH:mm:ss";
    /// <summary>TimeZoneInfo id rendered/written log timestamps are converted to. "UTC" by default.</summary>
    public string TimeZoneId { get; set; } = "UTC";
    /// <summary>How the optional file output (<see cref="WriteToFile"/>) separates columns.</summary>
    public string Delimiter { get; set; } = ",";

    /// <summary>When true, this profile's qualifying log lines are also written to a file.</summary>
    public bool WriteToFile { get; set; }
    /// <summary>Template for each profile's own filename.</summary>
    public string FileNameTemplate { get; set; } = "netmon-monitor-{date}.log";

    /// <summary>How long written log files are kept before they are deleted.</summary>
    public int RetentionDays { get; set; } = 30;

    /// <summary>
    /// Null for profiles that were seeded by the system.
    /// </summary>
    public int? CreatedByUserId { get; set; }
    public int? UpdatedByUserId { get; set; }
}
