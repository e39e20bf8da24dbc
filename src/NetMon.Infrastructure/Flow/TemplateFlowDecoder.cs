using System.Buffers.Binary;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Infrastructure.Flow;

/// <summary>
/// NetFlow v9 (RFC 3954) and IPFIX (RFC 7011). Templates are kept per exporter address, version,
/// source id / observation domain and template id; a data set whose template has not arrived yet
/// is skipped. Options templates describe no flows: their data records are not turned into flows,
/// but the exporter-wide values they carry, the sampling interval (34, or 305/306) and IPFIX's
/// systemInitTimeMilliseconds (160), are remembered and apply to the flows that follow.
/// Flow times come from absolute fields (150-157) when present, else from sysUptime fields
/// (22/21): v9 against its header's uptime and time, IPFIX against systemInitTimeMilliseconds, or,
/// before that is known, taking the last switched time as the export time.
/// Fields of enterprise-specific elements are skipped.
/// </summary>
internal sealed class TemplateFlowDecoder
{
    private readonly Lock _gate = new();
    private readonly Dictionary<(string Exporter, int Version, uint Domain, int Id), Template> _templates = new();
    private readonly Dictionary<(string Exporter, int Version, uint Domain), ExporterValues> _exporters = new();

    /// <summary>A field of a template: Type -1 marks one that is read past (v9 scope fields, enterprise elements).</summary>
    private readonly record struct Field(int Type, int Length);

    private sealed record Template(Field[] Fields, bool IsOptions);

    /// <summary>What options records said about an exporter.</summary>
    private sealed class ExporterValues
    {
        public DateTime? SystemInitUtc { get; set; }
        public int? SamplingRate { get; set; }
    }

    /// <summary>The header's clock: v9 gives boot time (time less uptime), IPFIX only the export time.</summary>
    private readonly record struct Header(int Version, uint Domain, DateTime ExportUtc, DateTime? BootUtc);

    public List<NetFlowRecord> Decode(ReadOnlySpan<byte> data, string exporterIp, DateTime receivedUtc)
    {
        var version = BinaryPrimitives.ReadUInt16BigEndian(data);
        Header header;
        int offset, end;
        if (version == 9)
        {
            var uptime = BinaryPrimitives.ReadUInt32BigEndian(data[4..]);
            var export = DateTime.UnixEpoch.AddSeconds(BinaryPrimitives.ReadUInt32BigEndian(data[8..]));
            header = new Header(9, BinaryPrimitives.ReadUInt32BigEndian(data[16..]), export, export.AddMilliseconds(-(double)uptime));
            (offset, end) = (20, data.Length);
        }
        else
        {
            var export = DateTime.UnixEpoch.AddSeconds(BinaryPrimitives.ReadUInt32BigEndian(data[4..]));
            header = new Header(10, BinaryPrimitives.ReadUInt32BigEndian(data[12..]), export, null);
            (offset, end) = (16, Math.Min(data.Length, BinaryPrimitives.ReadUInt16BigEndian(data[2..])));
        }

        var records = new List<NetFlowRecord>();
        lock (_gate)
        {
            while (offset + 4 <= end)
            {
                int setId = BinaryPrimitives.ReadUInt16BigEndian(data[offset..]);
                int length = BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 2)..]);
                if (length < 4)
                {
                    break;
                }
                var set = data.Slice(offset + 4, length - 4);
                offset += length;

                if (setId == (version == 9 ? 0 : 2))
                {
                    ReadTemplates(set, exporterIp, header, options: false);
                }
                else if (setId == (version == 9 ? 1 : 3))
                {
                    ReadTemplates(set, exporterIp, header, options: true);
                }
                else if (setId >= 256 && _templates.TryGetValue((exporterIp, version, header.Domain, setId), out var template))
                {
                    ReadData(set, template, exporterIp, header, receivedUtc, records);
                }
            }
        }
        return records;
    }

    private void ReadTemplates(ReadOnlySpan<byte> set, string exporterIp, Header header, bool options)
    {
        var o = 0;
        while (o + (options ? 6 : 4) <= set.Length)
        {
            int id = BinaryPrimitives.ReadUInt16BigEndian(set[o..]);
            var key = (exporterIp, header.Version, header.Domain, id);
            int count;
            int scopeCount = 0;
            if (options && header.Version == 9)
            {
                // v9 options template: scope and option lengths in bytes, four bytes per field.
                scopeCount = BinaryPrimitives.ReadUInt16BigEndian(set[(o + 2)..]) / 4;
                count = scopeCount + BinaryPrimitives.ReadUInt16BigEndian(set[(o + 4)..]) / 4;
                o += 6;
            }
            else
            {
                count = BinaryPrimitives.ReadUInt16BigEndian(set[(o + 2)..]);
                o += options ? 6 : 4;
            }
            if (count == 0)
            {
                // An IPFIX template withdrawal, or padding.
                _templates.Remove(key);
                continue;
            }
            if (id < 256)
            {
                break;
            }

            var fields = new Field[count];
            for (var i = 0; i < count; i++)
            {
                int type = BinaryPrimitives.ReadUInt16BigEndian(set[o..]);
                int length = BinaryPrimitives.ReadUInt16BigEndian(set[(o + 2)..]);
                o += 4;
                var skip = i < scopeCount;
                if (header.Version == 10 && (type & 0x8000) != 0)
                {
                    o += 4; // enterprise number
                    skip = true;
                }
                fields[i] = new Field(skip ? -1 : type, length);
            }
            _templates[key] = new Template(fields, options);
        }
    }

    private void ReadData(ReadOnlySpan<byte> set, Template template, string exporterIp, Header header,
        DateTime receivedUtc, List<NetFlowRecord> records)
    {
        // The shortest a record can be; what is left below it is padding.
        var minimum = template.Fields.Sum(f => f.Length == 0xFFFF ? 1 : f.Length);
        if (minimum == 0)
        {
            return;
        }
        var exporter = Exporter(exporterIp, header);
        var o = 0;
        while (o + minimum <= set.Length)
        {
            var values = new Dictionary<int, byte[]>();
            foreach (var field in template.Fields)
            {
                var length = field.Length;
                if (length == 0xFFFF)
                {
                    // IPFIX variable length: one byte, or 255 and two more.
                    length = set[o++];
                    if (length == 255)
                    {
                        length = BinaryPrimitives.ReadUInt16BigEndian(set[o..]);
                        o += 2;
                    }
                }
                if (field.Type >= 0)
                {
                    values[field.Type] = set.Slice(o, length).ToArray();
                }
                o += length;
            }

            if (template.IsOptions)
            {
                if (Number(values, 160) is { } init) exporter.SystemInitUtc = DateTime.UnixEpoch.AddMilliseconds(init);
                if (Sampling(values) is { } rate) exporter.SamplingRate = rate;
            }
            else if (ToRecord(values, exporter, exporterIp, header, receivedUtc) is { } record)
            {
                records.Add(record);
            }
        }
    }

    private ExporterValues Exporter(string exporterIp, Header header)
    {
        var key = (exporterIp, header.Version, header.Domain);
        if (!_exporters.TryGetValue(key, out var exporter))
        {
            _exporters[key] = exporter = new ExporterValues();
        }
        return exporter;
    }

    /// <summary>Null for a record without both addresses.</summary>
    private static NetFlowRecord? ToRecord(Dictionary<int, byte[]> v, ExporterValues exporter, string exporterIp,
        Header header, DateTime receivedUtc)
    {
        var source = Address(v, 8) ?? Address(v, 27);
        var destination = Address(v, 12) ?? Address(v, 28);
        if (source is null || destination is null)
        {
            return null;
        }

        var (start, end) = Times(v, exporter, header);
        var direction = Number(v, 61);
        var record = new NetFlowRecord
        {
            ExporterIp = exporterIp,
            Protocol = header.Version == 9 ? FlowProtocol.NetFlowV9 : FlowProtocol.IpfixV10,
            ReceivedUtc = receivedUtc,
            FlowStartUtc = start,
            FlowEndUtc = end,
            SourceIp = source,
            DestinationIp = destination,
            IpProtocol = (int)(Number(v, 4) ?? 0),
            TypeOfService = Int(v, 5),
            Bytes = (long)(Number(v, 1) ?? Number(v, 85) ?? 0),
            Packets = (long)(Number(v, 2) ?? Number(v, 86) ?? 0),
            InputIfIndex = Int(v, 10),
            OutputIfIndex = Int(v, 14),
            Direction = direction switch { 0 => FlowDirection.Ingress, 1 => FlowDirection.Egress, _ => FlowDirection.Unknown },
            TcpFlags = Int(v, 6),
            NextHopIp = Address(v, 15) ?? Address(v, 62),
            SourceAsn = Int(v, 16),
            DestinationAsn = Int(v, 17),
            SourceMaskBits = Int(v, 9) ?? Int(v, 29),
            DestinationMaskBits = Int(v, 13) ?? Int(v, 30),
            VlanId = Int(v, 58) ?? Int(v, 243) ?? Int(v, 59),
            SamplingRate = Sampling(v) ?? exporter.SamplingRate ?? 1,
        };
        FlowDecoder.SetPorts(record, Int(v, 7) ?? 0, Int(v, 11) ?? 0);
        return record;
    }

    private static (DateTime Start, DateTime End) Times(Dictionary<int, byte[]> v, ExporterValues exporter, Header header)
    {
        // Absolute times: seconds, milliseconds, then NTP-format micro- and nanoseconds.
        foreach (var (startId, endId, read) in new (int, int, Func<byte[], DateTime>)[]
                 {
                     (150, 151, b => DateTime.UnixEpoch.AddSeconds(Unsigned(b))),
                     (152, 153, b => DateTime.UnixEpoch.AddMilliseconds(Unsigned(b))),
                     (154, 155, Ntp),
                     (156, 157, Ntp),
                 })
        {
            if (v.TryGetValue(startId, out var s) && v.TryGetValue(endId, out var e))
            {
                return (read(s), read(e));
            }
        }

        if (Number(v, 22) is { } first && Number(v, 21) is { } last)
        {
            var zero = header.BootUtc
                ?? (Number(v, 160) is { } init ? DateTime.UnixEpoch.AddMilliseconds(init) : exporter.SystemInitUtc)
                ?? header.ExportUtc.AddMilliseconds(-(double)last);
            return (zero.AddMilliseconds(first), zero.AddMilliseconds(last));
        }
        return (header.ExportUtc, header.ExportUtc);
    }

    /// <summary>The sampling rate a record states: samplingInterval (34), or (interval + space) / interval (305/306).</summary>
    private static int? Sampling(Dictionary<int, byte[]> v)
    {
        if (Number(v, 34) is { } interval && interval > 0)
        {
            return (int)interval;
        }
        if (Number(v, 305) is { } selected && selected > 0)
        {
            return (int)((selected + (Number(v, 306) ?? 0)) / selected);
        }
        return null;
    }

    /// <summary>A 64-bit NTP timestamp: seconds since 1900 and a binary fraction.</summary>
    private static DateTime Ntp(byte[] b)
    {
        var value = Unsigned(b);
        var seconds = value >> 32;
        var fraction = (value & 0xFFFFFFFF) / 4294967296.0;
        return new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds + fraction);
    }

    private static string? Address(Dictionary<int, byte[]> v, int type) =>
        v.TryGetValue(type, out var b) && b.Length is 4 or 16 ? FlowDecoder.Address(b) : null;

    private static ulong? Number(Dictionary<int, byte[]> v, int type) =>
        v.TryGetValue(type, out var b) && b.Length is > 0 and <= 8 ? Unsigned(b) : null;

    private static int? Int(Dictionary<int, byte[]> v, int type) => Number(v, type) is { } n ? (int)n : null;

    /// <summary>A big-endian unsigned number of one to eight bytes.</summary>
    private static ulong Unsigned(byte[] bytes)
    {
        ulong value = 0;
        foreach (var b in bytes) value = (value << 8) | b;
        return value;
    }
}
