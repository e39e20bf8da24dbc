using System.Globalization;
using System.Net;
using System.Text;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Infrastructure.Snmp;

/// <summary>PDU tags (RFC 1157 and RFC 3416).</summary>
internal enum SnmpPduType : byte
{
    Get = 0xA0,
    GetNext = 0xA1,
    Response = 0xA2,
    Set = 0xA3,
    /// <summary>The SNMPv1 Trap-PDU with its own header (enterprise, agent address, generic and specific trap).</summary>
    TrapV1 = 0xA4,
    GetBulk = 0xA5,
    Inform = 0xA6,
    TrapV2 = 0xA7,
    Report = 0xA8
}

/// <summary>
/// One PDU. For GETBULK, <see cref="ErrorStatus"/> and <see cref="ErrorIndex"/> carry
/// non-repeaters and max-repetitions, as they share the wire positions.
/// </summary>
internal sealed class SnmpPdu
{
    public SnmpPduType Type { get; set; }
    public int RequestId { get; set; }
    public int ErrorStatus { get; set; }
    public int ErrorIndex { get; set; }
    public List<SnmpVarBind> VarBinds { get; set; } = [];

    // SNMPv1 Trap-PDU header.
    public string Enterprise { get; set; } = "0.0";
    public string AgentAddress { get; set; } = "0.0.0.0";
    public int GenericTrap { get; set; }
    public int SpecificTrap { get; set; }
    public long TimeStamp { get; set; }

    public void Write(BerWriter writer) => writer.WriteConstructed((byte)Type, w =>
    {
        if (Type == SnmpPduType.TrapV1)
        {
            w.WriteOid(Enterprise);
            w.WriteOctetString(IPAddress.Parse(AgentAddress).GetAddressBytes(), BerTag.IpAddress);
            w.WriteInteger(GenericTrap);
            w.WriteInteger(SpecificTrap);
            w.WriteUnsigned((ulong)TimeStamp, BerTag.TimeTicks);
        }
        else
        {
            w.WriteInteger(RequestId);
            w.WriteInteger(ErrorStatus);
            w.WriteInteger(ErrorIndex);
        }
        w.WriteConstructed(BerTag.Sequence, list =>
        {
            foreach (var vb in VarBinds)
            {
                list.WriteConstructed(BerTag.Sequence, item =>
                {
                    item.WriteOid(vb.Oid);
                    WriteValue(item, vb);
                });
            }
        });
    });

    public static SnmpPdu Read(BerReader reader)
    {
        var body = reader.ReadConstructed(out var tag);
        if (!Enum.IsDefined(typeof(SnmpPduType), tag)) throw new BerException($"Unknown PDU tag 0x{tag:X2}.");
        var pdu = new SnmpPdu { Type = (SnmpPduType)tag };
        if (pdu.Type == SnmpPduType.TrapV1)
        {
            pdu.Enterprise = body.ReadOid();
            var (addressTag, offset, length) = body.ReadTlv();
            pdu.AgentAddress = addressTag == BerTag.IpAddress && length == 4
                ? new IPAddress(body.Slice(offset, 4)).ToString()
                : "0.0.0.0";
            pdu.GenericTrap = (int)body.ReadInteger();
            pdu.SpecificTrap = (int)body.ReadInteger();
            var (_, tsOffset, tsLength) = body.ReadTlv();
            pdu.TimeStamp = (long)body.DecodeUnsigned(tsOffset, tsLength);
        }
        else
        {
            pdu.RequestId = (int)body.ReadInteger();
            pdu.ErrorStatus = (int)body.ReadInteger();
            pdu.ErrorIndex = (int)body.ReadInteger();
        }
        var list = body.ReadConstructed(BerTag.Sequence);
        while (list.HasMore)
        {
            var item = list.ReadConstructed(BerTag.Sequence);
            var oid = item.ReadOid();
            pdu.VarBinds.Add(ReadValue(item, oid));
        }
        return pdu;
    }

    /// <summary>
    /// Encodes a var bind's value by its <see cref="SnmpVarBind.Type"/>. Besides the types the
    /// decoder produces, a SET may give strings for octet strings (UTF-8) and any numeric or numeric
    /// text value for the number types.
    /// </summary>
    private static void WriteValue(BerWriter w, SnmpVarBind vb)
    {
        var value = vb.Value;
        switch (vb.Type)
        {
            case SnmpDataType.Integer:
                w.WriteInteger(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                break;
            case SnmpDataType.OctetString:
            case SnmpDataType.Opaque:
                var bytes = value switch
                {
                    null => [],
                    byte[] b => b,
                    _ => Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty)
                };
                w.WriteOctetString(bytes, vb.Type == SnmpDataType.Opaque ? BerTag.Opaque : BerTag.OctetString);
                break;
            case SnmpDataType.ObjectIdentifier:
                w.WriteOid(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
                break;
            case SnmpDataType.IpAddress:
                var address = value is byte[] { Length: 4 } raw ? raw
                    : IPAddress.Parse(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).GetAddressBytes();
                if (address.Length != 4) throw new BerException("IpAddress values are IPv4 addresses.");
                w.WriteOctetString(address, BerTag.IpAddress);
                break;
            case SnmpDataType.Counter32:
                w.WriteUnsigned(Convert.ToUInt32(value, CultureInfo.InvariantCulture), BerTag.Counter32);
                break;
            case SnmpDataType.Gauge32:
                w.WriteUnsigned(Convert.ToUInt32(value, CultureInfo.InvariantCulture), BerTag.Gauge32);
                break;
            case SnmpDataType.TimeTicks:
                w.WriteUnsigned(Convert.ToUInt32(value, CultureInfo.InvariantCulture), BerTag.TimeTicks);
                break;
            case SnmpDataType.Counter64:
                w.WriteUnsigned(Convert.ToUInt64(value, CultureInfo.InvariantCulture), BerTag.Counter64);
                break;
            case SnmpDataType.NoSuchObject:
                w.WriteNull(BerTag.NoSuchObject);
                break;
            case SnmpDataType.NoSuchInstance:
                w.WriteNull(BerTag.NoSuchInstance);
                break;
            case SnmpDataType.EndOfMibView:
                w.WriteNull(BerTag.EndOfMibView);
                break;
            default:
                w.WriteNull();
                break;
        }
    }

    /// <summary>
    /// Decodes a value into the shapes <see cref="SnmpVarBind"/> documents. NsapAddress reads as an
    /// octet string and SNMPv1's UInteger32 as a Gauge32; any other unknown tag keeps its bytes as
    /// Opaque.
    /// </summary>
    private static SnmpVarBind ReadValue(BerReader item, string oid)
    {
        var (tag, offset, length) = item.ReadTlv();
        return tag switch
        {
            BerTag.Integer => new SnmpVarBind(oid, SnmpDataType.Integer, item.DecodeSigned(offset, length)),
            BerTag.OctetString or BerTag.NsapAddress => new SnmpVarBind(oid, SnmpDataType.OctetString, item.Slice(offset, length)),
            BerTag.Null => new SnmpVarBind(oid, SnmpDataType.Null, null),
            BerTag.ObjectIdentifier => new SnmpVarBind(oid, SnmpDataType.ObjectIdentifier, item.DecodeOid(offset, length)),
            BerTag.IpAddress => new SnmpVarBind(oid, SnmpDataType.IpAddress,
                length == 4 ? new IPAddress(item.Slice(offset, 4)).ToString() : Convert.ToHexString(item.Slice(offset, length))),
            BerTag.Counter32 => new SnmpVarBind(oid, SnmpDataType.Counter32, item.DecodeUnsigned(offset, length)),
            BerTag.Gauge32 or BerTag.UInteger32 => new SnmpVarBind(oid, SnmpDataType.Gauge32, item.DecodeUnsigned(offset, length)),
            BerTag.TimeTicks => new SnmpVarBind(oid, SnmpDataType.TimeTicks, item.DecodeUnsigned(offset, length)),
            BerTag.Counter64 => new SnmpVarBind(oid, SnmpDataType.Counter64, item.DecodeUnsigned(offset, length)),
            BerTag.NoSuchObject => new SnmpVarBind(oid, SnmpDataType.NoSuchObject, null),
            BerTag.NoSuchInstance => new SnmpVarBind(oid, SnmpDataType.NoSuchInstance, null),
            BerTag.EndOfMibView => new SnmpVarBind(oid, SnmpDataType.EndOfMibView, null),
            _ => new SnmpVarBind(oid, SnmpDataType.Opaque, item.Slice(offset, length)),
        };
    }
}

/// <summary>
/// One SNMP message: v1/v2c (version, community, PDU) or v3 (RFC 3412 header, RFC 3414 USM
/// security parameters, scoped PDU in clear or encrypted). Security processing (digest,
/// encryption) is not done here but by <see cref="Usm"/>; a decoded encrypted message keeps its
/// <see cref="EncryptedPdu"/> until the caller decrypts it and calls <see cref="ReadScopedPdu"/>.
/// </summary>
internal sealed class SnmpMessage
{
    public const byte FlagAuth = 0x01;
    public const byte FlagPriv = 0x02;
    public const byte FlagReportable = 0x04;
    public const int UsmSecurityModel = 3;
    /// <summary>The largest message this side accepts (the largest UDP payload over IPv4).</summary>
    public const int MaxMessageSize = 65507;

    public SnmpVersion Version { get; set; }
    public byte[] Community { get; set; } = [];

    // --- v3 ---
    public int MessageId { get; set; }
    public int MaxSize { get; set; } = MaxMessageSize;
    public byte Flags { get; set; }
    public int SecurityModel { get; set; } = UsmSecurityModel;
    public byte[] EngineId { get; set; } = [];
    public int EngineBoots { get; set; }
    public int EngineTime { get; set; }
    public byte[] UserName { get; set; } = [];
    public byte[] AuthParameters { get; set; } = [];
    public byte[] PrivParameters { get; set; } = [];
    public byte[] ContextEngineId { get; set; } = [];
    public byte[] ContextName { get; set; } = [];
    public byte[]? EncryptedPdu { get; set; }

    /// <summary>Where the content of msgAuthenticationParameters starts in the decoded bytes; -1 when unknown.</summary>
    public int AuthParametersOffset { get; private set; } = -1;

    public SnmpPdu? Pdu { get; set; }

    /// <summary>The bytes a decoded message came from (the digest is checked over them).</summary>
    public byte[] Encoded { get; private set; } = [];

    public byte[] Encode()
    {
        var writer = new BerWriter();
        writer.WriteConstructed(BerTag.Sequence, w =>
        {
            w.WriteInteger((int)Version);
            if (Version != SnmpVersion.V3)
            {
                w.WriteOctetString(Community);
                Pdu!.Write(w);
                return;
            }
            w.WriteConstructed(BerTag.Sequence, header =>
            {
                header.WriteInteger(MessageId);
                header.WriteInteger(MaxSize);
                header.WriteOctetString([Flags]);
                header.WriteInteger(SecurityModel);
            });
            var usm = new BerWriter();
            usm.WriteConstructed(BerTag.Sequence, p =>
            {
                p.WriteOctetString(EngineId);
                p.WriteInteger(EngineBoots);
                p.WriteInteger(EngineTime);
                p.WriteOctetString(UserName);
                p.WriteOctetString(AuthParameters);
                p.WriteOctetString(PrivParameters);
            });
            w.WriteOctetString(usm.ToArray());
            if (EncryptedPdu is not null) w.WriteOctetString(EncryptedPdu);
            else w.WriteTlv(BerTag.Sequence, ScopedPduContent());
        });
        return writer.ToArray();
    }

    /// <summary>The scoped PDU as a whole TLV, the plaintext that privacy encrypts.</summary>
    public byte[] EncodeScopedPdu()
    {
        var writer = new BerWriter();
        writer.WriteTlv(BerTag.Sequence, ScopedPduContent());
        return writer.ToArray();
    }

    private byte[] ScopedPduContent()
    {
        var writer = new BerWriter();
        writer.WriteOctetString(ContextEngineId);
        writer.WriteOctetString(ContextName);
        Pdu!.Write(writer);
        return writer.ToArray();
    }

    /// <summary>Decodes a datagram; throws <see cref="BerException"/> for anything that is not an SNMP message.</summary>
    public static SnmpMessage Decode(byte[] data)
    {
        var message = new SnmpMessage { Encoded = data };
        var root = new BerReader(data).ReadConstructed(BerTag.Sequence);
        var version = root.ReadInteger();
        message.Version = version switch
        {
            0 => SnmpVersion.V1,
            1 => SnmpVersion.V2c,
            3 => SnmpVersion.V3,
            _ => throw new BerException($"Unsupported SNMP version {version}.")
        };
        if (message.Version != SnmpVersion.V3)
        {
            message.Community = root.ReadOctetString();
            message.Pdu = SnmpPdu.Read(root);
            return message;
        }

        var header = root.ReadConstructed(BerTag.Sequence);
        message.MessageId = (int)header.ReadInteger();
        message.MaxSize = (int)header.ReadInteger();
        var flags = header.ReadOctetString();
        message.Flags = flags.Length > 0 ? flags[0] : (byte)0;
        message.SecurityModel = (int)header.ReadInteger();

        // The security parameters are an OCTET STRING that holds a BER sequence; reading it in place
        // keeps offsets absolute, which the digest check needs.
        var (tag, offset, length) = root.ReadTlv();
        if (tag != BerTag.OctetString) throw new BerException("msgSecurityParameters is not an OCTET STRING.");
        if (message.SecurityModel == UsmSecurityModel)
        {
            var usm = new BerReader(data, offset, length).ReadConstructed(BerTag.Sequence);
            message.EngineId = usm.ReadOctetString();
            message.EngineBoots = (int)usm.ReadInteger();
            message.EngineTime = (int)usm.ReadInteger();
            message.UserName = usm.ReadOctetString();
            message.AuthParameters = usm.ReadOctetString(out var authOffset);
            message.AuthParametersOffset = authOffset;
            message.PrivParameters = usm.ReadOctetString();
        }

        if (root.PeekTag() == BerTag.OctetString) message.EncryptedPdu = root.ReadOctetString();
        else message.ReadScopedPdu(root.ReadRaw(out _));
        return message;
    }

    /// <summary>
    /// Reads a scoped PDU from its TLV bytes; bytes after it (the padding DES leaves) are ignored.
    /// </summary>
    public void ReadScopedPdu(byte[] scopedPdu)
    {
        var scoped = new BerReader(scopedPdu).ReadConstructed(BerTag.Sequence);
        ContextEngineId = scoped.ReadOctetString();
        ContextName = scoped.ReadOctetString();
        Pdu = SnmpPdu.Read(scoped);
        EncryptedPdu = null;
    }
}
