namespace NetMon.Core.Domain.Entities;

/// <summary>One observed route off a device's IP-FORWARD-MIB routing
/// table (RFC 2096, 1.3.6.1.2.1.4.24.4.1) - what the device's own forwarding
/// table last said a destination network resolves to and through which next-hop.
/// Read-only inventory; not a forwarding/control surface - no config push here.</summary>
public class RouteEntry
{
    /// <summary>
    /// A long key, because a full routing table can hold many rows.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// The device whose forwarding table carried this route.
    /// </summary>
    public int DeviceId { get; set; }
    public Device Device { get; set; } = null!;

    /// <summary>ipForwardDest - the destination NETWORK; <see cref="PrefixLength"/> says how wide the network is.</summary>
    public string Destination { get; set; } = string.Empty;

    public int PrefixLength { get; set; }

    /// <summary>ipForwardNextHop - null when the device reports none (directly attached / local delivery).</summary>
    public string? NextHop { get; set; }

    /// <summary>ipForwardIfIndex - the device's own ifIndex for the local interface this route leaves through (same space as
    /// <see cref="ArpEntry.IfIndex"/>/<see cref="NetworkInterface.IfIndex"/>); <see cref="InterfaceId"/> is the resolved interface row,
    /// null when it hasn't been resolved.</summary>
    public int? IfIndex { get; set; }
    /// <summary>
    /// The NetworkInterface row resolved from IfIndex; see IfIndex.
    /// </summary>
    public int? InterfaceId { get; set; }

    /// <summary>ipForwardProto mapped to a short name ("static", "rip", "ospf", "bgp", "eigrp", "local"...).</summary>
    public string? Protocol { get; set; }

    /// <summary>ipForwardMetric1 - the device's own cost metric for this route.</summary>
    public int? Metric { get; set; }

    /// <summary>How much a route is trusted, where the device reports it.</summary>
    public int? AdministrativeDistance { get; set; }

    /// <summary>The routing table the route came off (e.g. "global").</summary>
    public string? RoutingTable { get; set; }

    /// <summary>
    /// Goes false when a later poll no longer reports the route; the row is kept for history, as in
    /// ArpEntry.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public System.DateTime FirstSeenUtc { get; set; } = System.DateTime.UtcNow;
    /// <summary>
    /// Refreshed on every poll that still reports the route.
    /// </summary>
    public System.DateTime LastSeenUtc { get; set; } = System.DateTime.UtcNow;
}
