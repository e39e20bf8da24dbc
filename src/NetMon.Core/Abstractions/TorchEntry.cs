namespace NetMon.Core.Abstractions;

/// <summary>
/// One row of a MikroTik <c>/tool/traffic-sniffing-torch</c> sample. The
/// column names are MikroTik's spelling.
///
/// <para><b>Fields that can be absent.</b> Different MikroTik firmware
/// versions emit different subsets of the columns. <see cref="SourcePort"/>,
/// <see cref="DestinationPort"/>, <see cref="Dscp"/>, and
/// <see cref="Vlan"/> are nullable to mirror that, so a missing value
/// stays empty instead of being filled with zeros.</para>
/// </summary>
/// <param name="SourceAddress">Torch <c>src-address</c>; e.g. <c>"10.0.100.50"</c>.</param>
/// <param name="DestinationAddress">Torch <c>dst-address</c>.</param>
/// <param name="Protocol">Torch <c>ip-protocol</c> (<c>"tcp"</c>, <c>"udp"</c>, numeric).</param>
/// <param name="SourcePort">Torch <c>src-port</c> (TCP / UDP only).</param>
/// <param name="DestinationPort">Torch <c>dst-port</c> (TCP / UDP only).</param>
/// <param name="MacProtocol">Torch <c>mac-protocol</c> (<c>"ip"</c>, <c>"arp"</c>, <c>"ipv6"</c>).</param>
/// <param name="TxBitsPerSecond">Torch <c>tx-bits-per-second</c>.</param>
/// <param name="RxBitsPerSecond">Torch <c>rx-bits-per-second</c>.</param>
/// <param name="TxPacketsPerSecond">Torch <c>tx-packets-per-second</c>; not always emitted.</param>
/// <param name="RxPacketsPerSecond">Torch <c>rx-packets-per-second</c>; not always emitted.</param>
/// <param name="Dscp">Torch <c>dscp</c>; absent on most firmware.</param>
/// <param name="Vlan">Torch <c>vlan</c>; absent on most firmware.</param>
public sealed record TorchEntry(
    string SourceAddress,
    string DestinationAddress,
    string Protocol,
    int? SourcePort,
    int? DestinationPort,
    string MacProtocol,
    long TxBitsPerSecond,
    long RxBitsPerSecond,
    long TxPacketsPerSecond,
    long RxPacketsPerSecond,
    string? Dscp,
    string? Vlan);
