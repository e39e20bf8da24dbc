/*
 * Gathers per-interface snapshots for an SNMP-polled device as one step of a polling pipeline,
 * appending them to the shared result and writing a note under this collector's name. CollectAsync
 * reads the interface table through the injected reader. When an inventory refresh is requested,
 * it also walks the IPv4 address table and, if the template asks for it, the PoE tables. It then
 * copies each snapshot with the address and PoE values that match its interface index. Failures
 * while reading addresses or PoE produce empty or null maps, so interface data is still stored,
 * while cancellation is rethrown.
 */
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Services.Polling.Collectors;

public sealed class InterfaceCollector : IMetricCollector
{
    private const string IpAddrTableIfIndex = "1.3.6.1.2.1.4.20.1.2";
    private const string IpAddrTableMask = "1.3.6.1.2.1.4.20.1.3";
    private const string PethDetectionStatus = "1.3.6.1.2.1.105.1.1.1.6";
    private const string CiscoPowerConsumed = "1.3.6.1.4.1.9.9.402.1.2.1.9";

    private readonly IInterfaceTableReader _reader;
    private readonly ISnmpClient _snmp;

    public InterfaceCollector(IInterfaceTableReader reader, ISnmpClient snmp)
    {
        _reader = reader;
        _snmp = snmp;
    }

    public string Name => "interfaces";
    public int Order => 20;

    /// <summary>
    /// The collector is skipped unless reachability was already set true on the shared result, and
    /// the SnmpTarget null check is what makes the null-forgiving use in CollectAsync hold.
    /// </summary>
    public bool AppliesTo(CollectorContext context)
        => context.Device.IsSnmpEnabled
            && context.Device.IsInterfaceMonitoringEnabled
            && context.SnmpTarget is not null
            && context.Template.CollectInterfaces
            && context.Result.SnmpReachable;

    public async Task CollectAsync(CollectorContext context)
    {
        var target = context.SnmpTarget!;
        var ct = context.CancellationToken;
        var result = context.Result;

        var snapshots = await _reader.ReadAsync(target,
            context.Template.PreferHighCapacityCounters,
            context.RefreshInterfaceInventory, ct);
        // An empty table leaves InterfacesCollected false and only records a note.
        if (snapshots.Count == 0)
        {
            result.CollectorNotes[Name] = "ifTable empty";
            return;
        }

        // IP address table → decorate snapshots.
        if (context.RefreshInterfaceInventory)
        {
            var addresses = await ReadAddressesAsync(target, ct);
            Dictionary<int, (PoeStatus, double?)>? poe = null;
            if (context.Template.CollectPoe)
                poe = await ReadPoeAsync(target, ct);

            foreach (var snap in snapshots)
            {
                // Each with-expression yields a new copy assigned back to s, so address and PoE
                // values stack onto one snapshot before it is added.
                var s = snap;
                if (addresses.TryGetValue(snap.IfIndex, out var addr))
                    s = s with { IpAddress = addr.Ip, SubnetMask = addr.Mask };
                if (poe != null && poe.TryGetValue(snap.IfIndex, out var p))
                    s = s with { PoeStatus = p.Item1, PoePowerWatts = p.Item2 };
                result.Interfaces.Add(s);
            }
        }
        else
        {
            result.Interfaces.AddRange(snapshots);
        }

        result.InterfacesCollected = true;
        // The 64-bit marker is taken from the first snapshot alone, and the earlier empty check
        // guarantees one exists.
        result.CollectorNotes[Name] = $"{snapshots.Count} interfaces" +
                                      (snapshots[0].HighCapacityCounters ? " (64-bit)" : "");
    }

    private async Task<Dictionary<int, (string Ip, string? Mask)>> ReadAddressesAsync(SnmpTarget target, CancellationToken ct)
    {
        var map = new Dictionary<int, (string, string?)>();
        try
        {
            var table = await _snmp.WalkTableAsync(target, new[] { IpAddrTableIfIndex, IpAddrTableMask }, ct);
            foreach (var (suffix, columns) in table.Rows())
            {
                if (!columns.TryGetValue(IpAddrTableIfIndex, out var ifIdxVb))
                    continue;
                var rawIndex = ifIdxVb.AsInt64();
                if (rawIndex is null) continue;
                int ifIndex = (int)rawIndex.Value;
                // The first address seen for an interface wins, and later addresses on the same
                // index are ignored.
                if (map.ContainsKey(ifIndex)) continue;

                var ip = OidHelper.DecodeIpv4Index(suffix); // index is the IP itself
                // Loopback addresses and suffixes that do not decode as IPv4 are skipped.
                if (ip is null || ip.StartsWith("127.", StringComparison.Ordinal)) continue;
                string? mask = columns.TryGetValue(IpAddrTableMask, out var m) ? m.AsString() : null;
                map[ifIndex] = (ip, mask);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { }
        // A walk that fails partway still returns whatever rows were mapped before the exception.
        return map;
    }

    private async Task<Dictionary<int, (PoeStatus, double?)>?> ReadPoeAsync(SnmpTarget target, CancellationToken ct)
    {
        try
        {
            // RFC 3621: pethPsePortDetectionStatus, indexed by group.port.
            var table = await _snmp.WalkTableAsync(target, new[] { PethDetectionStatus }, ct);
            // Null here means no PoE decoration at all, not an empty match.
            if (table.RowCount == 0) return null;

            // Also grab PoE power (Cisco and others) – optional columns.
            var power = await _snmp.WalkTableAsync(target, new[] { CiscoPowerConsumed }, ct);

            var result = new Dictionary<int, (PoeStatus, double?)>();
            foreach (var (suffix, cols) in table.Rows())
            {
                // suffix is group.port; we only need port as that usually maps to ifIndex.
                var idx = OidHelper.LastIndex(suffix);
                // For a suffix such as group 1, port 5, the key becomes 5, and non-positive
                // results are dropped.
                if (idx <= 0) continue;
                // A missing or non-numeric status becomes 0 cast to PoeStatus, while an absent
                // column throws and, through the catch below, discards all PoE data.
                var status = (PoeStatus)(int)cols[PethDetectionStatus].AsInt64().GetValueOrDefault();
                double? watts = null;
                var pw = power.Get(suffix, CiscoPowerConsumed)?.AsInt64();
                // For example, 15400 mW becomes 15.4 W, and rows without a power value keep null.
                if (pw.HasValue) watts = pw.Value / 1000.0; // mW -> W
                result[idx] = (status, watts);
            }
            return result;
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }
}
