namespace NetMon.Core.Domain.Entities;

/// <summary>A routing-protocol peer this device currently or recently knew about (<see cref="RouteEntry"/>'s sibling - that one is "what
/// prefix routes reach", this is "which routers is a device actually talking to over a routing protocol"). Read-only inventory only.</summary>
public class RoutingNeighbor
{
    /// <summary>
    /// A long key, matching the other inventory tables.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// The local device that reported this peer.
    /// </summary>
    public int DeviceId { get; set; }
    public Device Device { get; set; } = null!;

    /// <summary>"ospf" (OSPF-MIB ospfNbrTable), "bgp" (BGP4-MIB bgpPeerTable) or "eigrp" (CISCO-EIGRP-MIB cEigrpPeerTable).</summary>
    public string Protocol { get; set; } = string.Empty;

    /// <summary>The neighbor's own (remote device's) address. Null when a device reports none.</summary>
    public string? NeighborAddress { get; set; }

    /// <summary>The peer's identifier as the protocol reports it (e.g. OSPF's or BGP's router ID), kept as the raw string.</summary>
    public string NeighborId { get; set; } = string.Empty;

    /// <summary>ospfNbrState (1=down..8=full) / bgpPeerState (1=idle..6=established) / the EIGRP peer state, left as the raw
    /// integer each table natively reports.</summary>
    public int State { get; set; }

    /// <summary>A short human label for <see cref="State"/> ("full", "established", etc.).</summary>
    public string? StateName { get; set; }

    /// <summary>The state this neighbor was in BEFORE the most recent poll, same convention as <see cref="NetworkInterface.PreviousOperStatus"/>.</summary>
    public int? PreviousState { get; set; }
    /// <summary>
    /// Set when State differs from PreviousState after a poll; null until a change is seen.
    /// </summary>
    public DateTime? StateChangedUtc { get; set; }

    /// <summary>The local ifIndex the neighbor is reached through, and its resolved <see cref="NetworkInterface"/> row - null when unknown.</summary>
    public int? IfIndex { get; set; }
    /// <summary>
    /// See IfIndex.
    /// </summary>
    public int? InterfaceId { get; set; }

    /// <summary>bgpPeerRemoteAs - held as a long since 32-bit ASNs don't fit a signed int.</summary>
    public long? RemoteAsn { get; set; }

    /// <summary>OSPF area / EIGRP AS - whichever a given protocol's own walk carries, kept as one shared nullable string.</summary>
    public string? Area { get; set; }

    /// <summary>How long the adjacency/session has been up, in seconds; null when a device reports none.</summary>
    public long? UptimeSeconds { get; set; }

    /// <summary>Prefix counts for a session, where the protocol reports them.</summary>
    public long? PrefixesReceived { get; set; }
    /// <summary>
    /// See PrefixesReceived.
    /// </summary>
    public long? PrefixesSent { get; set; }

    /// <summary>Whether the adjacency/session is up: OSPF full (8), BGP established (6), otherwise any reported state.</summary>
    public bool IsEstablished => Protocol switch
    {
        "ospf" => State == 8,
        "bgp" => State == 6,
        _ => State > 0,
    };

    /// <summary>
    /// Separate from IsEstablished: an active row can still be a peer that is down.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public System.DateTime FirstSeenUtc { get; set; } = System.DateTime.UtcNow;
    /// <summary>
    /// Refreshed on every poll that still reports the peer.
    /// </summary>
    public System.DateTime LastSeenUtc { get; set; } = System.DateTime.UtcNow;
}
