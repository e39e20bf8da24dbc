using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>One decoded NetFlow/IPFIX/sFlow flow record - a single flow's endpoints, ports, byte/packet counts and the times
/// the flow started/ended. Raw detail rows a NetFlow analysis report (Top Talkers/Conversations/Protocols) aggregates over its selected time period.</summary>
public class NetFlowRecord
{
    /// <summary>
    /// A long key, because flow volume is high.
    /// </summary>
    public long Id { get; set; }

    /// <summary>Which configured <see cref="Device"/> this flow's exporter IP resolved to (null when the exporter isn't one of this app's own
    /// monitored/discovered devices).</summary>
    public int? DeviceId { get; set; }
    /// <summary>
    /// Optional, so flows from an exporter that isn't a known device are still stored.
    /// </summary>
    public Device? Device { get; set; }

    /// <summary>The UDP source address this flow's datagram arrived from, kept verbatim.</summary>
    public string ExporterIp { get; set; } = string.Empty;
    /// <summary>Which protocol's decoder produced this row - NetFlow v5/v9, IPFIX or sFlow.</summary>
    public FlowProtocol Protocol { get; set; }

    /// <summary>The protocol/application name resolved for this flow (e.g. tcp, udp, icmp); null when none was resolved. <see cref="IpProtocol"/>
    /// below stays usable regardless.</summary>
    public string? ApplicationName { get; set; }

    /// <summary>Reverse-DNS hostname for the source address, set only when it was resolved.</summary>
    public string? SourceHostname { get; set; }
    /// <summary>See <see cref="SourceHostname"/>.</summary>
    public string? DestinationHostname { get; set; }

    /// <summary>
    /// Exporter-reported times in UTC. If End comes before Start, DurationSeconds clamps to 0.
    /// </summary>
    public DateTime FlowStartUtc { get; set; }
    public DateTime FlowEndUtc { get; set; }

    /// <summary><see cref="DurationSeconds"/> (<c>FlowEndUtc - FlowStartUtc</c>) is computed, not stored independently, never negative.</summary>
    public double DurationSeconds => Math.Max(0, (FlowEndUtc - FlowStartUtc).TotalSeconds);

    /// <summary>
    /// Held as text so that IPv4 and IPv6 addresses share one column.
    /// </summary>
    public string SourceIp { get; set; } = string.Empty;
    public string DestinationIp { get; set; } = string.Empty;

    /// <summary>
    /// 0 for protocols that have no ports, such as ICMP.
    /// </summary>
    public int SourcePort { get; set; }
    public int DestinationPort { get; set; }

    /// <summary>The IANA protocol number from the IP header's Protocol field (6=TCP, 17=UDP, 1=ICMP, etc.), kept as the integer the wire format
    /// actually carries so an un-enumerated protocol isn't silently dropped.</summary>
    public int IpProtocol { get; set; }

    /// <summary>The IPv4 header's Type of Service byte (the high 6 bits are the DSCP codepoint). Null for records that don't carry one.</summary>
    public int? TypeOfService { get; set; }

    /// <summary>
    /// Raw counts as the exporter sent them, not scaled by SamplingRate; only BitsPerSecond applies
    /// the sampling factor.
    /// </summary>
    public long Packets { get; set; }
    public long Bytes { get; set; }

    /// <summary>The SNMP ifIndex the flow entered/left on, as reported by the exporter - an index into the EXPORTER's own interface numbering, not this
    /// app's <see cref="NetworkInterface"/> rows (<see cref="InputInterfaceId"/> below is the resolved interface row).</summary>
    public int? InputIfIndex { get; set; }
    /// <summary>
    /// Same numbering space as InputIfIndex, and resolved into OutputInterfaceId.
    /// </summary>
    public int? OutputIfIndex { get; set; }

    /// <summary>FK to <see cref="NetworkInterface"/> resolved via <c>DeviceId</c> + the exporter-reported ifIndex - null until that resolution has been done.</summary>
    public int? InputInterfaceId { get; set; }
    /// <summary>
    /// See InputInterfaceId.
    /// </summary>
    public int? OutputInterfaceId { get; set; }

    /// <summary>A flow's direction as the exporter labelled it - ingress (flowing into the device) vs egress.</summary>
    public FlowDirection Direction { get; set; }

    /// <summary>TCP flag bits (FIN/SYN/RST/PSH/ACK/URG) for a TCP flow, as a plain integer bitfield.</summary>
    public int? TcpFlags { get; set; }

    /// <summary>The next-hop address exporters report alongside ingress/egress ifIndex - lets a report show where a flow was actually forwarded, not just
    /// which interface it arrived on.</summary>
    public string? NextHopIp { get; set; }

    /// <summary>BGP ASN for the source/destination, exporter-reported rather than resolved here - null when the exporter didn't send them.</summary>
    public int? SourceAsn { get; set; }
    /// <summary>
    /// See SourceAsn.
    /// </summary>
    public int? DestinationAsn { get; set; }

    /// <summary>
    /// Prefix length of the source and destination networks, e.g. 24 for a /24; null when not
    /// reported.
    /// </summary>
    public int? SourceMaskBits { get; set; }
    public int? DestinationMaskBits { get; set; }

    /// <summary>802.1Q VLAN tag - exporter-reported, only when the wire format actually carried it.</summary>
    public int? VlanId { get; set; }

    /// <summary>(bytes x8 bits/byte x sampling rate) / <see cref="DurationSeconds"/> - the per-flow bandwidth rate; 0 for a zero-length flow.</summary>
    public double BitsPerSecond => DurationSeconds > 0 ? (Bytes * 8.0 * SamplingRate) / DurationSeconds : 0;

    /// <summary>Sampling interval 1 in N (NetFlow) / sampling rate (sFlow) the exporter reported - 1 (unsampled) when none was reported.</summary>
    public int SamplingRate { get; set; } = 1;

    /// <summary>
    /// When the collector stored this row, which is different from the flow's own start and end
    /// times.
    /// </summary>
    public System.DateTime ReceivedUtc { get; set; } = System.DateTime.UtcNow;
}
