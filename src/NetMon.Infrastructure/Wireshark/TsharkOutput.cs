using System.Globalization;
using System.Text.RegularExpressions;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Infrastructure.Wireshark;

/// <summary>
/// Reads the text tshark and capinfos print (Wireshark 4.0 layout): per-packet field lines, the
/// <c>-z io,phs</c>, <c>conv,*</c>, <c>endpoints,*</c> and <c>expert</c> tables, and
/// <c>capinfos -M -T -r</c> rows. Lines that match nothing are skipped.
/// </summary>
internal static partial class TsharkOutput
{
    internal sealed record PhsRow(int Depth, string Protocol, long Frames, long Bytes);

    /// <summary>
    /// Kind is the table's title word (TCP, UDP, IPv4, IPv6). Rounded is true when tshark printed
    /// the byte count with a unit (it does from 10 kB up), so Bytes is that figure times the unit.
    /// </summary>
    internal sealed record ConversationRow(string Kind, string A, string B, long Frames, long Bytes, bool Rounded, double DurationSeconds);

    /// <summary>Port is null in the IPv4/IPv6 tables.</summary>
    internal sealed record EndpointRow(string Kind, string Address, int? Port, long Packets, long Bytes, long TxPackets, long TxBytes, long RxPackets, long RxBytes);

    internal sealed class Statistics
    {
        public long PacketLines { get; set; }
        public long PacketBytes { get; set; }
        public DateTime? FirstPacketUtc { get; set; }
        public DateTime? LastPacketUtc { get; set; }
        public List<PhsRow> Protocols { get; } = [];
        public List<ConversationRow> Conversations { get; } = [];
        public List<EndpointRow> Endpoints { get; } = [];
        public List<ExpertFinding> Expert { get; } = [];
    }

    /// <summary>
    /// Lines of two tab-separated numbers before the tables are "frame.time_epoch\tframe.len"
    /// packet lines; the tables are told apart by their titles.
    /// </summary>
    public static Statistics ParseStatistics(string output)
    {
        var statistics = new Statistics();
        string? section = null;
        string? kind = null;

        foreach (var raw in output.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (section is null && line.Contains('\t'))
            {
                var fields = line.Split('\t');
                if (fields.Length == 2 && long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var length))
                {
                    var time = ParseEpoch(fields[0]);
                    statistics.PacketLines++;
                    statistics.PacketBytes += length;
                    statistics.FirstPacketUtc ??= time;
                    if (time is not null) statistics.LastPacketUtc = time;
                }

                continue;
            }

            var trimmed = line.Trim();
            if (trimmed == "Protocol Hierarchy Statistics")
            {
                (section, kind) = ("phs", null);
                continue;
            }

            if (TableTitle().Match(trimmed) is { Success: true } title)
            {
                (section, kind) = (title.Groups[2].Value, title.Groups[1].Value);
                continue;
            }

            if (ExpertTitle().Match(trimmed) is { Success: true } expertTitle)
            {
                (section, kind) = ("expert", expertTitle.Groups[1].Value switch
                {
                    "Errors" => "Error",
                    "Warns" => "Warning",
                    "Notes" => "Note",
                    "Chats" => "Chat",
                    _ => "Comment",
                });
                continue;
            }

            switch (section)
            {
                case "phs" when PhsLine().Match(line) is { Success: true } m:
                    statistics.Protocols.Add(new PhsRow(
                        m.Groups[1].Length / 2, m.Groups[2].Value, Number(m.Groups[3].Value), Number(m.Groups[4].Value)));
                    break;
                case "Conversations" when ConversationLine().Match(trimmed) is { Success: true } m:
                    var unit = m.Groups[5].Value;
                    statistics.Conversations.Add(new ConversationRow(
                        kind!, m.Groups[1].Value, m.Groups[2].Value, Number(m.Groups[3].Value),
                        Number(m.Groups[4].Value) * UnitFactor(unit), !unit.Equals("bytes", StringComparison.Ordinal),
                        double.Parse(m.Groups[7].Value, CultureInfo.InvariantCulture)));
                    break;
                case "Endpoints" when EndpointLine().Match(trimmed) is { Success: true } m:
                    var numbers = m.Groups[2].Captures.Select(c => Number(c.Value)).ToList();
                    var hasPort = kind is "TCP" or "UDP";
                    if (numbers.Count != (hasPort ? 7 : 6)) break;
                    var n = hasPort ? 1 : 0;
                    statistics.Endpoints.Add(new EndpointRow(
                        kind!, m.Groups[1].Value, hasPort ? (int)numbers[0] : null,
                        numbers[n], numbers[n + 1], numbers[n + 2], numbers[n + 3], numbers[n + 4], numbers[n + 5]));
                    break;
                case "expert" when ExpertLine().Match(line) is { Success: true } m:
                    statistics.Expert.Add(new ExpertFinding(kind!, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value, Number(m.Groups[1].Value)));
                    break;
            }
        }

        return statistics;
    }

    /// <summary>
    /// One <c>capinfos -M -T -r -c -d -a -e -S</c> row: file name, packets, data bytes, first and
    /// last packet time as epoch seconds ("n/a" in an empty file).
    /// </summary>
    public static (long Packets, long Bytes, DateTime? First, DateTime? Last)? ParseCapinfos(string output)
    {
        var row = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        var fields = row?.Split('\t');
        if (fields is null || fields.Length < 5) return null;

        var last = fields[^4..];
        return long.TryParse(last[0], NumberStyles.None, CultureInfo.InvariantCulture, out var packets)
            && long.TryParse(last[1], NumberStyles.None, CultureInfo.InvariantCulture, out var bytes)
            ? (packets, bytes, ParseEpoch(last[2]), ParseEpoch(last[3]))
            : null;
    }

    /// <summary>Seconds since 1970 with up to nine decimals, as frame.time_epoch and capinfos -S print them.</summary>
    public static DateTime? ParseEpoch(string text)
    {
        if (decimal.TryParse(text.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var seconds))
        {
            return DateTime.UnixEpoch.AddTicks((long)decimal.Truncate(seconds * TimeSpan.TicksPerSecond));
        }

        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Splits "address:port" at the last colon, so an IPv6 address such as "::1:5353" keeps its
    /// own colons.
    /// </summary>
    public static (string Address, int? Port) SplitEndpoint(string text)
    {
        var colon = text.LastIndexOf(':');
        return colon > 0 && int.TryParse(text[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var port)
            ? (text[..colon], port)
            : (text, null);
    }

    /// <summary>
    /// Reads a services file in either layout: "name port/proto" (/etc/services) or Wireshark's
    /// own "name port/proto/proto...". The first name listed for a port and protocol wins.
    /// </summary>
    public static Dictionary<(int Port, string Protocol), string> ParseServices(IEnumerable<string> lines)
    {
        var services = new Dictionary<(int, string), string>();
        foreach (var raw in lines)
        {
            var line = raw.Split('#', 2)[0];
            var parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) continue;

            var portAndProtocols = parts[1].Split('/');
            if (!int.TryParse(portAndProtocols[0], NumberStyles.None, CultureInfo.InvariantCulture, out var port)) continue;
            foreach (var protocol in portAndProtocols.Skip(1))
            {
                services.TryAdd((port, protocol.ToUpperInvariant()), parts[0]);
            }
        }

        return services;
    }

    private static long Number(string text) => long.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture);

    private static long UnitFactor(string unit) => unit switch
    {
        "kB" => 1_000,
        "MB" => 1_000_000,
        "GB" => 1_000_000_000,
        "TB" => 1_000_000_000_000,
        _ => 1,
    };

    [GeneratedRegex(@"^(TCP|UDP|IPv4|IPv6) (Conversations|Endpoints)$")]
    private static partial Regex TableTitle();

    [GeneratedRegex(@"^(Errors|Warns|Notes|Chats|Comments) \(\d+\)$")]
    private static partial Regex ExpertTitle();

    /// <summary>"  ip      frames:6 bytes:282": two spaces of indent per level.</summary>
    [GeneratedRegex(@"^( *)(\S+)\s+frames:(\d+)\s+bytes:(\d+)\s*$")]
    private static partial Regex PhsLine();

    /// <summary>
    /// "A &lt;-&gt; B  rxFrames rxBytes unit  txFrames txBytes unit  frames bytes unit  relStart duration".
    /// </summary>
    [GeneratedRegex(@"^(\S+)\s+<->\s+(\S+)\s+\d+\s+\d+\s+\S+\s+\d+\s+\d+\s+\S+\s+(\d+)\s+(\d+)\s+(\S+)\s+([\d.]+)\s+([\d.]+)$")]
    private static partial Regex ConversationLine();

    [GeneratedRegex(@"^(\S+)(?:\s+(\d+))+$")]
    private static partial Regex EndpointLine();

    /// <summary>"   Frequency      Group           Protocol  Summary" rows.</summary>
    [GeneratedRegex(@"^\s*(\d+)\s+(\S+)\s+(\S+)\s+(.*?)\s*$")]
    private static partial Regex ExpertLine();
}
