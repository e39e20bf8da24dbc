using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.ValueObjects;

/// <summary>
/// An immutable, point-in-time snapshot of a network interface.
/// Uses a record so that successive polls can be compared by value equality
/// rather than reference identity.
/// </summary>
public sealed record InterfaceSnapshot
{
    // ---- Identity -------------------------------------------------------

    /// <summary>ifIndex from the device MIB-II ifTable.</summary>
    public required int IfIndex { get; init; }

    /// <summary>ifName (short name, e.g. "Gi1/0/1"). Preferred over ifDescr.</summary>
    public string? Name { get; init; }

    /// <summary>ifDescr (may be a longer human-readable string).</summary>
    public string? Description { get; init; }

    /// <summary>ifAlias (operator-configurable label).</summary>
    public string? Alias { get; init; }

    /// <summary>ifType integer from MIB-II.</summary>
    public int TypeCode { get; init; }

    /// <summary>MAC address, formatted as lower-case colon-separated hex.</summary>
    public string? PhysicalAddress { get; init; }

    // ---- Link parameters ------------------------------------------------

    /// <summary>Link speed in bits per second.</summary>
    public long SpeedBps { get; init; }

    /// <summary>Maximum transmission unit in bytes.</summary>
    public int? Mtu { get; init; }

    /// <summary>Administrative state; what the operator configured.</summary>
    public InterfaceAdminStatus AdminStatus { get; init; }

    /// <summary>Operational state; what the interface is actually doing.</summary>
    public InterfaceOperStatus OperStatus { get; init; }

    /// <summary>
    /// Raw sysUpTime ticks (hundredths of a second) at the moment ifLastChange
    /// was last set. Convert: TimeSpan.FromMilliseconds(value * 10).
    /// Null if the device does not support ifLastChange.
    /// </summary>
    public long? LastChangeTicks { get; init; }

    // ---- Traffic counters (octets) --------------------------------------

    /// <summary>ifInOctets / ifHCInOctets – total bytes received.</summary>
    public ulong? InOctets { get; init; }

    /// <summary>ifOutOctets / ifHCOutOctets – total bytes transmitted.</summary>
    public ulong? OutOctets { get; init; }

    // ---- Packet counters ------------------------------------------------

    /// <summary>Unicast packets received.</summary>
    public ulong? InUcastPkts { get; init; }

    /// <summary>Unicast packets transmitted.</summary>
    public ulong? OutUcastPkts { get; init; }

    /// <summary>Multicast packets received.</summary>
    public ulong? InMulticastPkts { get; init; }

    /// <summary>Multicast packets transmitted.</summary>
    public ulong? OutMulticastPkts { get; init; }

    /// <summary>Inbound errors (ifInErrors).</summary>
    public ulong? InErrors { get; init; }

    /// <summary>Outbound errors (ifOutErrors).</summary>
    public ulong? OutErrors { get; init; }

    /// <summary>Inbound discards (ifInDiscards).</summary>
    public ulong? InDiscards { get; init; }

    /// <summary>Outbound discards (ifOutDiscards).</summary>
    public ulong? OutDiscards { get; init; }

    /// <summary>CRC error count; null if not available on this device.</summary>
    public ulong? CrcErrors { get; init; }

    // ---- High-capacity flag ---------------------------------------------

    /// <summary>
    /// Indicates whether the device supports ifHighSpeed / ifHCInOctets /
    /// ifHCOutOctets (64-bit counters for &gt;1 Gbps interfaces).
    /// </summary>
    public bool HighCapacityCounters { get; init; }

    // ---- Layer 1 --------------------------------------------------------

    /// <summary>Duplex mode reported by the device.</summary>
    public DuplexMode Duplex { get; init; }

    // ---- PoE (IEEE 802.3af/at) ------------------------------------------

    /// <summary>PoE delivery status from the device PoE MIB.</summary>
    public PoeStatus PoeStatus { get; init; }

    /// <summary>Instantaneous power drawn by this PoE port in watts.</summary>
    public double? PoePowerWatts { get; init; }

    // ---- Layer 2 --------------------------------------------------------

    /// <summary>Port VLAN identifier from the Q-BRIDGE MIB.</summary>
    public int? VlanId { get; init; }

    // ---- Layer 3 (IP addressing) ----------------------------------------

    /// <summary>
    /// IP address from the ipAddrTable that references this interface.
    /// Null for purely Layer 2 interfaces that carry no Layer 3 address.
    /// </summary>
    public string? IpAddress { get; init; }

    /// <summary>Subnet mask corresponding to <see cref="IpAddress"/>.</summary>
    public string? SubnetMask { get; init; }

    // ---- Meta -----------------------------------------------------------

    /// <summary>UTC time at which this snapshot was assembled.</summary>
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
}
