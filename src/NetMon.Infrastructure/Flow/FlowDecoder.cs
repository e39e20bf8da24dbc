using System.Buffers.Binary;
using System.Net;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Infrastructure.Flow;

/// <summary>
/// Decodes NetFlow v5, NetFlow v9, IPFIX and sFlow v5 datagrams, told apart by their leading
/// version field (sFlow's is 32 bits, so its first two bytes are zero). NetFlow v9 and IPFIX go
/// through <see cref="TemplateFlowDecoder"/>, which keeps the exporters' templates; sFlow through
/// <see cref="SFlowDecoder"/>. A truncated or unknown datagram gives no records. One instance is
/// meant to be shared (a singleton), so templates learnt from one datagram decode the next;
/// it is safe to call from several threads.
/// </summary>
public sealed class FlowDecoder : IFlowDecoder
{
    private readonly TemplateFlowDecoder _templates = new();

    public IReadOnlyList<NetFlowRecord> Decode(ReadOnlySpan<byte> datagram, string exporterIp, DateTime receivedUtc)
    {
        if (datagram.Length < 4)
        {
            return [];
        }
        try
        {
            return BinaryPrimitives.ReadUInt16BigEndian(datagram) switch
            {
                5 => DecodeV5(datagram, exporterIp, receivedUtc),
                9 or 10 => _templates.Decode(datagram, exporterIp, receivedUtc),
                0 when BinaryPrimitives.ReadUInt32BigEndian(datagram) == 5 => SFlowDecoder.Decode(datagram, exporterIp, receivedUtc),
                _ => [],
            };
        }
        catch (ArgumentOutOfRangeException)
        {
            // A length field pointed past the end of the datagram.
            return [];
        }
    }

    /// <summary>
    /// NetFlow v5: a 24-byte header (count, sysUptime ms, unix secs and nsecs, sampling interval in
    /// the low 14 bits of the last field) and 48-byte IPv4 records whose First/Last are sysUptime
    /// milliseconds.
    /// </summary>
    private static List<NetFlowRecord> DecodeV5(ReadOnlySpan<byte> data, string exporterIp, DateTime receivedUtc)
    {
        var count = BinaryPrimitives.ReadUInt16BigEndian(data[2..]);
        var uptime = BinaryPrimitives.ReadUInt32BigEndian(data[4..]);
        var boot = DateTime.UnixEpoch.AddSeconds(BinaryPrimitives.ReadUInt32BigEndian(data[8..]))
            .AddTicks(BinaryPrimitives.ReadUInt32BigEndian(data[12..]) / 100)
            .AddMilliseconds(-(double)uptime);
        var sampling = BinaryPrimitives.ReadUInt16BigEndian(data[22..]) & 0x3FFF;

        var records = new List<NetFlowRecord>(count);
        for (var i = 0; i < count; i++)
        {
            var r = data.Slice(24 + i * 48, 48);
            var protocol = r[38];
            var record = new NetFlowRecord
            {
                ExporterIp = exporterIp,
                Protocol = FlowProtocol.NetFlowV5,
                ReceivedUtc = receivedUtc,
                SourceIp = Address(r[..4]),
                DestinationIp = Address(r.Slice(4, 4)),
                NextHopIp = Address(r.Slice(8, 4)),
                InputIfIndex = BinaryPrimitives.ReadUInt16BigEndian(r[12..]),
                OutputIfIndex = BinaryPrimitives.ReadUInt16BigEndian(r[14..]),
                Packets = BinaryPrimitives.ReadUInt32BigEndian(r[16..]),
                Bytes = BinaryPrimitives.ReadUInt32BigEndian(r[20..]),
                FlowStartUtc = boot.AddMilliseconds(BinaryPrimitives.ReadUInt32BigEndian(r[24..])),
                FlowEndUtc = boot.AddMilliseconds(BinaryPrimitives.ReadUInt32BigEndian(r[28..])),
                TcpFlags = r[37],
                IpProtocol = protocol,
                TypeOfService = r[39],
                SourceAsn = BinaryPrimitives.ReadUInt16BigEndian(r[40..]),
                DestinationAsn = BinaryPrimitives.ReadUInt16BigEndian(r[42..]),
                SourceMaskBits = r[44],
                DestinationMaskBits = r[45],
                SamplingRate = sampling == 0 ? 1 : sampling,
            };
            SetPorts(record, BinaryPrimitives.ReadUInt16BigEndian(r[32..]), BinaryPrimitives.ReadUInt16BigEndian(r[34..]));
            records.Add(record);
        }
        return records;
    }

    /// <summary>An IPv4 or IPv6 address as text.</summary>
    internal static string Address(ReadOnlySpan<byte> bytes) => new IPAddress(bytes).ToString();

    /// <summary>Sets the ports, which stay 0 for ICMP and ICMPv6, and the protocol's name.</summary>
    internal static void SetPorts(NetFlowRecord record, int sourcePort, int destinationPort)
    {
        var icmp = record.IpProtocol is 1 or 58;
        record.SourcePort = icmp ? 0 : sourcePort;
        record.DestinationPort = icmp ? 0 : destinationPort;
        record.ApplicationName = record.IpProtocol switch
        {
            1 => "icmp",
            6 => "tcp",
            17 => "udp",
            47 => "gre",
            50 => "esp",
            58 => "ipv6-icmp",
            132 => "sctp",
            _ => null,
        };
    }
}
