/*
 * Holds what one collection run produced for a single device: outcome and error, ping and SNMP
 * reachability, facts, metrics, table snapshots and free-form notes. The lists are filled through
 * their getters or AddMetric, and the two timestamps bracket the run.
 */
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.ValueObjects;

public sealed class DeviceCollectionResult
{
    public required int DeviceId { get; init; }
    public DateTime StartedUtc { get; init; } = DateTime.UtcNow;
    public DateTime CompletedUtc { get; set; }

    public PollOutcome Outcome { get; set; }
    public string? ErrorMessage { get; set; }

    public PingProbeResult? Ping { get; set; }

    public bool SnmpReachable { get; set; }
    public DeviceFacts? Facts { get; set; }

    public List<CollectedMetric> Metrics { get; } = [];
    public List<InterfaceSnapshot> Interfaces { get; } = [];
    public List<NeighborSnapshot> Neighbors { get; } = [];
    public List<RoutingNeighborSnapshot> RoutingNeighbors { get; } = [];
    public List<ArpSnapshot> ArpEntries { get; } = [];
    public List<RouteSnapshot> Routes { get; } = [];
    public List<VlanSnapshot> Vlans { get; } = [];

    /// <summary>
    /// Keys are compared ignoring case, so "Snmp" and "SNMP" refer to the same note.
    /// </summary>
    public Dictionary<string, string> CollectorNotes { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The lists always exist and start empty, so these flags, false by default, tell an empty
    /// table apart from one never collected.
    /// </summary>
    public bool InterfacesCollected { get; set; }
    public bool NeighborsCollected { get; set; }
    public bool ArpCollected { get; set; }
    public bool RoutesCollected { get; set; }
    public bool VlansCollected { get; set; }

    /// <summary>
    /// Until CompletedUtc is set this measures time elapsed so far; started at 0 s and completed at
    /// 3 s gives 3 seconds.
    /// </summary>
    public TimeSpan Duration => CompletedUtc == default ? DateTime.UtcNow - StartedUtc : CompletedUtc - StartedUtc;

    /// <summary>
    /// Appends one metric; omitted arguments give a gauge with no unit, key, interface index or
    /// label.
    /// </summary>
    public void AddMetric(
        MetricKind kind,
        double value,
        MetricValueSemantics semantics = MetricValueSemantics.Gauge,
        MetricUnit unit = MetricUnit.None,
        string? key = null,
        int? ifIndex = null,
        string? label = null) =>
        Metrics.Add(new CollectedMetric
        {
            Kind = kind,
            Value = value,
            Semantics = semantics,
            Unit = unit,
            Key = key,
            IfIndex = ifIndex,
            Label = label
        });
}
