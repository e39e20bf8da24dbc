using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.ValueObjects;

public sealed record CollectedMetric
{
    public required MetricKind Kind { get; init; }
    public string? Key { get; init; }

    /// <summary>
    /// For SNMP interface metrics: the real ifIndex this sample is bound to.
    /// Null for non-interface metrics, and for interface objects never bound to one.
    /// </summary>
    public int? IfIndex { get; init; }

    /// <summary>
    /// Required even when TextValue is also set, so every sample carries a number.
    /// </summary>
    public required double Value { get; init; }
    public MetricValueSemantics Semantics { get; init; } = MetricValueSemantics.Auto;
    public MetricUnit Unit { get; init; } = MetricUnit.None;
    public string? TextValue { get; init; }
    /// <summary>
    /// Defaults to the moment of construction; with-expression copies keep the original time.
    /// </summary>
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Display name for the value, e.g. a description or interface name.
    /// </summary>
    public string? Label { get; init; }
}
