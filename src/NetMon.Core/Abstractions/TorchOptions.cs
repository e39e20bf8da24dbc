namespace NetMon.Core.Abstractions;

/// <summary>
/// Options for a torch (traffic-sniffing) run. Setting both
/// <see cref="ByPort"/> and <see cref="ByIpProtocol"/> is enough for
/// "top N by port".
///
/// <para>All values are bools, strings, ints, or null.</para>
/// </summary>
public sealed record TorchOptions
{
    /// <summary>Router interface to sniff. Operator selects per-router.</summary>
    public required string Interface { get; init; }

    /// <summary>Group / filter by IP protocol (tcp / udp / icmp / numeric).</summary>
    public bool ByIpProtocol { get; init; } = true;

    /// <summary>Group / filter by source address.</summary>
    public bool BySourceAddress { get; init; } = true;

    /// <summary>Group / filter by destination address.</summary>
    public bool ByDestinationAddress { get; init; } = true;

    /// <summary>Group / filter by port (TCP / UDP).</summary>
    public bool ByPort { get; init; } = true;

    /// <summary>Group / filter by MAC protocol (ip / arp / ipv6).</summary>
    public bool ByMacProtocol { get; init; }

    /// <summary>Group / filter by VLAN id (where the router exposes one).</summary>
    public bool ByVlan { get; init; }

    /// <summary>Group / filter by DSCP / TOS bits.</summary>
    public bool ByDscp { get; init; }

    /// <summary><c>null</c> means "all sources". Otherwise an exact IP literal.</summary>
    public string? SourceAddressFilter { get; init; }

    /// <summary><c>null</c> means "all destinations". Otherwise an exact IP literal.</summary>
    public string? DestinationAddressFilter { get; init; }

    /// <summary><c>null</c> means "all protocols". Otherwise a lower-case protocol name (e.g. "tcp").</summary>
    public string? ProtocolFilter { get; init; }

    /// <summary><c>null</c> means "all ports". Otherwise a 1..65535 TCP / UDP port.</summary>
    public int? PortFilter { get; init; }

    /// <summary>Sniffing duration; matches MikroTik's <c>duration</c> parameter. 30 s is the default.</summary>
    public int DurationSeconds { get; init; } = 30;
}
