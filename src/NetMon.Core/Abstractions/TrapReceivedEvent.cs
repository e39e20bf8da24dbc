namespace NetMon.Core.Abstractions;

/// <summary>
/// Published by the trap listener after a trap PDU has been decoded and persisted.
/// Subscribers (alerting engine, dashboards) use it to drive reactive work.
/// </summary>
/// <param name="EntryId">Identifier of the newly created row in snmp_trap.</param>
/// <param name="DeviceId">Matched device, if any.</param>
/// <param name="SourceIp">Source IP address as a string for convenience.</param>
/// <param name="TrapOid">Decoded trap OID.</param>
public sealed record TrapReceivedEvent(
    long EntryId,
    int? DeviceId,
    string SourceIp,
    string TrapOid) : INetMonEvent
{
    /// <summary>UTC instant at which the bus published this event.</summary>
    public DateTime OccurredUtc { get; } = DateTime.UtcNow;
}
