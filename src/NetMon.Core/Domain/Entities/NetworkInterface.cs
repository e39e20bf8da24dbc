using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>A network device's interface table - one row per ifIndex the device reports (IF-MIB ifTable). Holds the interface's static description
/// (name, type, speed) plus its latest polled state and computed traffic/error rates, refreshed on each poll cycle.</summary>
public class NetworkInterface : EntityBase
{
    /// <summary>
    /// Required link: an interface row always belongs to one device.
    /// </summary>
    public int DeviceId { get; set; }
    public Device? Device { get; set; }

    /// <summary>The interface index from the device's ifIndex table - what the device assigns to identify this interface.</summary>
    public int IfIndex { get; set; }

    /// <summary>ifName - the primary name/number (e.g. "Ethernet0/1", "Fas0").</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>ifAlias (1.3.6.1.2.1.31.1.1.1.18) - a free-form operator-set label that's often far more meaningful than
    /// <see cref="Name"/>. Null when the device doesn't populate ifAlias or hasn't reported it yet.</summary>
    public string? Alias { get; set; }

    /// <summary>ifDescr (1.3.6.1.2.1.2.2.1.2) - the device's own description string for the interface.</summary>
    public string? Description { get; set; }

    /// <summary>The neutral <see cref="InterfaceType"/> mapped from ifType.</summary>
    public InterfaceType Type { get; set; } = InterfaceType.Other;

    /// <summary>The raw ifType IANA-assigned integer as reported - kept alongside the neutral <see cref="Type"/> for anything needing the precise value.</summary>
    public int TypeCode { get; set; }

    /// <summary>ifPhysAddress (a physical port's own MAC, distinct from an ARP entry's device-level MAC).</summary>
    public string? PhysicalAddress { get; set; }

    /// <summary>ifSpeed in bits/second (a 1 Gbps port reports 1,000,000,000).</summary>
    public long SpeedBps { get; set; }

    /// <summary>An operator-set speed used instead of <see cref="SpeedBps"/> when set, since ifSpeed reports what a port negotiates rather than
    /// what it's actually configured to. null means "not overridden - use <see cref="SpeedBps"/>".</summary>
    public long? SpeedOverrideBps { get; set; }

    /// <summary>ifMtu.</summary>
    public int? Mtu { get; set; }

    /// <summary>
    /// Negotiated duplex as the device reports it. A mismatch with the peer shows up in the error
    /// rates below.
    /// </summary>
    public DuplexMode Duplex { get; set; }

    /// <summary>ifAdminStatus - what the device is *configured* to (shutdown vs. no shutdown). Distinct from <see cref="OperStatus"/>: an admin-up port
    /// can still be oper-down (cable unplugged).</summary>
    public InterfaceAdminStatus AdminStatus { get; set; }

    /// <summary>
    /// Operational state; it is compared with PreviousOperStatus so alerts fire on changes.
    /// </summary>
    public InterfaceOperStatus OperStatus { get; set; }

    /// <summary>The <see cref="OperStatus"/> before the most recent poll changed it - an up/down trigger for interface alerts fires on the transition itself, not merely on being
    /// oper-down.</summary>
    public InterfaceOperStatus PreviousOperStatus { get; set; }

    /// <summary>
    /// Set when OperStatus changes; stays null until the first observed transition.
    /// </summary>
    public DateTime? StatusChangedUtc { get; set; }

    /// <summary>ifLastChange - how long the current oper-status has been in effect, from the device's own clock.</summary>
    public long? LastChangeSeconds { get; set; }

    // Throughput - bits/second, computed by differencing the octet counters across two successive polls. Null until a second poll provides a delta.

    public double? InBitsPerSecond { get; set; }
    /// <summary>
    /// Example: 1,250,000 more octets than last time over 10 s gives 1,000,000 b/s, which is 0.1 %
    /// of a 1 Gbps EffectiveSpeedBps.
    /// </summary>
    public double? OutBitsPerSecond { get; set; }

    /// <summary>Percent of <see cref="EffectiveSpeedBps"/>.</summary>
    public double? InUtilizationPercent { get; set; }
    /// <summary>
    /// Meaningless when EffectiveSpeedBps is 0, since there is no speed to divide by.
    /// </summary>
    public double? OutUtilizationPercent { get; set; }

    // Error and discard rates - errors/sec off ifInErrors/ifOutErrors, discards/sec off ifInDiscards/ifOutDiscards, for the same delta derivation as the
    // throughput rates above. A rising error/discard rate on an interface whose oper-status is still Up is the classic
    // "port is up but something's wrong" signature - a duplex/speed mismatch, a failing cable.

    public double? InErrorRate { get; set; }
    /// <summary>
    /// Counts per second, e.g. 50 new errors over 10 s gives 5.
    /// </summary>
    public double? OutErrorRate { get; set; }
    public double? InDiscardRate { get; set; }
    public double? OutDiscardRate { get; set; }

    // Last-seen raw counters, for computing the next poll's delta.

    public long? LastInOctets { get; set; }
    /// <summary>
    /// Null until the first poll. The first poll only seeds these values, and no rate exists until
    /// the second poll.
    /// </summary>
    public long? LastOutOctets { get; set; }
    public long? LastInErrors { get; set; }
    public long? LastOutErrors { get; set; }
    public long? LastInDiscards { get; set; }
    public long? LastOutDiscards { get; set; }

    /// <summary>Last-seen dot3StatsTable CRC-error count (1.3.6.1.2.1.10.7.2.1.3) for this interface. Null until the device reports the column.</summary>
    public long? LastCrcErrors { get; set; }

    /// <summary>Last-seen IF-MIB ifInUcastPkts (1.3.6.1.2.1.2.2.1.11) for this interface, paired with its ifOutUcastPkts sibling
    /// (<see cref="LastOutUnicastPackets"/>). Null when a device doesn't populate the column.</summary>
    public long? LastInUnicastPackets { get; set; }
    public long? LastOutUnicastPackets { get; set; }

    /// <summary>
    /// The time the Last* counters were read; the next poll's elapsed seconds are measured from
    /// here.
    /// </summary>
    public System.DateTime? LastCounterUtc { get; set; }

    /// <summary>True when this interface was polled using the 64-bit High Capacity (ifHC*) counters; false when it fell back to the 32-bit
    /// octet counters.</summary>
    public bool UsingHighCapacityCounters { get; set; }

    // Cumulative totals - the running sum of all per-poll deltas, giving lifetime traffic/error counts independent of the instantaneous rates above.

    public long TotalInOctets { get; set; }
    /// <summary>
    /// Running sums of deltas, so they carry on across counter wraps or device reboots, unlike the
    /// raw counters.
    /// </summary>
    public long TotalOutOctets { get; set; }
    public long TotalInErrors { get; set; }
    public long TotalOutErrors { get; set; }
    public long TotalInDiscards { get; set; }
    public long TotalOutDiscards { get; set; }

    /// <summary>Running sum of per-poll <see cref="LastCrcErrors"/> deltas - lifetime count of CRC errors on this interface.</summary>
    public long TotalCrcErrors { get; set; }

    // PoE (Power over Ethernet) - POWER-ETHERNET-MIB values for interfaces on a PoE-capable device.

    public PoeStatus PoeStatus { get; set; }

    /// <summary>Actual power drawn (Watts). Null when the device doesn't report it or isn't a PoE interface.</summary>
    public double? PoePowerWatts { get; set; }

    // VLAN tagging - <see cref="VlanId"/> is the access or native VLAN; <see cref="TrunkVlans"/> is a compact allowed-VLAN list for a trunk port.

    /// <summary>The 802.1Q VLAN ID this interface carries untagged/native traffic for - null on a routed (non-bridged) interface.</summary>
    public int? VlanId { get; set; }

    /// <summary>For a trunk port, the allowed VLANs in compact form ("all", "none" or "10,20-30,8"). Null when the device doesn't report them.</summary>
    public string? TrunkVlans { get; set; }

    /// <summary>The interface's dotted-decimal IPv4 address, null on a bridged/switched-only port that has no configured address.</summary>
    public string? IpAddress { get; set; }

    /// <summary>The netmask that goes with <see cref="IpAddress"/>, null under the same condition.</summary>
    public string? SubnetMask { get; set; }

    /// <summary>Operator-flagged trunk/uplink port - the port(s) a device's traffic funnels through rather than an access port hanging an end device off.</summary>
    public bool IsUplink { get; set; }

    /// <summary>
    /// Unmonitored interfaces keep their row, so their history isn't lost.
    /// </summary>
    public bool IsMonitored { get; set; } = true;
    /// <summary>
    /// Suppresses alerts for this interface only; the interface is still polled.
    /// </summary>
    public bool AreAlertsSuppressed { get; set; }
    /// <summary>
    /// Free-text notes from the operator; polling never touches this field.
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Last time this row was refreshed by a poll; differs from LastCounterUtc when the counters
    /// were not read.
    /// </summary>
    public DateTime? LastPolledUtc { get; set; }
    /// <summary>
    /// When the row was first created; a later reappearance after IsPresent went false doesn't
    /// change it.
    /// </summary>
    public System.DateTime FirstSeenUtc { get; set; } = System.DateTime.UtcNow;

    /// <summary>False once this ifTable row stops being reported - preserved rather than deleted so a port's history isn't orphaned.</summary>
    public bool IsPresent { get; set; } = true;

    // ================================================================================================================
    // DERIVED
    // ================================================================================================================

    /// <summary>Human-readable label for this interface - "Name (Alias)" when an alias exists; otherwise the port name, then the device's own
    /// description, then "ifIndex N" as a last resort.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Alias)
        ? string.IsNullOrWhiteSpace(Name)
            ? (string.IsNullOrWhiteSpace(Description) ? $"ifIndex {IfIndex}" : Description!)
            : Name
        : $"{Name} ({Alias})";

    /// <summary>The speed figure utilization calculations should use - <see cref="SpeedOverrideBps"/> when set, else <see cref="SpeedBps"/>.</summary>
    public long EffectiveSpeedBps => SpeedOverrideBps ?? SpeedBps;

    /// <summary>Convenience flag for the "port is up but something's wrong" check - admin-up but oper-down is the classic signature of a duplex/speed
    /// mismatch, a failed cable, or a peer-device fault, distinct from an intentionally-shut port (admin-down).</summary>
    public bool IsUnexpectedlyDown => AdminStatus == InterfaceAdminStatus.Up &&
                                      OperStatus is InterfaceOperStatus.Down or InterfaceOperStatus.LowerLayerDown;
}
