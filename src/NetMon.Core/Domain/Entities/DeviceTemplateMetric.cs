using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>
/// A single metric collected from a device using a template. Non-tabular metrics read one scalar
/// OID per device; tabular metrics walk a column of a table.
/// </summary>
public class DeviceTemplateMetric : EntityBase
{
    public int TemplateId { get; set; }
    public DeviceTemplate? Template { get; set; }

    /// <summary>Stable key (e.g. "Sys.CpuPercent") used by dashboards and charts.</summary>
    public string Key { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;
    public MetricKind Kind { get; set; }
    public string? Description { get; set; }

    // --- SNMP source ---
    /// <summary>Scalar OID, or a column OID for tabular metrics (e.g. "1.3.6.1.2.1.2.2.1.10").</summary>
    public string Oid { get; set; } = string.Empty;

    public bool IsTabular { get; set; }

    public string? TableName { get; set; }

    /// <summary>True when the row index is an ifIndex.</summary>
    public bool IndexIsIfIndex { get; set; }

    public MetricValueSemantics Semantics { get; set; }

    // --- Conversion ---
    public MetricUnit Unit { get; set; }

    /// <summary>value = raw * Scale + Offset.</summary>
    public double Scale { get; set; } = 1d;

    /// <summary>
    /// With the defaults Scale 1 and Offset 0, the raw value passes through unchanged.
    /// </summary>
    public double Offset { get; set; }

    /// <summary>Optional expression evaluated after scaling (e.g. "v/1000" for mW→W).</summary>
    public string? Expression { get; set; }

    /// <summary>
    /// No initializer, so a metric starts with an interval of 0.
    /// </summary>
    public int IntervalSeconds { get; set; }

    // --- Thresholds ---
    public double? DefaultWarningThreshold { get; set; }
    public double? DefaultCriticalThreshold { get; set; }

    /// <summary>Whether the latest value should also be written onto the Device entity for inventory.</summary>
    public bool StoreOnEntity { get; set; }

    /// <summary>Device property the latest value overwrites when <see cref="StoreOnEntity"/> is set.</summary>
    public string? EntityProperty { get; set; }

    /// <summary>Value → text map for enums, e.g. "1=admin down,2=oper up,3=testing".</summary>
    public string? ValueMap { get; set; }

    public bool IsEnabled { get; set; } = true;
    public int SortOrder { get; set; }
}
