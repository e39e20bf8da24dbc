/*
 * Turns a network interface entity into a flat, init-only response record for the web API. The
 * single static factory From reads each property of the entity once and copies it into a new
 * record. Values and strings are copied, so the record keeps what the entity held at that call and
 * does not follow later changes to it. The only value read through another object is the device
 * name, which comes from the entity's Device reference when that reference is set. Properties are
 * grouped by comment into identity, physical, status, performance, counters, VLAN and PoE, layer
 * 3, monitoring settings, lifecycle and audit.
 */
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>
/// Response for a network interface on a device.
/// </summary>
public sealed record InterfaceResponse
{
    public int Id { get; init; }
    public int DeviceId { get; init; }
    /// <summary>
    /// Null when the interface's Device reference is null, because From reads it with the
    /// null-conditional operator instead of throwing.
    /// </summary>
    public string? DeviceName { get; init; }
    public int IfIndex { get; init; }
    /// <summary>
    /// Defaults to an empty string, so a record built without From still has a non-null name. From
    /// replaces it with the entity's value.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string? Alias { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public InterfaceType Type { get; init; }
    public int TypeCode { get; init; }

    // Physical
    public string? PhysicalAddress { get; init; }
    public long SpeedBps { get; init; }
    public long? SpeedOverrideBps { get; init; }
    /// <summary>
    /// Copied as-is from the entity, alongside SpeedBps and SpeedOverrideBps. This record does not
    /// compute it from them, so a client can show all three without having to choose between the
    /// reported and the overridden speed itself.
    /// </summary>
    public long EffectiveSpeedBps { get; init; }
    public int? Mtu { get; init; }
    public DuplexMode Duplex { get; init; }

    // Status
    public InterfaceAdminStatus AdminStatus { get; init; }
    public InterfaceOperStatus OperStatus { get; init; }
    /// <summary>
    /// Together with OperStatus and StatusChangedUtc, this lets a client show the last status
    /// transition and when it happened without keeping its own history.
    /// </summary>
    public InterfaceOperStatus PreviousOperStatus { get; init; }
    public DateTime? StatusChangedUtc { get; init; }
    public bool IsUnexpectedlyDown { get; init; }

    // Performance (current)
    public double? InBitsPerSecond { get; init; }
    public double? OutBitsPerSecond { get; init; }
    public double? InUtilizationPercent { get; init; }
    public double? OutUtilizationPercent { get; init; }
    public double? InErrorRate { get; init; }
    public double? OutErrorRate { get; init; }
    public double? InDiscardRate { get; init; }
    public double? OutDiscardRate { get; init; }

    // Counters (cumulative)
    public long TotalInOctets { get; init; }
    public long TotalOutOctets { get; init; }
    public long TotalInErrors { get; init; }
    public long TotalOutErrors { get; init; }
    public long TotalInDiscards { get; init; }
    public long TotalOutDiscards { get; init; }
    public long TotalCrcErrors { get; init; }
    public bool UsingHighCapacityCounters { get; init; }

    // VLAN / PoE
    public PoeStatus PoeStatus { get; init; }
    public double? PoePowerWatts { get; init; }
    public int? VlanId { get; init; }
    public string? TrunkVlans { get; init; }

    // L3
    public string? IpAddress { get; init; }
    public string? SubnetMask { get; init; }

    // Monitoring config
    public bool IsMonitored { get; init; }
    public bool IsUplink { get; init; }
    public bool AreAlertsSuppressed { get; init; }
    public string? Notes { get; init; }

    // Lifecycle
    public bool IsPresent { get; init; }
    public DateTime? LastPolledUtc { get; init; }

    // Audit
    public DateTime FirstSeenUtc { get; init; }

    /// <summary>
    /// Every property of the record is set here. A property added to the record must also be
    /// assigned in this initializer, or API responses will carry its default value (zero, false,
    /// null or the empty string). Passing a null iface throws a NullReferenceException, since only
    /// Device is read with a null check.
    /// </summary>
    public static InterfaceResponse From(NetworkInterface iface) => new()
    {
        Id = iface.Id,
        DeviceId = iface.DeviceId,
        DeviceName = iface.Device?.Name,
        IfIndex = iface.IfIndex,
        Name = iface.Name,
        Description = iface.Description,
        Alias = iface.Alias,
        DisplayName = iface.DisplayName,
        Type = iface.Type,
        TypeCode = iface.TypeCode,
        PhysicalAddress = iface.PhysicalAddress,
        SpeedBps = iface.SpeedBps,
        SpeedOverrideBps = iface.SpeedOverrideBps,
        EffectiveSpeedBps = iface.EffectiveSpeedBps,
        Mtu = iface.Mtu,
        Duplex = iface.Duplex,
        AdminStatus = iface.AdminStatus,
        OperStatus = iface.OperStatus,
        PreviousOperStatus = iface.PreviousOperStatus,
        StatusChangedUtc = iface.StatusChangedUtc,
        IsUnexpectedlyDown = iface.IsUnexpectedlyDown,
        InBitsPerSecond = iface.InBitsPerSecond,
        OutBitsPerSecond = iface.OutBitsPerSecond,
        InUtilizationPercent = iface.InUtilizationPercent,
        OutUtilizationPercent = iface.OutUtilizationPercent,
        InErrorRate = iface.InErrorRate,
        OutErrorRate = iface.OutErrorRate,
        InDiscardRate = iface.InDiscardRate,
        OutDiscardRate = iface.OutDiscardRate,
        TotalInOctets = iface.TotalInOctets,
        TotalOutOctets = iface.TotalOutOctets,
        TotalInErrors = iface.TotalInErrors,
        TotalOutErrors = iface.TotalOutErrors,
        TotalInDiscards = iface.TotalInDiscards,
        TotalOutDiscards = iface.TotalOutDiscards,
        TotalCrcErrors = iface.TotalCrcErrors,
        UsingHighCapacityCounters = iface.UsingHighCapacityCounters,
        PoeStatus = iface.PoeStatus,
        PoePowerWatts = iface.PoePowerWatts,
        VlanId = iface.VlanId,
        TrunkVlans = iface.TrunkVlans,
        IpAddress = iface.IpAddress,
        SubnetMask = iface.SubnetMask,
        IsMonitored = iface.IsMonitored,
        IsUplink = iface.IsUplink,
        AreAlertsSuppressed = iface.AreAlertsSuppressed,
        Notes = iface.Notes,
        IsPresent = iface.IsPresent,
        LastPolledUtc = iface.LastPolledUtc,
        FirstSeenUtc = iface.FirstSeenUtc
    };
}
