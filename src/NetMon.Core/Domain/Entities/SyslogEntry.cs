using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>One received syslog message, parsed (RFC 3164 or RFC 5424) and matched to a device by source address.</summary>
public class SyslogEntry
{
    public long Id { get; set; }
    public DateTime ReceivedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>The timestamp the device wrote into the message, when it sent one.</summary>
    public DateTime? DeviceTimestampUtc { get; set; }

    public string SourceIp { get; set; } = string.Empty;
    public int? DeviceId { get; set; }
    public Device? Device { get; set; }
    public string? DeviceName { get; set; }

    public SyslogFacility Facility { get; set; }
    public SyslogSeverity Severity { get; set; }
    public int Priority { get; set; }
    public string? Hostname { get; set; }
    public string? AppName { get; set; }
    public string? ProcessId { get; set; }
    public string? MessageId { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? RawMessage { get; set; }
    public SyslogFormat Format { get; set; }

    // --- Vendor details parsed from the message ---
    public string? Mnemonic { get; set; }
    public long? SequenceNumber { get; set; }
    public string? Topics { get; set; }
    public string? InterfaceName { get; set; }
    public string? Category { get; set; }

    /// <summary>The alert this message raised, if any.</summary>
    public long? AlertId { get; set; }
    public bool IsAcknowledged { get; set; }
}
