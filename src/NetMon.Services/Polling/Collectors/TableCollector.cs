/*
 * Reads routing and topology tables from an SNMP-reachable device and appends LLDP neighbors, ARP
 * entries, routes, OSPF and BGP neighbors and Q-BRIDGE VLANs to the shared collection result.
 * CollectAsync runs each table reader one after another, in a fixed order, whenever the device
 * template enables it; each reader walks its columns through the SNMP client and parses the row
 * index suffix into addresses and port numbers. Readers set their own collected flags and metrics
 * on the result, and each returns a short summary, or an empty string when it found nothing. The
 * non-empty summaries are joined into a single note stored under the collector's name.
 */
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Services.Polling.Collectors;

/// <summary>
/// Multi-walk collectors. Each one is optional per device: it only runs when
/// the template flags it as supported. Tables are read through
/// <see cref="ISnmpClient.WalkTableAsync"/>.
/// </summary>
public sealed class TableCollector : IMetricCollector
{
    private readonly ISnmpClient _snmp;

    public TableCollector(ISnmpClient snmp)
    {
        _snmp = snmp;
    }

    public string Name => "tables";

    public int Order => 50;

    /// <summary>
    /// CollectAsync relies on this check: it dereferences SnmpTarget with the null-forgiving
    /// operator, so the collector must not run without a target.
    /// </summary>
    public bool AppliesTo(CollectorContext context)
        => context.CollectTables && context.Result.SnmpReachable && context.SnmpTarget is not null;

    public async Task CollectAsync(CollectorContext context)
    {
        var target = context.SnmpTarget!;
        var ct = context.CancellationToken;
        var result = context.Result;
        var t = context.Template;
        // Each reader adds one summary string here; empty strings mark tables that yielded nothing
        // and are filtered out when the note is built.
        var notes = new List<string>();

        // Each table gates on its own template flag.
        if (t.CollectLldpNeighbors)
            notes.Add(await CollectLldpAsync(target, result, ct));
        if (t.CollectArpTable)
            notes.Add(await CollectArpAsync(target, result, ct));
        if (t.CollectRouteTable)
            notes.Add(await CollectRoutesAsync(target, result, ct));
        if (t.CollectRoutingNeighbors)
        {
            notes.Add(await CollectOspfAsync(target, result, ct));
            notes.Add(await CollectBgpAsync(target, result, ct));
        }

        // VLANs already marked collected on the result are left alone, so VLAN data set earlier in
        // the same collection is not overwritten or duplicated.
        if (t.CollectVlans && !result.VlansCollected)
            notes.Add(await CollectQBridgeVlansAsync(target, result, ct));

        // Example: notes "12 lldp", "", "340 routes" become "12 lldp, 340 routes".
        result.CollectorNotes[Name] = string.Join(", ", notes.Where(n => n.Length > 0));
    }

    // --- LLDP ------------------------------------------------------------

    private async Task<string> CollectLldpAsync(SnmpTarget target, DeviceCollectionResult result, CancellationToken ct)
    {
        var table = await _snmp.WalkTableAsync(target, new[]
        {
            OidCatalog.LldpRemChassisId,
            OidCatalog.LldpRemPortId,
            OidCatalog.LldpRemPortDesc,
            OidCatalog.LldpRemSysName,
            OidCatalog.LldpRemSysDesc,
        }, ct);
        // With no remote rows, neither the local port walk nor the management address walk is
        // issued.
        if (table.RowCount == 0)
            return string.Empty;

        // Local port number → local port name.
        var localPort = await _snmp.WalkAsync(target, "1.0.8802.1.1.2.1.3.7.1.3", ct);
        // Keys are the last OID arc, which is the local port number that the remote rows carry in
        // their second index column.
        var localPortMap = localPort.VarBinds
            .Where(v => !v.IsError)
            .ToDictionary(v => OidHelper.LastIndex(v.Oid), v => v.AsString()!);

        // Management addresses: IPv4 only.
        var mgmtWalk = await _snmp.WalkAsync(target, OidCatalog.LldpRemManAddrIfId, ct);
        var mgmtAddresses = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var vb in mgmtWalk.VarBinds.Where(v => !v.IsError))
        {
            var suffix = OidHelper.SuffixAfter(vb.Oid, OidCatalog.LldpRemManAddrIfId);
            if (suffix is null) continue;
            var parts = suffix.Split('.');
            if (parts.Length < 6) continue;
            // remTimeMark.remLocalPortNum.index.addrSubtype.addrLen.addr...
            var key = $"{parts[0]}.{parts[1]}.{parts[2]}";
            var subtype = parts[3];
            var addrLen = int.TryParse(parts[4], out var l) ? l : 0;
            if (subtype != "1" || addrLen != 4 || parts.Length < 9) continue;
            mgmtAddresses.TryAdd(key, string.Join('.', parts.Skip(5).Take(4)));
        }

        var count = 0;
        foreach (var (suffix, row) in table.Rows())
        {
            var cols = suffix.Split('.');
            // The suffix is timeMark.localPortNum.index; rows with fewer parts or a non-numeric
            // port number are skipped.
            if (cols.Length < 3 || !int.TryParse(cols[1], out var localPortNum)) continue;
            // The chassis ID is shown as a MAC address when the value can be read as one, and as
            // plain text otherwise.
            var remoteChassis = row.TryGetValue(OidCatalog.LldpRemChassisId, out var c)
                ? (c.AsMacAddress() ?? c.AsString())
                : null;
            // The port ID is read as text, so a six-character name such as "ether1" is not taken for
            // a MAC address; a binary MAC still comes out in hex.
            var remotePort = row.TryGetValue(OidCatalog.LldpRemPortId, out var p)
                ? p.AsString()
                : null;
            var remoteDescr = row.TryGetValue(OidCatalog.LldpRemPortDesc, out var d) ? d.AsString() : null;
            var remoteSysName = row.TryGetValue(OidCatalog.LldpRemSysName, out var n) ? n.AsString() : null;
            // The system description is capped at 1000 characters.
            var remoteSysDesc = row.TryGetValue(OidCatalog.LldpRemSysDesc, out var y) ? Truncate(y.AsString(), 1000) : null;
            result.Neighbors.Add(new NeighborSnapshot
            {
                Protocol = TopologyProtocol.Lldp,
                LocalIfIndex = localPortNum,
                LocalPortName = localPortMap.TryGetValue(localPortNum, out var lp) ? lp : null,
                RemoteChassisId = remoteChassis,
                RemotePortName = remotePort,
                RemotePortDescription = remoteDescr,
                RemoteSystemName = remoteSysName,
                RemoteSystemDescription = remoteSysDesc,
                RemoteManagementAddress = mgmtAddresses.TryGetValue(suffix, out var addr) ? addr : null,
            });
            count++;
        }
        // The neighbor flag is set only when at least one row was added, so an empty table does
        // not mark LLDP as collected.
        if (count > 0)
            result.NeighborsCollected = true;
        return count > 0 ? $"{count} lldp" : string.Empty;
    }

    // --- ARP -------------------------------------------------------------

    private async Task<string> CollectArpAsync(SnmpTarget target, DeviceCollectionResult result, CancellationToken ct)
    {
        var table = await _snmp.WalkTableAsync(target,
            [OidCatalog.IpNetToMediaPhysAddress, OidCatalog.IpNetToMediaType], ct);
        var count = 0;
        foreach (var (suffix, row) in table.Rows())
        {
            var cols = suffix.Split('.');
            if (cols.Length != 5 || !int.TryParse(cols[0], out var ifIndex)) continue;
            var mac = row.TryGetValue(OidCatalog.IpNetToMediaPhysAddress, out var m) ? m.AsMacAddress() : null;
            // Entries with no readable MAC, or with the all-zero MAC, are dropped.
            if (mac is null || mac == "00:00:00:00:00:00") continue;
            // The type defaults to 3 when the column is missing or not numeric.
            var type = row.TryGetValue(OidCatalog.IpNetToMediaType, out var t) ? (int)(t.AsInt64() ?? 3) : 3;
            result.ArpEntries.Add(new ArpSnapshot(ifIndex,
                string.Join('.', cols.Skip(1)), // octets after the ifIndex octet
                mac, type));
            count++;
        }
        // Unlike LLDP, ARP is marked collected even when no rows parsed, so a zero entry count
        // metric is still recorded.
        result.ArpCollected = true;
        result.AddMetric(MetricKind.ArpEntryCount, count);
        return count > 0 ? $"{count} arp" : string.Empty;
    }

    // --- Routes ----------------------------------------------------------

    private async Task<string> CollectRoutesAsync(SnmpTarget target, DeviceCollectionResult result, CancellationToken ct)
    {
        var table = await _snmp.WalkTableAsync(target, new[]
        {
            "1.3.6.1.2.1.4.24.4.1.4", "1.3.6.1.2.1.4.24.4.1.5",
            OidCatalog.IpCidrRouteProto, "1.3.6.1.2.1.4.24.4.1.11",
        }, ct);
        var count = 0;
        foreach (var (suffix, row) in table.Rows())
        {
            // dest.mask.tos.nexthop
            var cols = suffix.Split('.');
            if (cols.Length < 13) continue;
            var destination = string.Join('.', cols.Take(4));
            var mask = string.Join('.', cols.Skip(4).Take(4));
            var nextHop = string.Join('.', cols.Skip(9).Take(4));
            var prefixLen = MaskToPrefix(mask);
            // A missing or non-numeric protocol falls back to 1, which RouteProtocolName reports
            // as "other".
            var routeProto = row.TryGetValue(OidCatalog.IpCidrRouteProto, out var rp) ? (int)(rp.AsInt64() ?? 1) : 1;
            result.Routes.Add(new RouteSnapshot(
                destination,
                prefixLen,
                nextHop == "0.0.0.0" ? null : nextHop,
                row.TryGetValue("1.3.6.1.2.1.4.24.4.1.5", out var me) ? (int?)me.AsInt64() : null,
                RouteProtocolName(routeProto),
                row.TryGetValue("1.3.6.1.2.1.4.24.4.1.11", out var age) ? (int?)age.AsInt64() : null,
                null));
            count++;
            if (count >= 20_000) break; // cap against full-table peers
        }
        result.RoutesCollected = true;
        // The route count metric reports at most 20,000 because of the cap above.
        result.AddMetric(MetricKind.RouteCount, count);
        return count > 0 ? $"{count} routes" : string.Empty;
    }

    // --- OSPF neighbors --------------------------------------------------

    private async Task<string> CollectOspfAsync(SnmpTarget target, DeviceCollectionResult result, CancellationToken ct)
    {
        var table = await _snmp.WalkTableAsync(target,
            ["1.3.6.1.2.1.14.10.1.3", OidCatalog.OspfNbrState], ct);
        // An empty table adds no neighbors and records no OSPF metric.
        if (table.RowCount == 0) return string.Empty;
        var total = 0;
        var up = 0;
        foreach (var (suffix, row) in table.Rows())
        {
            // ipAddr.addressLessIndex
            var ipAddr = OidHelper.DecodeIpv4Index(suffix);
            // The neighbor ID column is used when present; otherwise the address decoded from the
            // index stands in, and the suffix itself is the last fallback.
            var neighborId = row.TryGetValue("1.3.6.1.2.1.14.10.1.3", out var ip)
                ? ip.AsString()
                : ipAddr;
            // A missing state defaults to 1, which OspfStateName reports as "down".
            var state = row.TryGetValue(OidCatalog.OspfNbrState, out var st) ? (int)(st.AsInt64() ?? 1) : 1;
            result.RoutingNeighbors.Add(new RoutingNeighborSnapshot
            {
                Protocol = "ospf",
                NeighborId = neighborId ?? ipAddr ?? suffix,
                NeighborAddress = ipAddr,
                State = state,
                StateName = OspfStateName(state),
            });
            total++;
            if (state == 8) up++; // full
        }
        result.AddMetric(MetricKind.OspfNeighborsUp, up);
        // Example: three neighbors, two in state 8, give "2/3 ospf".
        return $"{up}/{total} ospf";
    }

    // --- BGP peers -------------------------------------------------------

    private async Task<string> CollectBgpAsync(SnmpTarget target, DeviceCollectionResult result, CancellationToken ct)
    {
        var table = await _snmp.WalkTableAsync(target,
            [OidCatalog.BgpPeerState, OidCatalog.BgpPeerRemoteAs, "1.3.6.1.2.1.15.3.1.16"], ct);
        if (table.RowCount == 0) return string.Empty;
        var total = 0;
        var up = 0;
        foreach (var (suffix, row) in table.Rows())
        {
            // the peer-table index is the remote address
            var peerAddr = OidHelper.DecodeIpv4Index(suffix) ?? suffix;
            // A missing state defaults to 1, reported as "idle".
            var state = row.TryGetValue(OidCatalog.BgpPeerState, out var st) ? (int)(st.AsInt64() ?? 1) : 1;
            result.RoutingNeighbors.Add(new RoutingNeighborSnapshot
            {
                Protocol = "bgp",
                NeighborId = peerAddr,
                NeighborAddress = peerAddr,
                RemoteAsn = row.TryGetValue(OidCatalog.BgpPeerRemoteAs, out var ra) ? ra.AsInt64() : null,
                State = state,
                StateName = BgpStateName(state),
                UptimeSeconds = row.TryGetValue("1.3.6.1.2.1.15.3.1.16", out var lr) ? lr.AsInt64() : null,
            });
            // One per-peer state metric is recorded, with the peer address as the key, in
            // addition to the total.
            result.AddMetric(MetricKind.BgpPeerState, state, MetricValueSemantics.Status,
                MetricUnit.None, key: peerAddr, label: $"BGP {peerAddr}");
            total++;
            // Only state 6 counts toward the established total; the summary reads like "1/2 bgp".
            if (state == 6) up++; // established
        }
        result.AddMetric(MetricKind.BgpPeersEstablished, up);
        return $"{up}/{total} bgp";
    }

    // --- Q-BRIDGE VLANs --------------------------------------------------

    private async Task<string> CollectQBridgeVlansAsync(SnmpTarget target, DeviceCollectionResult result, CancellationToken ct)
    {
        var table = await _snmp.WalkTableAsync(target,
            ["1.3.6.1.2.1.17.7.1.4.3.1.1", "1.3.6.1.2.1.17.7.1.4.3.1.2",
             "1.3.6.1.2.1.17.7.1.4.3.1.4"], ct);
        // An empty table returns before the bridge port walk is issued.
        if (table.RowCount == 0) return string.Empty;

        // bridge port → ifIndex via dot1dBasePortIfIndex
        var basePort = await _snmp.WalkAsync(target, OidCatalog.Dot1dBasePortIfIndex, ct);
        // Maps bridge port number to ifIndex; a non-numeric ifIndex becomes 0, which
        // PortListFromBitmap treats as unmapped.
        var portMap = basePort.VarBinds.Where(v => !v.IsError)
            .ToDictionary(v => OidHelper.LastIndex(v.Oid), v => (int)(v.AsInt64() ?? 0));

        var count = 0;
        foreach (var (suffix, row) in table.Rows())
        {
            // the row index is the VLAN id
            var vlanIndex = OidHelper.LastIndex(suffix);
            if (vlanIndex <= 0) continue;
            var name = row.TryGetValue("1.3.6.1.2.1.17.7.1.4.3.1.1", out var f) ? f.AsString() : null;
            var egress = row.TryGetValue("1.3.6.1.2.1.17.7.1.4.3.1.2", out var eg) ? PortListFromBitmap(eg.RawBytes, portMap) : [];
            var untagged = row.TryGetValue("1.3.6.1.2.1.17.7.1.4.3.1.4", out var un) ? PortListFromBitmap(un.RawBytes, portMap) : [];
            // Tagged ports are the egress ports that are not untagged; Except also removes
            // duplicate port numbers.
            var tagged = egress.Except(untagged).ToList();
            result.Vlans.Add(new VlanSnapshot(
                vlanIndex,
                name,
                1,
                tagged.Count > 0 ? string.Join(',', tagged) : null,
                untagged.Count > 0 ? string.Join(',', untagged) : null));
            count++;
        }
        if (count > 0)
            result.VlansCollected = true;
        return count > 0 ? $"{count} vlan" : string.Empty;
    }

    /// <summary>
    /// Expands a port bitmap, most significant bit first, into port numbers, with the bit 0x80 of
    /// byte 0 standing for bridge port 1. Example: a first byte of 0x41 sets bits 1 and 7, giving
    /// bridge ports 2 and 8, each replaced by its ifIndex when the map has a positive one. A null
    /// bitmap yields an empty list.
    /// </summary>
    private static List<int> PortListFromBitmap(byte[]? bitmap, Dictionary<int, int> portMap)
    {
        var ports = new List<int>();
        if (bitmap is null) return ports;
        for (var byteIdx = 0; byteIdx < bitmap.Length; byteIdx++)
        {
            for (var bit = 0; bit < 8; bit++)
            {
                if ((bitmap[byteIdx] & (0x80 >> bit)) == 0) continue;
                var bridgePort = byteIdx * 8 + bit + 1;
                // Fall back to the bridge port number when there is no usable
                // ifIndex mapping, so a port never becomes 0.
                ports.Add(portMap.TryGetValue(bridgePort, out var ifIndex) && ifIndex > 0 ? ifIndex : bridgePort);
            }
        }
        return ports;
    }

    private static int MaskToPrefix(string mask)
    {
        if (!System.Net.IPAddress.TryParse(mask, out var addr))
            return 32;
        var bytes = addr.GetAddressBytes();
        var bits = 0;
        foreach (var b in bytes)
            bits += System.Numerics.BitOperations.PopCount(b);
        return bits;
    }

    /// <summary>
    /// Codes outside 1 to 16 are named "proto" followed by the number, for example "proto17".
    /// </summary>
    private static string RouteProtocolName(int proto) => proto switch
    {
        1 => "other", 2 => "local", 3 => "static", 4 => "icmp", 5 => "egp", 6 => "ggp",
        7 => "hello", 8 => "rip", 9 => "is-is", 10 => "es-is", 11 => "igrp",
        12 => "bbnSpfIgp", 13 => "ospf", 14 => "bgp", 15 => "idpr", 16 => "eigrp",
        _ => $"proto{proto}"
    };

    /// <summary>
    /// Any code outside 1 to 8 is named "unknown".
    /// </summary>
    private static string OspfStateName(int state) => state switch
    {
        1 => "down", 2 => "attempt", 3 => "init", 4 => "two-way",
        5 => "exchange-start", 6 => "exchange", 7 => "loading", 8 => "full",
        _ => "unknown"
    };

    /// <summary>
    /// Any code outside 1 to 6 is named "unknown".
    /// </summary>
    private static string BgpStateName(int state) => state switch
    {
        1 => "idle", 2 => "connect", 3 => "active", 4 => "opensent",
        5 => "openconfirm", 6 => "established",
        _ => "unknown"
    };

    /// <summary>
    /// Null passes through as null; longer strings are cut to their first max characters.
    /// </summary>
    private static string? Truncate(string? s, int max)
        => s is null ? null : s.Length <= max ? s : s[..max];
}
