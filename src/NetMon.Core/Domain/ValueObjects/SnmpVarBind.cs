using System.Globalization;
using System.Net;
using System.Text;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.ValueObjects;

/// <summary>
/// One variable binding as an agent returned it (or as a SET sends it). <see cref="Value"/> holds the
/// decoded value: a long for Integer, an unsigned long for Counter32/Gauge32/TimeTicks/Counter64, a
/// byte array for OctetString and Opaque, and a dotted string for ObjectIdentifier and IpAddress.
/// The exception markers (NoSuchObject, NoSuchInstance, EndOfMibView) count as errors.
/// </summary>
public sealed record SnmpVarBind(string Oid, SnmpDataType Type, object? Value, string? Error = null)
{
    public bool IsError => Error is not null
        || Type is SnmpDataType.NoSuchObject or SnmpDataType.NoSuchInstance or SnmpDataType.EndOfMibView;

    /// <summary>
    /// Text of the value: octet strings as UTF-8 when they are printable (trailing NULs dropped),
    /// otherwise as colon-separated hex; numbers in invariant culture. Null for errors and Null.
    /// </summary>
    public string? AsString()
    {
        if (IsError) return null;
        return Value switch
        {
            null => null,
            byte[] bytes => IsPrintable(bytes) ? Encoding.UTF8.GetString(bytes).TrimEnd('\0') : Hex(bytes),
            IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
            _ => Value.ToString()
        };
    }

    /// <summary>The value as a whole number; octet strings that hold digits are parsed.</summary>
    public long? AsInt64()
    {
        if (IsError) return null;
        return Value switch
        {
            long l => l,
            ulong u => u <= long.MaxValue ? (long)u : null,
            int i => i,
            uint ui => ui,
            byte[] bytes when IsPrintable(bytes) && long.TryParse(Encoding.ASCII.GetString(bytes).Trim('\0', ' '),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
            string s when long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => null
        };
    }

    /// <summary>The value as a number; octet strings that hold a decimal number ("42.5") are parsed.</summary>
    public double? AsDouble()
    {
        if (IsError) return null;
        return Value switch
        {
            long l => l,
            ulong u => u,
            int i => i,
            uint ui => ui,
            double d => d,
            byte[] bytes when IsPrintable(bytes) && double.TryParse(Encoding.ASCII.GetString(bytes).Trim('\0', ' '),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
            string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => null
        };
    }

    /// <summary>The bytes of an octet string (or of an IpAddress); null for other types and errors.</summary>
    public byte[]? RawBytes => IsError ? null : Value switch
    {
        byte[] bytes => bytes,
        string s when Type == SnmpDataType.IpAddress && IPAddress.TryParse(s, out var address) => address.GetAddressBytes(),
        _ => null
    };

    /// <summary>A six-byte octet string as "AA:BB:CC:DD:EE:FF"; null for anything else.</summary>
    public string? AsMacAddress() =>
        !IsError && Value is byte[] { Length: 6 } bytes ? Hex(bytes) : null;

    private static bool IsPrintable(byte[] bytes)
    {
        try
        {
            var text = new UTF8Encoding(false, true).GetString(bytes).TrimEnd('\0');
            return text.All(ch => !char.IsControl(ch) || ch is '\r' or '\n' or '\t');
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    private static string Hex(byte[] bytes) => string.Join(':', bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
}

/// <summary>
/// The outcome of one SNMP operation: the var binds on success, or why it failed. A response whose
/// var binds hold exception markers still succeeds; those binds report <see cref="SnmpVarBind.IsError"/>.
/// </summary>
public sealed record SnmpResponse
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public SnmpErrorKind ErrorKind { get; init; }
    public IReadOnlyList<SnmpVarBind> VarBinds { get; init; } = Array.Empty<SnmpVarBind>();

    /// <summary>The var bind for an OID (leading dots ignored), or null when the response has none.</summary>
    public SnmpVarBind? Find(string oid)
    {
        var wanted = oid.TrimStart('.');
        return VarBinds.FirstOrDefault(v => string.Equals(v.Oid.TrimStart('.'), wanted, StringComparison.Ordinal));
    }
}
