using System.Globalization;
using System.Text.RegularExpressions;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Infrastructure.Syslog;

/// <summary>
/// Parses one syslog datagram. The envelope is RFC 5424 (<c>&lt;PRI&gt;1 TIMESTAMP HOST APP PROCID
/// MSGID [SD] MSG</c>), RFC 3164 (<c>&lt;PRI&gt;Mmm dd hh:mm:ss HOST TAG[PID]: MSG</c>) or only a PRI;
/// the body is then checked for the vendor forms: Cisco <c>seq: [host:] [timestamp:]
/// %FACILITY-SEVERITY-MNEMONIC: text</c>, and MikroTik RouterOS topic lists such as
/// <c>system,info,account</c> (in the tag position, or as a <c>topics</c> structured-data
/// parameter). A message that fits none of these is kept whole with <see cref="SyslogFormat.Unknown"/>.
/// Timestamps without a zone (RFC 3164, most Cisco ones) are read as UTC, and a missing year is the
/// one of the receive time, or the year before when that would put the message more than a day in
/// the future. <see cref="SyslogEntry.RawMessage"/> always holds the datagram as received.
/// </summary>
public sealed partial class SyslogParser : ISyslogParser
{
    /// <summary>RFC 3164 section 4.3.3: a message without a PRI is user.notice.</summary>
    private const int DefaultPriority = 13;

    /// <summary>The severity words RouterOS adds to every message's topics.</summary>
    private static readonly HashSet<string> RouterOsSeverityTopics = new(StringComparer.Ordinal)
    {
        "debug", "info", "warning", "error", "critical",
    };

    public SyslogEntry Parse(string raw, string sourceIp, DateTime receivedUtc)
    {
        var text = raw.TrimEnd('\0', '\r', '\n');
        var entry = new SyslogEntry
        {
            ReceivedUtc = receivedUtc,
            SourceIp = sourceIp,
            RawMessage = raw,
            Message = text,
            Format = SyslogFormat.Unknown,
        };

        var priority = ReadPriority(text, out var body);
        SetPriority(entry, priority ?? DefaultPriority);
        var topics = (string?)null;
        // Without a PRI there is no envelope; only a vendor body can still be recognised.
        if (priority is not null && Rfc5424Header().Match(body) is { Success: true } ietf)
        {
            entry.Format = SyslogFormat.Rfc5424;
            entry.DeviceTimestampUtc = ParseIso(ietf.Groups["ts"].Value);
            entry.Hostname = Nil(ietf.Groups["host"].Value);
            entry.AppName = Nil(ietf.Groups["app"].Value);
            entry.ProcessId = Nil(ietf.Groups["pid"].Value);
            entry.MessageId = Nil(ietf.Groups["msgid"].Value);
            body = ReadStructuredData(ietf.Groups["rest"].Value, out topics).TrimStart('\uFEFF');
        }
        else if (priority is not null && Rfc3164Header().Match(body) is { Success: true } bsd)
        {
            entry.Format = SyslogFormat.Rfc3164;
            entry.DeviceTimestampUtc = ParseBsdTimestamp(bsd.Groups["ts"].Value, receivedUtc);
            body = bsd.Groups["rest"].Value;
            // The host name is the first word, unless that word is already the tag or a topic list.
            var host = FirstWord(body);
            if (body.Contains(' ') && !host.EndsWith(':') && !host.Contains('[') && !IsRouterOsTopics(host))
            {
                entry.Hostname = host;
                body = body[(host.Length + 1)..];
            }
        }

        if (CiscoBody().Match(body) is { Success: true } cisco)
        {
            ApplyCisco(entry, cisco, priority is null, receivedUtc);
        }
        else if (topics is not null || IsRouterOsTopics(FirstWord(body)))
        {
            if (topics is null)
            {
                var parts = body.Split(' ', 2);
                topics = parts[0];
                body = parts.Length > 1 ? parts[1] : string.Empty;
            }
            entry.Format = SyslogFormat.RouterOs;
            entry.Topics = topics;
            entry.Category = topics.Split(',')[0];
            entry.Message = body.Trim();
            if (topics.Split(',').Contains("interface") && InterfaceWord().Match(entry.Message) is { Success: true } word)
            {
                entry.InterfaceName = word.Groups[1].Value;
            }
        }
        else if (entry.Format == SyslogFormat.Rfc3164 && Tag().Match(body) is { Success: true } tag)
        {
            entry.AppName = tag.Groups["tag"].Value;
            entry.ProcessId = tag.Groups["pid"].Success ? tag.Groups["pid"].Value : null;
            entry.Message = tag.Groups["msg"].Value;
        }
        else
        {
            // Unknown keeps the text after the PRI (or all of it) as the message.
            entry.Message = body.Trim();
        }
        return entry;
    }

    /// <summary>Fills the Cisco fields; the PRI's severity stands unless there was no PRI.</summary>
    private static void ApplyCisco(SyslogEntry entry, Match cisco, bool severityFromTag, DateTime receivedUtc)
    {
        entry.Format = SyslogFormat.CiscoIos;
        entry.Category = cisco.Groups["facility"].Value;
        entry.Mnemonic = cisco.Groups["tag"].Value;
        entry.Message = cisco.Groups["msg"].Value.Trim();
        if (severityFromTag)
        {
            entry.Severity = (SyslogSeverity)(cisco.Groups["severity"].Value[0] - '0');
        }

        // Before the tag: "seq:", "host:" and "timestamp:" parts, each optional, in this order.
        foreach (var part in cisco.Groups["prefix"].Value.Split(": ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var value = part.TrimEnd(':');
            if (value.Length == 0) continue;
            if (entry.SequenceNumber is null && long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var sequence))
            {
                entry.SequenceNumber = sequence;
            }
            else if (CiscoTimestamp().Match(value) is { Success: true } stamp)
            {
                entry.DeviceTimestampUtc = ParseCiscoTimestamp(stamp, receivedUtc) ?? entry.DeviceTimestampUtc;
            }
            else if (!value.Contains(' '))
            {
                entry.Hostname ??= value;
            }
        }

        if (CiscoInterface().Match(entry.Message) is { Success: true } iface)
        {
            entry.InterfaceName = iface.Groups[1].Value;
        }
    }

    private static void SetPriority(SyslogEntry entry, int priority)
    {
        entry.Priority = priority;
        entry.Facility = (SyslogFacility)(priority / 8);
        entry.Severity = (SyslogSeverity)(priority % 8);
    }

    /// <summary>Reads <c>&lt;0&gt;</c> to <c>&lt;191&gt;</c>; null when the text does not start with one.</summary>
    private static int? ReadPriority(string text, out string rest)
    {
        rest = text;
        var close = text.IndexOf('>');
        if (!text.StartsWith('<') || close < 2 || close > 4
            || !int.TryParse(text.AsSpan(1, close - 1), NumberStyles.None, CultureInfo.InvariantCulture, out var priority)
            || priority > 191)
        {
            return null;
        }
        rest = text[(close + 1)..];
        return priority;
    }

    /// <summary>
    /// Skips the STRUCTURED-DATA field (<c>-</c> or one or more <c>[id name="value" ...]</c>, with
    /// <c>\"</c>, <c>\\</c> and <c>\]</c> escapes) and returns the MSG after it. A parameter named
    /// <c>topics</c> (RouterOS) is handed back.
    /// </summary>
    private static string ReadStructuredData(string text, out string? topics)
    {
        topics = null;
        if (text.StartsWith('-'))
        {
            return text.Length > 1 ? text[2..] : string.Empty;
        }

        var i = 0;
        while (i < text.Length && text[i] == '[')
        {
            var end = i + 1;
            var inQuotes = false;
            for (; end < text.Length; end++)
            {
                var c = text[end];
                if (c == '\\' && inQuotes) { end++; continue; }
                if (c == '"') inQuotes = !inQuotes;
                else if (c == ']' && !inQuotes) break;
            }
            var element = text[i..Math.Min(end + 1, text.Length)];
            if (SdTopics().Match(element) is { Success: true } match)
            {
                topics = match.Groups[1].Value.Replace("\\\"", "\"").Replace("\\]", "]").Replace("\\\\", "\\");
            }
            i = end + 1;
        }
        return i < text.Length ? text[i..].TrimStart(' ') : string.Empty;
    }

    private static bool IsRouterOsTopics(string word)
    {
        var topics = word.Split(',');
        return topics.Length >= 2 && topics.All(t => TopicWord().IsMatch(t)) && topics.Any(RouterOsSeverityTopics.Contains);
    }

    private static string FirstWord(string text) => text.Split(' ', 2)[0];

    private static string? Nil(string value) => value == "-" ? null : value;

    private static DateTime? ParseIso(string value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var stamp)
            ? stamp.UtcDateTime
            : null;

    /// <summary>Either "Mmm dd hh:mm:ss" or an ISO 8601 stamp (rsyslog's high-precision form).</summary>
    private static DateTime? ParseBsdTimestamp(string value, DateTime receivedUtc) =>
        char.IsDigit(value[0]) ? ParseIso(value) : ParseMonthDay(value, null, receivedUtc);

    /// <summary>"*Mar  1 00:01:23.456 UTC", "2024 Jan  1 00:00:00 UTC" (NX-OS): null for a zone other than UTC/GMT.</summary>
    private static DateTime? ParseCiscoTimestamp(Match stamp, DateTime receivedUtc)
    {
        var zone = stamp.Groups["zone"].Value;
        if (zone.Length > 0 && zone is not ("UTC" or "GMT"))
        {
            return null;
        }
        int? year = stamp.Groups["year"].Success ? int.Parse(stamp.Groups["year"].Value, CultureInfo.InvariantCulture) : null;
        return ParseMonthDay($"{stamp.Groups["month"].Value} {stamp.Groups["day"].Value} {stamp.Groups["time"].Value}", year, receivedUtc);
    }

    /// <summary>"Mmm d hh:mm:ss[.fff]" in the given year, else in the receive year (or the one before).</summary>
    private static DateTime? ParseMonthDay(string value, int? year, DateTime receivedUtc)
    {
        var text = MultipleSpaces().Replace(value, " ");
        DateTime? InYear(int y) => DateTime.TryParseExact($"{y} {text}", "yyyy MMM d HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var stamp) ? stamp : null;
        if (year is { } given)
        {
            return InYear(given);
        }
        var stamp = InYear(receivedUtc.Year);
        return stamp is null || stamp > receivedUtc.AddDays(1) ? InYear(receivedUtc.Year - 1) : stamp;
    }

    [GeneratedRegex(@"^1 (?<ts>\S+) (?<host>\S+) (?<app>\S+) (?<pid>\S+) (?<msgid>\S+) ?(?<rest>.*)$", RegexOptions.Singleline)]
    private static partial Regex Rfc5424Header();

    [GeneratedRegex(@"^(?<ts>[A-Z][a-z]{2} [ \d]\d \d\d:\d\d:\d\d|\d{4}-\d\d-\d\dT\S+) (?<rest>.*)$", RegexOptions.Singleline)]
    private static partial Regex Rfc3164Header();

    [GeneratedRegex(@"^(?<tag>[^\s\[\]:]{1,48})(?:\[(?<pid>[^\]]*)\])?: ?(?<msg>.*)$", RegexOptions.Singleline)]
    private static partial Regex Tag();

    [GeneratedRegex(@"^[a-z0-9-]+$")]
    private static partial Regex TopicWord();

    [GeneratedRegex(@"\btopics=""((?:[^""\\]|\\.)*)""")]
    private static partial Regex SdTopics();

    /// <summary>The prefix, then %FACILITY[-SUBFACILITY]-SEVERITY-MNEMONIC, then the text.</summary>
    [GeneratedRegex(@"^(?<prefix>[^%]*)%(?<tag>(?<facility>[A-Z][A-Z0-9_]*)(?:-[A-Z0-9_]+)?-(?<severity>[0-7])-[A-Z0-9_]+):?(?<msg>.*)$", RegexOptions.Singleline)]
    private static partial Regex CiscoBody();

    [GeneratedRegex(@"^[*.]?(?:(?<year>\d{4}) )?(?<month>[A-Z][a-z]{2}) +(?<day>\d{1,2}) (?<time>\d\d:\d\d:\d\d(?:\.\d+)?)(?: (?<zone>[A-Za-z]+))?$")]
    private static partial Regex CiscoTimestamp();

    [GeneratedRegex(@"\bInterface ([A-Za-z][\w\-/.:]*\d)")]
    private static partial Regex CiscoInterface();

    [GeneratedRegex(@"^([\w\-.]+):? ")]
    private static partial Regex InterfaceWord();

    [GeneratedRegex(" +")]
    private static partial Regex MultipleSpaces();
}
