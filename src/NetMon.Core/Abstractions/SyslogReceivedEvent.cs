using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Published by the syslog collector after normalising a message and persisting
/// it to the syslog table. Consumed by the alerting engine to drive
/// the syslog stage of composite rules.
/// </summary>
/// <param name="EntryId">Newly created <c>SyslogEntry</c> row id.</param>
/// <param name="DeviceId">Source device (may be <c>null</c> when unmatched).</param>
/// <param name="SourceIp">Source IP string for convenience in handlers.</param>
/// <param name="Severity">Normalised severity.</param>
/// <param name="Message">Message body.</param>
public sealed record SyslogReceivedEvent(
    long EntryId,
    int? DeviceId,
    string SourceIp,
    SyslogSeverity Severity,
    string Message) : INetMonEvent
{
    /// <summary>UTC instant at which the bus published this event.</summary>
    public DateTime OccurredUtc { get; } = DateTime.UtcNow;
}
