using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>One line recorded by the Monitor Log's background logger - a probe result, a status change or another captured event for one device.</summary>
public class MonitorLogEntry
{
    /// <summary>
    /// Append-only, high-volume rows, which is why the key is a long.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Both stay nullable so a line survives the deletion of its profile or device; DeviceName and
    /// IpAddress hold the snapshot.
    /// </summary>
    public int? ProfileId { get; set; }
    public int? DeviceId { get; set; }

    /// <summary>The device's name and address as they were when the line was recorded.</summary>
    public string DeviceName { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;

    public MonitorLogEntryType EntryType { get; set; }
    public bool Success { get; set; }

    /// <summary>
    /// Only probe lines fill these. With SentCount 4 and ReceivedCount 3, PacketLossPercent would
    /// be 25.
    /// </summary>
    public int? SentCount { get; set; }
    public int? ReceivedCount { get; set; }

    public double? RttMs { get; set; }
    public double? MinRttMs { get; set; }
    public double? MaxRttMs { get; set; }
    public double? AvgRttMs { get; set; }
    public double? JitterMs { get; set; }
    public double? PacketLossPercent { get; set; }
    public int? Ttl { get; set; }
    public int? PayloadBytes { get; set; }

    /// <summary>
    /// Both are set on a status-change line, so the transition reads as PreviousStatus -&gt;
    /// Status.
    /// </summary>
    public DeviceStatus? Status { get; set; }
    public DeviceStatus? PreviousStatus { get; set; }
    public string? StatusText { get; set; }

    public string? Message { get; set; }
    /// <summary>
    /// Free-form JSON for fields that have no column of their own; nothing here enforces its shape.
    /// </summary>
    public string? ExtraJson { get; set; }

    /// <summary>
    /// Set when the object is built, in UTC. Any time-zone conversion happens only when the line is
    /// written out, using the profile's TimeZoneId.
    /// </summary>
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
}
