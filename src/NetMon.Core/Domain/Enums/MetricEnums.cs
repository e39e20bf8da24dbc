namespace NetMon.Core.Domain.Enums;

/// <summary>
/// What a metric observation measures. This drives the default unit, the default chart type, and
/// whether the value survives into the hourly and daily roll-ups.
/// </summary>
/// <remarks>
/// The numbering reserves slots per category so a new kind can be added later without renumbering
/// everything already evaluated into the database. Keep related kinds together.
/// </remarks>
public enum MetricKind
{
    /// <summary>An unrecognised or user-defined OID. Prefer a named kind when one fits.</summary>
    Unknown = 0,

    // ---- 100s: connectivity ------------------------------------------------
    IcmpReachable = 100,
    /// <summary>
    /// Values in each hundred-block are stored; never renumber an existing member, only add into
    /// the free slots of its block.
    /// </summary>
    IcmpRoundTripMs = 101,
    IcmpPacketLossPercent = 102,
    IcmpJitterMs = 103,
    /// <summary>Remaining hop count towards the device.</summary>
    IcmpTtl = 104,
    IcmpMinRttMs = 105,
    IcmpMaxRttMs = 106,
    IcmpMeanDeviationMs = 107,

    // ---- 200s: system health ----------------------------------------------
    CpuUtilizationPercent = 200,
    MemoryUsedPercent = 201,
    MemoryUsedBytes = 202,
    MemoryTotalBytes = 203,
    TemperatureCelsius = 204,
    FanStatus = 205,
    PowerSupplyStatus = 206,
    /// <summary>Seconds since the agent booted. Resets also matter, so it is its own kind rather than TimeTicks.</summary>
    UptimeSeconds = 207,
    StorageUsedPercent = 208,
    StorageUsedBytes = 209,
    StorageTotalBytes = 210,
    VoltageVolts = 211,
    /// <summary>Load average over one minute.</summary>
    CpuLoad1Min = 212,
    CpuLoad5Min = 213,
    /// <summary>Fan speed in revolutions per minute.</summary>
    FanSpeedRpm = 214,
    /// <summary>Power the device itself draws, in watts.</summary>
    PowerDrawWatts = 215,
    /// <summary>Output power reported by a power supply unit, in watts.</summary>
    PowerSupplyWatts = 216,

    // ---- 300s: interfaces --------------------------------------------------
    /// <summary>Raw 32/64-bit octet counter. Useful for totals; usually you want the rate kind below.</summary>
    IfInOctets = 300,
    /// <summary>
    /// Counter kinds grow without bound and can wrap, so rates and roll-ups should use the
    /// per-second kinds.
    /// </summary>
    IfOutOctets = 301,
    IfInBitsPerSecond = 302,
    IfOutBitsPerSecond = 303,
    IfInUtilizationPercent = 304,
    IfOutUtilizationPercent = 305,
    IfInErrors = 306,
    IfOutErrors = 307,
    IfInDiscards = 308,
    IfOutDiscards = 309,
    IfInErrorRate = 310,
    IfOutErrorRate = 311,
    IfCrcErrors = 312,
    /// <summary>Stored numeric (1=up, 2=down, 3=testing, 4=unknown, 5=dormant, 6=notPresent, 7=lowerLayerDown).</summary>
    IfOperStatus = 313,
    IfAdminStatus = 314,
    IfSpeedBps = 315,
    IfInUnicastPackets = 316,
    IfOutUnicastPackets = 317,
    IfInMulticastPackets = 318,
    IfOutMulticastPackets = 319,
    IfLastChangeSeconds = 320,
    /// <summary>Device-level inbound throughput in bytes (not bits) per second.</summary>
    BandwidthInBytesPerSecond = 321,
    /// <summary>Device-level outbound throughput in bytes (not bits) per second.</summary>
    BandwidthOutBytesPerSecond = 322,
    /// <summary>Device-level total (in + out) throughput in bytes per second.</summary>
    BandwidthUsedBytesPerSecond = 323,
    /// <summary>Inbound packets per second on an interface (all casts).</summary>
    IfInPacketsPerSecond = 324,
    /// <summary>Outbound packets per second on an interface (all casts).</summary>
    IfOutPacketsPerSecond = 325,

    // ---- 400s: power over Ethernet ----------------------------------------
    PoePortPowerWatts = 400,
    /// <summary>
    /// The 400s block is reserved for power over Ethernet; add new PoE kinds here.
    /// </summary>
    PoeConsumedWatts = 401,
    PoeAvailableWatts = 402,

    // ---- 500s: routing -----------------------------------------------------
    OspfNeighborCount = 500,
    /// <summary>
    /// The 500s block is reserved for routing kinds.
    /// </summary>
    BgpPeerCount = 501,
    /// <summary>Raw enumerated value (1=idle 2=connect 3=active 4=opensent 5=openconfirm 6=established). Translation lives at presentation.</summary>
    BgpPeerState = 502,
    EigrpNeighborCount = 503,
    RouteCount = 504,
    ArpEntryCount = 505,
    /// <summary>OSPF neighbours in the Full state.</summary>
    OspfNeighborsUp = 506,
    /// <summary>BGP peers in the established state.</summary>
    BgpPeersEstablished = 507,
    /// <summary>Prefixes received from BGP peers.</summary>
    BgpPrefixCount = 508,
    /// <summary>Entries in the bridge MAC address table.</summary>
    MacTableCount = 509,
    /// <summary>Active DHCP leases served by the device.</summary>
    DhcpLeaseCount = 510,

    // ---- 600s: wireless ----------------------------------------------------
    WirelessClientCount = 600,
    /// <summary>
    /// Signal and noise are in dBm and normally negative numbers.
    /// </summary>
    WirelessSignalDbm = 601,
    WirelessNoiseFloorDbm = 602,
    WirelessTxCcq = 603,

    // ---- 700s: traffic shaping --------------------------------------------
    QueueBytes = 700,
    /// <summary>
    /// The 700s block is reserved for traffic-shaping queues; the 800s are still unassigned.
    /// </summary>
    QueuePackets = 701,
    QueueDroppedPackets = 702,

    // ---- 800s: instance aggregates ------------------------------------------
    /// <summary>Monitored devices in the instance.</summary>
    InstanceDeviceCount = 800,
    /// <summary>Devices of the instance that are down.</summary>
    InstanceDownCount = 801,
    /// <summary>Bytes of data received for the instance.</summary>
    InstanceDataReceivedBytes = 802,

    // ---- 900s: vendor-specific and unknown ----------------------------------
    CustomOid = 900
}

/// <summary>Unit of a metric, used for display formatting and axis labels.</summary>
public enum MetricUnit
{
    /// <summary>
    /// None is zero and explicit; the rest number on from 1 implicitly, so append new units at the
    /// end.
    /// </summary>
    None = 0,
    Percent,
    Bytes,
    Bits,
    BytesPerSecond,
    BitsPerSecond,
    Packets,
    PacketsPerSecond,
    Milliseconds,
    Seconds,
    Celsius,
    Watts,
    Volts,
    Rpm,
    Dbm,
    Count,
    Errors,
    ErrorsPerSecond
}

/// <summary>How to interpret consecutive raw readings when computing a rate or roll-up.</summary>
public enum MetricValueSemantics
{
    /// <summary>An absolute level (CPU %, temperature). Roll-ups average or take min/max directly.</summary>
    Gauge,
    /// <summary>Monotonic 32-bit counter; a decrease means the counter wrapped, not data loss.</summary>
    Counter32,
    /// <summary>Monotonic 64-bit high-capacity counter (preferred over Counter32 when both exist).</summary>
    Counter64,
    /// <summary>Enumerated status encoded as a number.</summary>
    Status,
    /// <summary>Not numerically meaningful; kept for reference only (sysName, sysDescr).</summary>
    Text,
    /// <summary>A figure derived by us, e.g. bits/sec computed from an octet counter.</summary>
    Derived,

    /// <summary>Not resolved yet: the collector picks Counter64 or Gauge from the SNMP type; other types stay Auto.</summary>
    Auto
}

/// <summary>The outcome attached to every poll cycle, recorded against the device.</summary>
public enum PollOutcome
{
    /// <summary>
    /// Success is zero; PartialSuccess means some values were read while others failed.
    /// </summary>
    Success,
    PartialSuccess,
    Timeout,
    AuthenticationFailure,
    ProtocolError,
    Unreachable,
    Skipped,
    Cancelled
}
