using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>
/// Wire shape for a single syslog entry.
/// Mirrors <see cref="SyslogEntry"/> but flattens the device navigation
/// property into a denormalized name, so consumers can display the syslog
/// without a second lookup.
/// </summary>
/// <remarks>
/// Does not carry <c>RawMessage</c>; consumers get the parsed
/// <c>Message</c> body.
///
/// <see cref="DeviceTimestampUtc"/> may be null when the device sent no
/// timestamp. <see cref="ReceivedUtc"/> is the time the entry was received.
/// </remarks>
public sealed record SyslogEntryDto(
    long Id,
    DateTime ReceivedUtc,
    DateTime? DeviceTimestampUtc,
    string SourceIp,
    int? DeviceId,
    string? DeviceName,
    SyslogFacility Facility,
    SyslogSeverity Severity,
    int Priority,
    string? Hostname,
    string? AppName,
    string? ProcessId,
    string? MessageId,
    string Message,
    SyslogFormat Format,
    string? Mnemonic,
    long? SequenceNumber,
    string? Topics,
    string? InterfaceName,
    string? Category,
    long? AlertId,
    bool IsAcknowledged)
{
    /// <summary>
    /// Project a domain entity into the wire shape, surfacing the linked
    /// device's name from the navigation property where present. The
    /// caller is responsible for ensuring <see cref="SyslogEntry.Device"/>
    /// is eager-loaded if they want the name populated — the method itself
    /// does not issue a query.
    /// </summary>
    public static SyslogEntryDto From(SyslogEntry entry) => new(
        Id: entry.Id,
        ReceivedUtc: entry.ReceivedUtc,
        DeviceTimestampUtc: entry.DeviceTimestampUtc,
        SourceIp: entry.SourceIp,
        DeviceId: entry.DeviceId,
        DeviceName: entry.DeviceName ?? entry.Device?.Name,
        Facility: entry.Facility,
        Severity: entry.Severity,
        Priority: entry.Priority,
        Hostname: entry.Hostname,
        AppName: entry.AppName,
        ProcessId: entry.ProcessId,
        MessageId: entry.MessageId,
        Message: entry.Message,
        Format: entry.Format,
        Mnemonic: entry.Mnemonic,
        SequenceNumber: entry.SequenceNumber,
        Topics: entry.Topics,
        InterfaceName: entry.InterfaceName,
        Category: entry.Category,
        AlertId: entry.AlertId,
        IsAcknowledged: entry.IsAcknowledged);
}

/// <summary>
/// Per-severity counts of syslog entries received within a given window.
/// Severities that received no messages in the window are reported as
/// zero rather than omitted, so the client always has a stable shape to
/// iterate over.
/// </summary>
public sealed record SyslogSeveritySummaryDto(
    DateTime SinceUtc,
    int Emergency,
    int Alert,
    int Critical,
    int Error,
    int Warning,
    int Notice,
    int Informational,
    int Debug,
    int Total)
{
    /// <summary>
    /// Project a per-severity count dictionary into the wire shape.
    /// Missing severities (no rows in the window with that severity)
    /// default to zero. The total is computed from the sum of all
    /// severities so the client doesn't need to do it.
    /// </summary>
    public static SyslogSeveritySummaryDto From(
        IReadOnlyDictionary<SyslogSeverity, int> counts,
        DateTime sinceUtc)
    {
        // A severity with no key reads as 0, while a stored value, even a negative one, passes
        // through unchanged. Being static, the helper captures nothing and reads only the
        // dictionary it is given.
        static int Count(IReadOnlyDictionary<SyslogSeverity, int> source, SyslogSeverity severity)
            => source.TryGetValue(severity, out var c) ? c : 0;

        // Each level goes through Count rather than the indexer, which would throw
        // KeyNotFoundException for a severity that had no rows in the window.
        var emergency = Count(counts, SyslogSeverity.Emergency);
        var alert     = Count(counts, SyslogSeverity.Alert);
        var critical  = Count(counts, SyslogSeverity.Critical);
        var error     = Count(counts, SyslogSeverity.Error);
        var warning   = Count(counts, SyslogSeverity.Warning);
        var notice    = Count(counts, SyslogSeverity.Notice);
        var info      = Count(counts, SyslogSeverity.Informational);
        var debug     = Count(counts, SyslogSeverity.Debug);
        // Total covers only these eight severities, so any other key in counts is left out of it.
        // For example, counts of { Error: 3, Warning: 5 } give Error 3, Warning 5, the other six
        // 0, and Total 8.
        var total     = emergency + alert + critical + error + warning + notice + info + debug;

        // Named arguments bind each count to its parameter by name, so reordering the record's
        // parameters cannot swap two severities.
        return new SyslogSeveritySummaryDto(
            SinceUtc: sinceUtc,
            Emergency: emergency,
            Alert: alert,
            Critical: critical,
            Error: error,
            Warning: warning,
            Notice: notice,
            Informational: info,
            Debug: debug,
            Total: total);
    }
}
