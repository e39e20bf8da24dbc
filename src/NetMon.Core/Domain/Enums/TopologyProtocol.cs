namespace NetMon.Core.Domain.Enums;

public enum TopologyProtocol
{
    /// <summary>
    /// Manual is zero; the other members name the source a link was learned from.
    /// </summary>
    Manual,
    Lldp,
    Cdp,
    MikroTikNeighbor,
    /// <summary>Inferred from an ARP neighbour entry.</summary>
    Arp,
    /// <summary>Inferred from a default route gateway.</summary>
    RoutingTable
}
