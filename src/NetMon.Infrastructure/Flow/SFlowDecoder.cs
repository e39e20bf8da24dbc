using System.Buffers.Binary;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Infrastructure.Flow;

/// <summary>
/// sFlow v5 (sflow_version_5.txt). Each flow sample (compact or expanded) that holds a raw packet
/// header record (Ethernet with 802.1Q/802.1ad tags, IPv4 or IPv6, then TCP or UDP ports) gives one
/// record: one packet of the sampled frame's length, with the sample's sampling rate. The extended
/// switch, router and gateway records add VLAN, next hop, masks and AS numbers. Counter samples
/// and other records are skipped. sFlow carries no flow times, so start and end are the receive time.
/// The direction is Ingress when the sampling data source is the input interface, Egress when it
/// is the output one.
/// </summary>
internal static class SFlowDecoder
{
    public static List<NetFlowRecord> Decode(ReadOnlySpan<byte> data, string exporterIp, DateTime receivedUtc)
    {
        var o = 8 + (U32(data, 4) == 2 ? 16 : 4); // version, agent address type and address
        o += 12; // sub-agent id, sequence number, uptime
        var samples = U32(data, o);
        o += 4;

        var records = new List<NetFlowRecord>();
        for (var i = 0; i < samples; i++)
        {
            var format = U32(data, o);
            var length = (int)U32(data, o + 4);
            var sample = data.Slice(o + 8, length);
            o += 8 + length;
            if (format is 1 or 3 && FlowSample(sample, expanded: format == 3, exporterIp, receivedUtc) is { } record)
            {
                records.Add(record);
            }
        }
        return records;
    }

    private static NetFlowRecord? FlowSample(ReadOnlySpan<byte> s, bool expanded, string exporterIp, DateTime receivedUtc)
    {
        uint sourceIndex, rate;
        int? input, output;
        int o;
        if (expanded)
        {
            sourceIndex = U32(s, 8);
            rate = U32(s, 12);
            input = U32(s, 24) == 0 ? IfIndex(U32(s, 28)) : null;
            output = U32(s, 32) == 0 ? IfIndex(U32(s, 36)) : null;
            o = 40;
        }
        else
        {
            sourceIndex = U32(s, 4) & 0xFFFFFF;
            rate = U32(s, 8);
            // Compact interfaces: the top two bits give the format, 0 being a plain ifIndex.
            input = U32(s, 20) >> 30 == 0 ? IfIndex(U32(s, 20)) : null;
            output = U32(s, 24) >> 30 == 0 ? IfIndex(U32(s, 24)) : null;
            o = 28;
        }

        var record = new NetFlowRecord
        {
            ExporterIp = exporterIp,
            Protocol = FlowProtocol.SFlowV5,
            ReceivedUtc = receivedUtc,
            FlowStartUtc = receivedUtc,
            FlowEndUtc = receivedUtc,
            Packets = 1,
            InputIfIndex = input,
            OutputIfIndex = output,
            Direction = (int)sourceIndex == input ? FlowDirection.Ingress
                : (int)sourceIndex == output ? FlowDirection.Egress
                : FlowDirection.Unknown,
            SamplingRate = rate == 0 ? 1 : (int)rate,
        };

        var recordCount = U32(s, o);
        o += 4;
        var hasHeader = false;
        for (var i = 0; i < recordCount; i++)
        {
            var format = U32(s, o);
            var length = (int)U32(s, o + 4);
            var r = s.Slice(o + 8, length);
            o += 8 + length;
            switch (format)
            {
                case 1: // raw packet header
                    record.Bytes = U32(r, 4);
                    hasHeader = PacketHeader(U32(r, 0), r.Slice(16, (int)U32(r, 12)), record);
                    break;
                case 1001: // extended switch: source VLAN
                    record.VlanId ??= (int)U32(r, 0);
                    break;
                case 1002: // extended router: next hop, masks
                    record.NextHopIp = NextHop(r, out var after);
                    record.SourceMaskBits = (int)U32(r, after);
                    record.DestinationMaskBits = (int)U32(r, after + 4);
                    break;
                case 1003: // extended gateway: the source AS, the last AS of the destination path
                    var gatewayHop = NextHop(r, out var at);
                    record.NextHopIp ??= gatewayHop;
                    record.SourceAsn = (int)U32(r, at + 4);
                    var segments = U32(r, at + 12);
                    var p = at + 16;
                    for (var g = 0; g < segments; g++)
                    {
                        var count = (int)U32(r, p + 4);
                        if (count > 0) record.DestinationAsn = (int)U32(r, p + 8 + (count - 1) * 4);
                        p += 8 + count * 4;
                    }
                    break;
            }
        }
        return hasHeader ? record : null;
    }

    /// <summary>Header protocols 1 (Ethernet), 11 (IPv4) and 12 (IPv6); false for others or when no IP header is there.</summary>
    private static bool PacketHeader(uint protocol, ReadOnlySpan<byte> h, NetFlowRecord record)
    {
        var o = 0;
        int etherType;
        switch (protocol)
        {
            case 1:
                etherType = BinaryPrimitives.ReadUInt16BigEndian(h[12..]);
                o = 14;
                while (etherType is 0x8100 or 0x88A8)
                {
                    record.VlanId ??= BinaryPrimitives.ReadUInt16BigEndian(h[o..]) & 0xFFF;
                    etherType = BinaryPrimitives.ReadUInt16BigEndian(h[(o + 2)..]);
                    o += 4;
                }
                break;
            case 11:
                etherType = 0x0800;
                break;
            case 12:
                etherType = 0x86DD;
                break;
            default:
                return false;
        }

        int next, transport;
        if (etherType == 0x0800 && h.Length >= o + 20)
        {
            record.TypeOfService = h[o + 1];
            next = h[o + 9];
            record.SourceIp = FlowDecoder.Address(h.Slice(o + 12, 4));
            record.DestinationIp = FlowDecoder.Address(h.Slice(o + 16, 4));
            // Only the first fragment carries the ports.
            transport = (BinaryPrimitives.ReadUInt16BigEndian(h[(o + 6)..]) & 0x1FFF) == 0 ? o + (h[o] & 0x0F) * 4 : int.MaxValue;
        }
        else if (etherType == 0x86DD && h.Length >= o + 40)
        {
            record.TypeOfService = ((h[o] & 0x0F) << 4) | (h[o + 1] >> 4);
            next = h[o + 6];
            record.SourceIp = FlowDecoder.Address(h.Slice(o + 8, 16));
            record.DestinationIp = FlowDecoder.Address(h.Slice(o + 24, 16));
            transport = o + 40;
            // Hop-by-hop, routing, fragment and destination options headers come before the ports.
            while (next is 0 or 43 or 44 or 60 && transport + 8 <= h.Length)
            {
                var size = next == 44 ? 8 : (h[transport + 1] + 1) * 8;
                next = h[transport];
                transport += size;
            }
        }
        else
        {
            return false;
        }

        record.IpProtocol = next;
        int sourcePort = 0, destinationPort = 0;
        if (next is 6 or 17 && transport + 4 <= h.Length)
        {
            sourcePort = BinaryPrimitives.ReadUInt16BigEndian(h[transport..]);
            destinationPort = BinaryPrimitives.ReadUInt16BigEndian(h[(transport + 2)..]);
            if (next == 6 && transport + 14 <= h.Length)
            {
                record.TcpFlags = h[transport + 13];
            }
        }
        FlowDecoder.SetPorts(record, sourcePort, destinationPort);
        return true;
    }

    /// <summary>An sFlow address (type 1 IPv4, 2 IPv6); <paramref name="after"/> is the offset past it.</summary>
    private static string? NextHop(ReadOnlySpan<byte> r, out int after)
    {
        var type = U32(r, 0);
        var size = type == 2 ? 16 : type == 1 ? 4 : 0;
        after = 4 + size;
        return size == 0 ? null : FlowDecoder.Address(r.Slice(4, size));
    }

    /// <summary>0 means the interface is not known.</summary>
    private static int? IfIndex(uint value) => (value & 0x3FFFFFFF) is var index and > 0 ? (int)index : null;

    private static uint U32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32BigEndian(data[offset..]);
}
