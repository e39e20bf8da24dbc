namespace NetMon.Core.Domain.ValueObjects;

/// <summary>
/// One dynamic-routing adjacency observed on a device, normalized across
/// OSPF / BGP / IS-IS. Produced by <see cref="IRoutingCollector"/> and
/// consumed by the polling stage when upserting into the
/// <c>device_routing_neighbors</c> table — see <see cref="Entities.DeviceRoutingNeighbor"/>.
///
/// State is the raw per-protocol numeric (BGP FSM state 1..6 / OSPF nbr-state 1..8 /
/// IS-IS adj-state 1..3); <see cref="StateName"/> carries the vendor-supplied
/// human-readable label when present.
/// </summary>
public sealed record RoutingNeighborSnapshot
{
    /// <summary>
    /// A plain string rather than an enum, so no set of protocol names is enforced here. State is a
    /// non-nullable int that defaults to 0 when not set, which lies outside every listed range
    /// (1..6, 1..8, 1..3).
    /// </summary>
    public required string Protocol { get; init; }

    /// <summary>Router-ID for OSPF / IS-IS (often IPv4-shaped); peer IP for BGP.</summary>
    public required string NeighborId { get; init; }

    /// <summary>Peer's interface IP for BGP and OSPF (vRouter exposes for both) — null for IS-IS.</summary>
    public string? NeighborAddress { get; init; }

    /// <summary>Interface this adjacency is on. OSPF + BGP only — IS-IS is system-level.</summary>
    public int? IfIndex { get; init; }

    /// <summary>Raw state value on the wire — meaning depends on <see cref="Protocol"/>.</summary>
    public int State { get; init; }

    /// <summary>Vendor-supplied human-readable label (e.g. BGP "ESTABLISHED", OSPF "Full").</summary>
    public string? StateName { get; init; }

    /// <summary>BGP only — peer's ASN. Null for OSPF / IS-IS.</summary>
    public long? RemoteAsn { get; init; }

    /// <summary>OSPF only — area ID. Null for BGP / IS-IS.</summary>
    public string? Area { get; init; }

    /// <summary>Seconds since the adjacency last transitioned into its current state.</summary>
    public long? UptimeSeconds { get; init; }

    /// <summary>BGP only — count of prefixes received from this peer.</summary>
    public long? PrefixesReceived { get; init; }

    /// <summary>BGP only — count of prefixes advertised to this peer.</summary>
    public long? PrefixesSent { get; init; }
}
