using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>
/// A single collected metric sample. Keyed by device + interface (null = device) + metric key + time.
/// </summary>
public class MetricSample
{
    public long Id { get; set; }

    public int DeviceId { get; set; }

    /// <summary>Null for device-level metrics.</summary>
    public int? InterfaceId { get; set; }

    public MetricKind Kind { get; set; }

    /// <summary>Stable key (e.g. "Iface.InRateBps", "Sys.CpuPercent").</summary>
    public string? Key { get; set; }

    public double Value { get; set; }
    /// <summary>
    /// No initializer, so an unset timestamp is DateTime.MinValue.
    /// </summary>
    public DateTime TimestampUtc { get; set; }

    public RollupInterval Rollup { get; set; }

    /// <summary>Min/max/sample counts for rolled-up rows.</summary>
    public double? MinValue { get; set; }

    public double? MaxValue { get; set; }
    /// <summary>
    /// Defaults to 1, so a row that is not rolled up stands for a single sample.
    /// </summary>
    public int SampleCount { get; set; } = 1;
}
