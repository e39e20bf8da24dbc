using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>One received SNMP trap or inform (v1, v2c or v3).</summary>
public class TrapEntry
{
    public long Id { get; set; }
    public DateTime ReceivedUtc { get; set; } = DateTime.UtcNow;
    public string SourceIp { get; set; } = string.Empty;
    public int? DeviceId { get; set; }
    public Device? Device { get; set; }
    public string? DeviceName { get; set; }

    public SnmpVersion Version { get; set; }

    /// <summary>The community (v1/v2c) or USM user name (v3) the trap came with.</summary>
    public string? SecurityName { get; set; }

    public string? TrapOid { get; set; }
    public string? TrapName { get; set; }

    // --- v1 trap header ---
    public string? EnterpriseOid { get; set; }
    public int? GenericTrap { get; set; }
    public int? SpecificTrap { get; set; }

    public long? UptimeTicks { get; set; }
    public string VarBindsJson { get; set; } = "[]";
    public string Summary { get; set; } = string.Empty;
    public AlertSeverity MappedSeverity { get; set; }

    /// <summary>The alert this trap raised, if any.</summary>
    public long? AlertId { get; set; }
    public bool IsInform { get; set; }
    public bool IsAcknowledged { get; set; }
}
