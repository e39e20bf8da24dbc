using System.Globalization;
using System.Text;

namespace NetMon.Infrastructure.Snmp;

/// <summary>The single-byte BER tags SNMP uses (universal, SMI application and PDU context tags).</summary>
internal static class BerTag
{
    public const byte Integer = 0x02;
    public const byte OctetString = 0x04;
    public const byte Null = 0x05;
    public const byte ObjectIdentifier = 0x06;
    public const byte Sequence = 0x30;
    public const byte IpAddress = 0x40;
    public const byte Counter32 = 0x41;
    public const byte Gauge32 = 0x42;
    public const byte TimeTicks = 0x43;
    public const byte Opaque = 0x44;
    public const byte NsapAddress = 0x45;
    public const byte Counter64 = 0x46;
    /// <summary>SNMPv1's UInteger32, read as a Gauge32.</summary>
    public const byte UInteger32 = 0x47;
    public const byte NoSuchObject = 0x80;
    public const byte NoSuchInstance = 0x81;
    public const byte EndOfMibView = 0x82;
}

/// <summary>Malformed BER or an SNMP message that does not have the expected shape.</summary>
internal sealed class BerException(string message) : FormatException(message);

/// <summary>
/// Writes definite-length BER. Constructed values are written by a nested writer whose bytes are
/// then wrapped, which costs a copy per level; SNMP messages are a few levels deep and small.
/// </summary>
internal sealed class BerWriter
{
    private readonly MemoryStream _buffer = new();

    public byte[] ToArray() => _buffer.ToArray();

    public void WriteTlv(byte tag, ReadOnlySpan<byte> content)
    {
        _buffer.WriteByte(tag);
        WriteLength(content.Length);
        _buffer.Write(content);
    }

    public void WriteConstructed(byte tag, Action<BerWriter> content)
    {
        var inner = new BerWriter();
        content(inner);
        WriteTlv(tag, inner._buffer.GetBuffer().AsSpan(0, (int)inner._buffer.Length));
    }

    public void WriteInteger(long value, byte tag = BerTag.Integer)
    {
        // Two's complement, minimal: drop leading bytes that only repeat the sign.
        Span<byte> bytes = stackalloc byte[8];
        for (var i = 7; i >= 0; i--, value >>= 8) bytes[i] = (byte)value;
        var start = 0;
        while (start < 7 && ((bytes[start] == 0x00 && (bytes[start + 1] & 0x80) == 0)
                             || (bytes[start] == 0xFF && (bytes[start + 1] & 0x80) != 0)))
        {
            start++;
        }
        WriteTlv(tag, bytes[start..]);
    }

    /// <summary>An unsigned value (Counter32, Gauge32, TimeTicks, Counter64): a leading zero keeps it positive.</summary>
    public void WriteUnsigned(ulong value, byte tag)
    {
        Span<byte> bytes = stackalloc byte[9];
        for (var i = 8; i >= 1; i--, value >>= 8) bytes[i] = (byte)value;
        var start = 0;
        while (start < 8 && bytes[start] == 0 && (bytes[start + 1] & 0x80) == 0) start++;
        WriteTlv(tag, bytes[start..]);
    }

    public void WriteOctetString(ReadOnlySpan<byte> value, byte tag = BerTag.OctetString) => WriteTlv(tag, value);

    public void WriteNull(byte tag = BerTag.Null) => WriteTlv(tag, ReadOnlySpan<byte>.Empty);

    public void WriteOid(string oid)
    {
        var arcs = Oid.Parse(oid);
        if (arcs.Length < 2 || arcs[0] > 2 || (arcs[0] < 2 && arcs[1] >= 40))
            throw new BerException($"'{oid}' is not a valid object identifier.");
        var content = new MemoryStream();
        WriteArc(content, arcs[0] * 40 + arcs[1]);
        for (var i = 2; i < arcs.Length; i++) WriteArc(content, arcs[i]);
        WriteTlv(BerTag.ObjectIdentifier, content.ToArray());
    }

    private static void WriteArc(MemoryStream stream, ulong arc)
    {
        Span<byte> chunk = stackalloc byte[10];
        var n = 0;
        do
        {
            chunk[n++] = (byte)(arc & 0x7F);
            arc >>= 7;
        } while (arc != 0);
        for (var i = n - 1; i >= 0; i--) stream.WriteByte((byte)(chunk[i] | (i > 0 ? 0x80 : 0)));
    }

    private void WriteLength(int length)
    {
        if (length < 0x80)
        {
            _buffer.WriteByte((byte)length);
            return;
        }
        var bytes = length <= 0xFF ? 1 : length <= 0xFFFF ? 2 : length <= 0xFFFFFF ? 3 : 4;
        _buffer.WriteByte((byte)(0x80 | bytes));
        for (var i = bytes - 1; i >= 0; i--) _buffer.WriteByte((byte)(length >> (8 * i)));
    }
}

/// <summary>
/// Reads definite-length BER from a byte array. Each reader covers a window of the array, so
/// <see cref="Position"/> is an absolute offset into the whole message (the USM digest is patched
/// and checked in place by that offset).
/// </summary>
internal sealed class BerReader
{
    private readonly byte[] _data;
    private readonly int _end;

    public BerReader(byte[] data) : this(data, 0, data.Length) { }

    public BerReader(byte[] data, int offset, int length)
    {
        _data = data;
        Position = offset;
        _end = offset + length;
    }

    public int Position { get; private set; }

    public bool HasMore => Position < _end;

    public byte PeekTag() => HasMore ? _data[Position] : throw new BerException("Unexpected end of data.");

    /// <summary>Reads one TLV and returns its tag and the absolute window of its content.</summary>
    public (byte Tag, int Offset, int Length) ReadTlv()
    {
        var tag = PeekTag();
        if ((tag & 0x1F) == 0x1F) throw new BerException("Multi-byte tags are not used by SNMP.");
        Position++;
        if (!HasMore) throw new BerException("Missing length.");
        int length = _data[Position++];
        if ((length & 0x80) != 0)
        {
            var count = length & 0x7F;
            if (count is 0 or > 4) throw new BerException("Unsupported length form.");
            length = 0;
            for (var i = 0; i < count; i++)
            {
                if (!HasMore) throw new BerException("Truncated length.");
                length = (length << 8) | _data[Position++];
            }
            if (length < 0) throw new BerException("Length out of range.");
        }
        if (length > _end - Position) throw new BerException("Value runs past the end of its container.");
        var offset = Position;
        Position += length;
        return (tag, offset, length);
    }

    public BerReader ReadConstructed(byte expectedTag)
    {
        var (tag, offset, length) = ReadTlv();
        if (tag != expectedTag) throw new BerException($"Expected tag 0x{expectedTag:X2}, found 0x{tag:X2}.");
        return new BerReader(_data, offset, length);
    }

    /// <summary>Reads a constructed value of any tag (a PDU), returning the tag found.</summary>
    public BerReader ReadConstructed(out byte tag)
    {
        var (t, offset, length) = ReadTlv();
        if ((t & 0x20) == 0) throw new BerException($"Expected a constructed value, found tag 0x{t:X2}.");
        tag = t;
        return new BerReader(_data, offset, length);
    }

    public long ReadInteger()
    {
        var (tag, offset, length) = ReadTlv();
        if (tag != BerTag.Integer) throw new BerException($"Expected INTEGER, found tag 0x{tag:X2}.");
        return DecodeSigned(offset, length);
    }

    public byte[] ReadOctetString() => ReadOctetString(out _);

    /// <summary>An OCTET STRING; <paramref name="offset"/> is where its content starts in the message.</summary>
    public byte[] ReadOctetString(out int offset)
    {
        var (tag, start, length) = ReadTlv();
        if (tag != BerTag.OctetString) throw new BerException($"Expected OCTET STRING, found tag 0x{tag:X2}.");
        offset = start;
        return _data.AsSpan(start, length).ToArray();
    }

    public string ReadOid()
    {
        var (tag, offset, length) = ReadTlv();
        if (tag != BerTag.ObjectIdentifier) throw new BerException($"Expected OBJECT IDENTIFIER, found tag 0x{tag:X2}.");
        return DecodeOid(offset, length);
    }

    /// <summary>The bytes of the next whole TLV (tag and length included), e.g. a scoped PDU.</summary>
    public byte[] ReadRaw(out byte tag)
    {
        var start = Position;
        (tag, _, _) = ReadTlv();
        return _data.AsSpan(start, Position - start).ToArray();
    }

    public long DecodeSigned(int offset, int length)
    {
        if (length is 0 or > 8) throw new BerException("INTEGER of unsupported size.");
        long value = (sbyte)_data[offset];
        for (var i = 1; i < length; i++) value = (value << 8) | _data[offset + i];
        return value;
    }

    public ulong DecodeUnsigned(int offset, int length)
    {
        // A ninth byte may only be the leading zero that keeps the top bit clear.
        if (length is 0 or > 9 || (length == 9 && _data[offset] != 0)) throw new BerException("Unsigned value of unsupported size.");
        ulong value = 0;
        for (var i = 0; i < length; i++) value = (value << 8) | _data[offset + i];
        return value;
    }

    public string DecodeOid(int offset, int length)
    {
        if (length == 0) throw new BerException("Empty OBJECT IDENTIFIER.");
        var builder = new StringBuilder();
        ulong arc = 0;
        var first = true;
        for (var i = 0; i < length; i++)
        {
            var b = _data[offset + i];
            if (arc > (ulong.MaxValue >> 7)) throw new BerException("OBJECT IDENTIFIER arc too large.");
            arc = (arc << 7) | (uint)(b & 0x7F);
            if ((b & 0x80) != 0) continue;
            if (first)
            {
                // The first subidentifier packs two arcs: 40 * first + second, with first at most 2.
                var top = arc < 40 ? 0UL : arc < 80 ? 1UL : 2UL;
                builder.Append(top.ToString(CultureInfo.InvariantCulture)).Append('.')
                    .Append((arc - top * 40).ToString(CultureInfo.InvariantCulture));
                first = false;
            }
            else
            {
                builder.Append('.').Append(arc.ToString(CultureInfo.InvariantCulture));
            }
            arc = 0;
        }
        if ((_data[offset + length - 1] & 0x80) != 0) throw new BerException("Truncated OBJECT IDENTIFIER.");
        return builder.ToString();
    }

    public byte[] Slice(int offset, int length) => _data.AsSpan(offset, length).ToArray();
}

/// <summary>Dotted OIDs as arcs: parsing and the lexicographic order GETNEXT walks in.</summary>
internal static class Oid
{
    public static ulong[] Parse(string oid)
    {
        var text = oid.Trim().TrimStart('.');
        var parts = text.Split('.');
        var arcs = new ulong[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!ulong.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out arcs[i]))
                throw new BerException($"'{oid}' is not a dotted numeric object identifier.");
        }
        return arcs;
    }

    /// <summary>Compares arc by arc; a prefix sorts before the OIDs below it.</summary>
    public static int Compare(string a, string b)
    {
        var x = Parse(a);
        var y = Parse(b);
        for (var i = 0; i < Math.Min(x.Length, y.Length); i++)
        {
            var c = x[i].CompareTo(y[i]);
            if (c != 0) return c;
        }
        return x.Length.CompareTo(y.Length);
    }
}
