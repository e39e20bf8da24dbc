/*
 * Builds one interface snapshot per row of a first table walk, then fills each snapshot from
 * further walks that share its row index. The first walk decides which rows exist: with no rows,
 * the other tables are never walked. Every later walk goes through OptionalAsync, so an agent that
 * fails any of them still yields snapshots, with those fields left null or Unknown. The port VLAN
 * map needs two dependent walks, because the VLAN table is keyed by bridge port and a second table
 * maps port to ifIndex. Each cell is looked up by the exact column constant it was walked under,
 * because the table files cells under the column string as the caller passed it.
 */
using System.Globalization;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Infrastructure.Snmp;

/// <summary>
/// <see cref="IInterfaceTableReader"/> over <see cref="ISnmpClient"/>: one snapshot per IF-MIB ifTable
/// row, completed from ifXTable (ifName, ifAlias, ifHighSpeed, multicast and 64-bit counters) and
/// EtherLike-MIB dot3StatsTable (duplex, FCS errors). The names and status are cheap next to the
/// counters, so every read returns complete rows; fullInventory adds the Q-BRIDGE port VLAN
/// (dot1qPvid), which takes two more walks. A failed ifTable walk propagates; the other tables are
/// optional, and an agent that lacks or refuses one leaves its fields at their defaults.
/// </summary>
public sealed class InterfaceTableReader(ISnmpClient snmp) : IInterfaceTableReader
{
    private const string IfTable = "1.3.6.1.2.1.2.2.1";
    private const string IfDescr = IfTable + ".2";
    private const string IfType = IfTable + ".3";
    private const string IfMtu = IfTable + ".4";
    private const string IfSpeed = IfTable + ".5";
    private const string IfPhysAddress = IfTable + ".6";
    private const string IfAdminStatus = IfTable + ".7";
    private const string IfOperStatus = IfTable + ".8";
    private const string IfLastChange = IfTable + ".9";
    private const string IfInOctets = IfTable + ".10";
    private const string IfInUcastPkts = IfTable + ".11";
    private const string IfInDiscards = IfTable + ".13";
    private const string IfInErrors = IfTable + ".14";
    private const string IfOutOctets = IfTable + ".16";
    private const string IfOutUcastPkts = IfTable + ".17";
    private const string IfOutDiscards = IfTable + ".19";
    private const string IfOutErrors = IfTable + ".20";

    private const string IfXTable = "1.3.6.1.2.1.31.1.1.1";
    private const string IfName = IfXTable + ".1";
    private const string IfInMulticastPkts = IfXTable + ".2";
    private const string IfOutMulticastPkts = IfXTable + ".4";
    private const string IfHcInOctets = IfXTable + ".6";
    private const string IfHcInUcastPkts = IfXTable + ".7";
    private const string IfHcInMulticastPkts = IfXTable + ".8";
    private const string IfHcOutOctets = IfXTable + ".10";
    private const string IfHcOutUcastPkts = IfXTable + ".11";
    private const string IfHcOutMulticastPkts = IfXTable + ".12";
    private const string IfHighSpeed = IfXTable + ".15";
    private const string IfAlias = IfXTable + ".18";

    // EtherLike-MIB dot3StatsTable, indexed by dot3StatsIndex, which is the ifIndex.
    private const string Dot3StatsFcsErrors = "1.3.6.1.2.1.10.7.2.1.3";
    private const string Dot3StatsDuplexStatus = "1.3.6.1.2.1.10.7.2.1.19";

    // Q-BRIDGE-MIB dot1qPortVlanTable, indexed by bridge port, which dot1dBasePortIfIndex maps to an ifIndex.
    private const string Dot1qPvid = "1.3.6.1.2.1.17.7.1.4.5.1.1";

    /// <summary>ifSpeed saturates at this value; the real speed is then in ifHighSpeed.</summary>
    private const ulong IfSpeedMax = uint.MaxValue;

    /// <summary>
    /// The columns are walked one at a time in this order in one session; a timeout, network or
    /// authentication error ends the walk, so later columns can be missing for every row while
    /// earlier ones are present.
    /// </summary>
    private static readonly string[] IfTableColumns =
    [
        IfDescr, IfType, IfMtu, IfSpeed, IfPhysAddress, IfAdminStatus, IfOperStatus, IfLastChange,
        IfInOctets, IfInUcastPkts, IfInDiscards, IfInErrors, IfOutOctets, IfOutUcastPkts, IfOutDiscards, IfOutErrors,
    ];

    private static readonly string[] IfXTableColumns = [IfName, IfInMulticastPkts, IfOutMulticastPkts, IfHighSpeed, IfAlias];

    /// <summary>
    /// These six columns are added only when preferHighCapacity is set, so a 32-bit read makes six
    /// fewer walks.
    /// </summary>
    private static readonly string[] IfXTableHcColumns =
        [IfHcInOctets, IfHcInUcastPkts, IfHcInMulticastPkts, IfHcOutOctets, IfHcOutUcastPkts, IfHcOutMulticastPkts];

    public async Task<IReadOnlyList<InterfaceSnapshot>> ReadAsync(SnmpTarget target, bool preferHighCapacity,
        bool fullInventory, CancellationToken ct)
    {
        // A timeout here returns whatever rows were read rather than throwing, so an unreachable
        // agent usually ends at the RowCount check below.
        var ifTable = await snmp.WalkTableAsync(target, IfTableColumns, ct);
        if (ifTable.RowCount == 0)
        {
            return [];
        }

        // The spread builds a new array with the 64-bit columns after the base ifXTable columns.
        var ifXTable = await OptionalAsync(target,
            preferHighCapacity ? [.. IfXTableColumns, .. IfXTableHcColumns] : IfXTableColumns, ct);
        var etherLike = await OptionalAsync(target, [Dot3StatsFcsErrors, Dot3StatsDuplexStatus], ct);
        // Without fullInventory, vlans stays null and every VlanId is null.
        var vlans = fullInventory ? await ReadPortVlansAsync(target, ct) : null;

        // All snapshots of one read share this timestamp, so their counters can be compared as one
        // sample.
        var now = DateTime.UtcNow;
        var snapshots = new List<InterfaceSnapshot>(ifTable.RowCount);
        foreach (var (index, cells) in ifTable.Rows())
        {
            // NumberStyles.None rejects signs, spaces and dots, so a row whose index suffix has
            // more than one arc, such as "1.2", is skipped.
            if (!int.TryParse(index, NumberStyles.None, CultureInfo.InvariantCulture, out var ifIndex))
            {
                continue;
            }

            // An error var bind, such as noSuchInstance, is treated the same as a missing cell, so
            // the field falls back or stays null.
            SnmpVarBind? Cell(string column) => cells.TryGetValue(column, out var vb) && !vb.IsError ? vb : null;
            SnmpVarBind? XCell(string column) => ifXTable.Get(index, column) is { IsError: false } vb ? vb : null;

            var hcIn = preferHighCapacity ? Counter(XCell(IfHcInOctets)) : null;
            var hcOut = preferHighCapacity ? Counter(XCell(IfHcOutOctets)) : null;
            // Octets use 64-bit counters only when both directions have them, so InOctets and
            // OutOctets always share one width; with hcIn present and hcOut missing, both come
            // from the 32-bit columns.
            var highCapacity = hcIn is not null && hcOut is not null;

            var description = Text(Cell(IfDescr));
            // Packet counters fall back to 32-bit separately per field, even when highCapacity is
            // true. Multicast falls back to the 32-bit ifXTable columns, not ifTable. A missing
            // type becomes TypeCode 0, and a missing MTU stays null.
            snapshots.Add(new InterfaceSnapshot
            {
                IfIndex = ifIndex,
                Name = Text(XCell(IfName)) ?? description,
                Description = description,
                Alias = Text(XCell(IfAlias)),
                TypeCode = (int)(Cell(IfType)?.AsInt64() ?? 0),
                PhysicalAddress = Mac(Cell(IfPhysAddress)),
                SpeedBps = Speed(Counter(Cell(IfSpeed)), Counter(XCell(IfHighSpeed))),
                Mtu = Cell(IfMtu)?.AsInt64() is { } mtu ? (int)mtu : null,
                AdminStatus = MapAdminStatus(Cell(IfAdminStatus)?.AsInt64()),
                OperStatus = MapOperStatus(Cell(IfOperStatus)?.AsInt64()),
                LastChangeTicks = Cell(IfLastChange)?.AsInt64(),
                InOctets = highCapacity ? hcIn : Counter(Cell(IfInOctets)),
                OutOctets = highCapacity ? hcOut : Counter(Cell(IfOutOctets)),
                InUcastPkts = (highCapacity ? Counter(XCell(IfHcInUcastPkts)) : null) ?? Counter(Cell(IfInUcastPkts)),
                OutUcastPkts = (highCapacity ? Counter(XCell(IfHcOutUcastPkts)) : null) ?? Counter(Cell(IfOutUcastPkts)),
                InMulticastPkts = (highCapacity ? Counter(XCell(IfHcInMulticastPkts)) : null) ?? Counter(XCell(IfInMulticastPkts)),
                OutMulticastPkts = (highCapacity ? Counter(XCell(IfHcOutMulticastPkts)) : null) ?? Counter(XCell(IfOutMulticastPkts)),
                InErrors = Counter(Cell(IfInErrors)),
                OutErrors = Counter(Cell(IfOutErrors)),
                InDiscards = Counter(Cell(IfInDiscards)),
                OutDiscards = Counter(Cell(IfOutDiscards)),
                CrcErrors = Counter(etherLike.Get(index, Dot3StatsFcsErrors)),
                HighCapacityCounters = highCapacity,
                Duplex = MapDuplex(etherLike.Get(index, Dot3StatsDuplexStatus)?.AsInt64()),
                VlanId = vlans is not null && vlans.TryGetValue(ifIndex, out var vlan) ? vlan : null,
                TimestampUtc = now,
            });
        }
        return snapshots;
    }

    /// <summary>dot1qPvid per ifIndex, through the bridge port to ifIndex map.</summary>
    private async Task<Dictionary<int, int>> ReadPortVlansAsync(SnmpTarget target, CancellationToken ct)
    {
        // Keyed by ifIndex.
        var vlans = new Dictionary<int, int>();
        var pvids = await OptionalAsync(target, [Dot1qPvid], ct);
        // With no PVID rows, the port map is not walked at all.
        if (pvids.RowCount == 0)
        {
            return vlans;
        }
        var ports = await OptionalAsync(target, [OidCatalog.Dot1dBasePortIfIndex], ct);
        foreach (var (port, cells) in pvids.Rows())
        {
            // A port with no ifIndex mapping or no PVID value is left out; if two ports map to the
            // same ifIndex, the later row wins.
            if (ports.Get(port, OidCatalog.Dot1dBasePortIfIndex)?.AsInt64() is { } ifIndex
                && cells.TryGetValue(Dot1qPvid, out var pvid) && pvid.AsInt64() is { } vlan)
            {
                vlans[(int)ifIndex] = (int)vlan;
            }
        }
        return vlans;
    }

    /// <summary>
    /// Any failure other than cancellation becomes an empty table, so lookups in it find nothing
    /// and the fields keep their defaults; cancellation still propagates to the caller.
    /// </summary>
    private async Task<SnmpTable> OptionalAsync(SnmpTarget target, IReadOnlyList<string> columns, CancellationToken ct)
    {
        try
        {
            return await snmp.WalkTableAsync(target, columns, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new SnmpTable();
        }
    }

    /// <summary>ifHighSpeed (Mbit/s) when ifSpeed is saturated or missing, else ifSpeed (bit/s).</summary>
    private static long Speed(ulong? ifSpeed, ulong? ifHighSpeed)
    {
        // For ifSpeed 4294967295 (saturated) and ifHighSpeed 10000, this returns 10000 × 1,000,000
        // = 10,000,000,000. For ifSpeed 100000000 and ifHighSpeed 100, it returns ifSpeed. An
        // ifHighSpeed of 0 or null always uses ifSpeed.
        if (ifHighSpeed is > 0 && (ifSpeed is null || ifSpeed >= IfSpeedMax))
        {
            return (long)ifHighSpeed.Value * 1_000_000;
        }
        // 0 when neither speed is known.
        return (long)(ifSpeed ?? 0);
    }

    /// <summary>
    /// A value held as ulong is taken as it is; any other value goes through AsInt64, and a
    /// negative or unreadable result becomes null rather than a huge unsigned number.
    /// </summary>
    private static ulong? Counter(SnmpVarBind? vb) => vb switch
    {
        null or { IsError: true } => null,
        { Value: ulong u } => u,
        _ => vb.AsInt64() is long l && l >= 0 ? (ulong)l : null,
    };

    /// <summary>
    /// An empty string becomes null, so the ?? fallbacks (Name to description) apply to empty
    /// values as well as missing ones.
    /// </summary>
    private static string? Text(SnmpVarBind? vb) => vb?.AsString() is { Length: > 0 } text ? text : null;

    /// <summary>The address as lower-case colon hex; null when the interface has none (loopback).</summary>
    private static string? Mac(SnmpVarBind? vb) =>
        vb?.RawBytes is { Length: > 0 } bytes
            ? string.Join(':', bytes.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)))
            : null;

    /// <summary>IF-MIB ifAdminStatus: up(1), down(2), testing(3).</summary>
    private static InterfaceAdminStatus MapAdminStatus(long? raw) => raw switch
    {
        1 => InterfaceAdminStatus.Up,
        2 => InterfaceAdminStatus.Down,
        3 => InterfaceAdminStatus.Testing,
        _ => InterfaceAdminStatus.Unknown,
    };

    /// <summary>
    /// IF-MIB ifOperStatus: up(1), down(2), testing(3), unknown(4), dormant(5), notPresent(6),
    /// lowerLayerDown(7). NotApplicable has no IF-MIB value.
    /// </summary>
    private static InterfaceOperStatus MapOperStatus(long? raw) => raw switch
    {
        1 => InterfaceOperStatus.Up,
        2 => InterfaceOperStatus.Down,
        3 => InterfaceOperStatus.Testing,
        5 => InterfaceOperStatus.Dormant,
        6 => InterfaceOperStatus.NotPresent,
        7 => InterfaceOperStatus.LowerLayerDown,
        _ => InterfaceOperStatus.Unknown,
    };

    /// <summary>EtherLike-MIB dot3StatsDuplexStatus: unknown(1), halfDuplex(2), fullDuplex(3).</summary>
    private static DuplexMode MapDuplex(long? raw) => raw switch
    {
        2 => DuplexMode.Half,
        3 => DuplexMode.Full,
        _ => DuplexMode.Unknown,
    };
}
