/*
 * Carries one received SNMP trap or inform to the web API as an immutable record, built field by
 * field from the trap entity by From.
 */
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>
/// VarBindsJson is passed on as the stored string, without being parsed.
/// </summary>
public sealed record TrapEntryDto(
    long Id,
    DateTime ReceivedUtc,
    string SourceIp,
    int? DeviceId,
    string? DeviceName,
    SnmpVersion Version,
    string? SecurityName,
    string? TrapOid,
    string? TrapName,
    string? EnterpriseOid,
    int? GenericTrap,
    int? SpecificTrap,
    long? UptimeTicks,
    string VarBindsJson,
    string Summary,
    AlertSeverity MappedSeverity,
    long? AlertId,
    bool IsInform,
    bool IsAcknowledged)
{
    /// <summary>
    /// DeviceName takes the name stored on the trap first and falls back to the linked device's
    /// name; if both are null, DeviceName is null.
    /// </summary>
    public static TrapEntryDto From(Core.Domain.Entities.TrapEntry trap) => new(
        trap.Id, trap.ReceivedUtc, trap.SourceIp, trap.DeviceId, trap.DeviceName ?? trap.Device?.Name,
        trap.Version, trap.SecurityName,
        trap.TrapOid, trap.TrapName, trap.EnterpriseOid,
        trap.GenericTrap, trap.SpecificTrap, trap.UptimeTicks,
        trap.VarBindsJson, trap.Summary, trap.MappedSeverity, trap.AlertId,
        trap.IsInform, trap.IsAcknowledged);
}
