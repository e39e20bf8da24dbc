using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>
/// A user-defined SNMP OID to poll and display as a device metric - the escape
/// hatch for proprietary health counters the built-in poll-set can't cover.
/// </summary>
/// <remarks>
/// <see cref="IsTabular"/> is the switch between polling exactly <see cref="Oid"/>
/// (Get) and walking <see cref="Oid"/> as a *subtree/column* (e.g. entPhySensorValue
/// returns one row per sensor index) with each row's own leaf OID/value becoming
/// its own displayed metric, with <see cref="Key"/> suffixed by the index - so one
/// definition covers a whole subtree without needing a row per index configured by hand.
///
/// <see cref="Scale"/> + <see cref="Offset"/> + <see cref="Unit"/> take SNMP's raw
/// integer (celsius, in tenths; watts, in milliwatts...) into the displayed unit -
/// displayed value = raw * Scale + Offset.
/// </remarks>
public class CustomOid : EntityBase, IAuditableEntity
{
    /// <summary>
    /// A display name; Key, not Name, is what rules and views use to address the value.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>
    /// For a tabular definition this is the subtree root that is walked; otherwise it is fetched
    /// exactly.
    /// </summary>
    public string Oid { get; set; } = string.Empty;

    /// <summary>The single device this OID applies to, if any.</summary>
    public int? DeviceId { get; set; }
    /// <summary>
    /// DeviceId and TemplateId are each optional targets for where this OID applies.
    /// </summary>
    public Device? Device { get; set; }

    /// <summary>The device template this OID applies to, if any.</summary>
    public int? TemplateId { get; set; }
    public DeviceTemplate? Template { get; set; }

    /// <summary>Walk <see cref="Oid"/> as a table/subtree - each returned varbind is one metric keyed by its own leaf index appended to <see cref="Key"/> - false = a single scalar Get of <see cref="Oid"/> exactly.</summary>
    public bool IsTabular { get; set; }

    /// <summary>Stable metric key so alert rules and metric views can address one specific OID's value.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Semantics describes how the raw reading is interpreted before Scale and Offset turn it into
    /// the displayed value.
    /// </summary>
    public MetricValueSemantics Semantics { get; set; }

    public MetricUnit Unit { get; set; }

    /// <summary>Added to the raw value after <see cref="Scale"/> - e.g. -273.15 for a Kelvin-reporting device that wants °C.</summary>
    public double Offset { get; set; }

    /// <summary>Raw→<see cref="Unit"/> conversion factor - e.g. 0.1 for a raw tenths-of-a-degree value reported as °C, 0.001 for milliwatts as watts, 1 for "already in the unit it says".</summary>
    public double Scale { get; set; } = 1;

    /// <summary>
    /// Raw value 253 with Scale 0.1 and Offset 0 displays as 25.3; a Kelvin reading of 298.15 with
    /// Scale 1 and Offset -273.15 displays as 25.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Polling cadence in seconds for this OID.
    /// </summary>
    public int IntervalSeconds { get; set; }

    /// <summary>
    /// LastValue holds numeric readings after scaling; LastTextValue holds readings that are not
    /// numeric.
    /// </summary>
    public double? LastValue { get; set; }

    public string? LastTextValue { get; set; }

    public DateTime? LastPolledUtc { get; set; }

    /// <summary>
    /// The MIB object name found for Oid, kept for display; null when none was found.
    /// </summary>
    public string? ResolvedMibName { get; set; }

    /// <summary>
    /// Creator and last editor ids; null for system-made definitions.
    /// </summary>
    public int? CreatedByUserId { get; set; }

    public int? UpdatedByUserId { get; set; }
}
