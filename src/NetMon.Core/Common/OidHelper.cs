using System.Globalization;

namespace NetMon.Core.Common;

/// <summary>
/// Helpers for dotted numeric OIDs. Every method takes OIDs with or without a leading dot and
/// works on the normalized form (no leading dot, no surrounding white space).
/// </summary>
public static class OidHelper
{
    /// <summary>The OID without surrounding white space and leading dots; empty for null.</summary>
    public static string Normalize(string? oid) => oid?.Trim().TrimStart('.') ?? string.Empty;

    /// <summary>True when <paramref name="oid"/> equals <paramref name="prefix"/> or lies below it.</summary>
    public static bool IsUnder(string? oid, string prefix)
    {
        var o = Normalize(oid);
        var p = Normalize(prefix);
        if (o.Length == 0 || p.Length == 0) return false;
        return o.Length == p.Length
            ? string.Equals(o, p, StringComparison.Ordinal)
            : o.Length > p.Length && o[p.Length] == '.' && o.StartsWith(p, StringComparison.Ordinal);
    }

    /// <summary>The last component as a number; -1 when it is missing or not a number.</summary>
    public static int LastIndex(string? oid)
    {
        var o = Normalize(oid);
        var last = o[(o.LastIndexOf('.') + 1)..];
        return int.TryParse(last, NumberStyles.None, CultureInfo.InvariantCulture, out var index) ? index : -1;
    }

    /// <summary>
    /// The components after <paramref name="baseOid"/> ("1.3.6.1.2.1.2.2.1.2.7" after
    /// "1.3.6.1.2.1.2.2.1.2" is "7"); null when the OID is not strictly below the base.
    /// </summary>
    public static string? SuffixAfter(string? oid, string baseOid)
    {
        var o = Normalize(oid);
        var b = Normalize(baseOid);
        return o.Length > b.Length && IsUnder(o, b) ? o[(b.Length + 1)..] : null;
    }

    /// <summary>
    /// The IPv4 address that a table index starts with (ipAddrTable, bgpPeerTable and ospfNbrTable
    /// indexes begin with the four octets); null when the first four components are not octets.
    /// </summary>
    public static string? DecodeIpv4Index(string? index)
    {
        var parts = Normalize(index).Split('.');
        if (parts.Length < 4) return null;
        for (var i = 0; i < 4; i++)
        {
            if (!byte.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out _)) return null;
        }
        return string.Join('.', parts, 0, 4);
    }

    /// <summary>The instance OID of a scalar: the OID with ".0" appended unless it already ends so.</summary>
    public static string EnsureScalar(string oid)
    {
        var o = Normalize(oid);
        return o.EndsWith(".0", StringComparison.Ordinal) ? o : o + ".0";
    }
}
