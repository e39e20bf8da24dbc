/*
 * Collects Cisco-specific SNMP data for a device that its template, stored vendor or sysObjectID
 * marks as Cisco, writing metrics, neighbors, VLANs and facts into the DeviceCollectionResult
 * carried by the context. CollectAsync runs the enabled sections in a fixed order: CPU, memory,
 * environment, and then CDP, VTP VLANs and EIGRP only when the context asks for tables. Each
 * section walks its MIB columns through the injected ISnmpClient and falls back to an older MIB
 * when the newer one yields nothing. Each returns a short note, and the non-empty notes are joined
 * into CollectorNotes under the collector's name. Afterwards, missing serial and software-version
 * facts are filled in.
 */
using System.Text.RegularExpressions;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Services.Polling.Collectors;

/// <summary>
/// Cisco IOS / IOS-XE metrics beyond generic host resources.
/// </summary>
public sealed class CiscoCollector : IMetricCollector
{
    /// <summary>
    /// Prefix that AppliesTo tests the sysObjectID against, so any device whose object ID sits
    /// under this subtree is treated as Cisco even when no vendor is set.
    /// </summary>
    private const string CiscoEnterpriseRoot = "1.3.6.1.4.1.9";
    private const string CiscoChassisSerialNumber = "1.3.6.1.4.1.9.3.6.3.0";

    /// <summary>
    /// These three CPU columns are walked together as one table, so each row carries the 5-second,
    /// 1-minute and 5-minute load for one CPU index. A row may lack any of the three.
    /// </summary>
    private const string CpmCpuTotal5secRev = "1.3.6.1.4.1.9.9.109.1.1.1.1.6";
    private const string CpmCpuTotal1minRev = "1.3.6.1.4.1.9.9.109.1.1.1.1.7";
    private const string CpmCpuTotal5minRev = "1.3.6.1.4.1.9.9.109.1.1.1.1.8";
    /// <summary>
    /// Single scalar value that is read only when the CPU table gives no 1-minute value at all.
    /// </summary>
    private const string LegacyCpuBusy = "1.3.6.1.4.1.9.2.1.57.0";

    /// <summary>
    /// Newer memory pool table. The 64-bit used/free columns are preferred per row, and the 32-bit
    /// ones are used only when the 64-bit value is absent or unreadable.
    /// </summary>
    private const string CiscoMemoryPoolName = "1.3.6.1.4.1.9.9.221.1.1.1.1.3";
    private const string CiscoMemoryPoolUsed = "1.3.6.1.4.1.9.9.221.1.1.1.1.7";
    private const string CiscoMemoryPoolFree = "1.3.6.1.4.1.9.9.221.1.1.1.1.8";
    private const string CiscoMemoryPoolUsed64 = "1.3.6.1.4.1.9.9.221.1.1.1.1.18";
    private const string CiscoMemoryPoolFree64 = "1.3.6.1.4.1.9.9.221.1.1.1.1.20";

    /// <summary>
    /// Older pool table. It is walked only when the newer table returns no rows at all.
    /// </summary>
    private const string CiscoMemoryPoolNameLegacy = "1.3.6.1.4.1.9.9.48.1.1.1.2";
    private const string CiscoMemoryPoolUsedLegacy = "1.3.6.1.4.1.9.9.48.1.1.1.5";
    private const string CiscoMemoryPoolFreeLegacy = "1.3.6.1.4.1.9.9.48.1.1.1.6";

    private const string CiscoEnvTempDescr = "1.3.6.1.4.1.9.9.13.1.3.1.2";
    private const string CiscoEnvTempValue = "1.3.6.1.4.1.9.9.13.1.3.1.3";
    private const string CiscoEnvTempState = "1.3.6.1.4.1.9.9.13.1.3.1.6";
    private const string CiscoEnvFanDescr = "1.3.6.1.4.1.9.9.13.1.4.1.2";
    private const string CiscoEnvFanState = "1.3.6.1.4.1.9.9.13.1.4.1.3";
    private const string CiscoEnvPowerDescr = "1.3.6.1.4.1.9.9.13.1.5.1.2";
    private const string CiscoEnvPowerState = "1.3.6.1.4.1.9.9.13.1.5.1.3";
    private const string CiscoFruPowerStatus = "1.3.6.1.4.1.9.9.117.1.1.2.1.2";

    /// <summary>
    /// Entity-sensor columns, read only as the temperature fallback. The physical-name column is
    /// walked separately and joined by row index to label the sensors.
    /// </summary>
    private const string EntitySensorType = "1.3.6.1.4.1.9.9.91.1.1.1.1.1";
    private const string EntitySensorScale = "1.3.6.1.4.1.9.9.91.1.1.1.1.2";
    private const string EntitySensorPrecision = "1.3.6.1.4.1.9.9.91.1.1.1.1.3";
    private const string EntitySensorValue = "1.3.6.1.4.1.9.9.91.1.1.1.1.4";
    private const string EntitySensorStatus = "1.3.6.1.4.1.9.9.91.1.1.1.1.5";
    private const string EntPhysicalName = "1.3.6.1.2.1.47.1.1.1.1.7";

    /// <summary>
    /// CDP cache columns, walked as one table per neighbor entry.
    /// </summary>
    private const string CdpCacheAddress = "1.3.6.1.4.1.9.9.23.1.2.1.1.4";
    private const string CdpCacheVersion = "1.3.6.1.4.1.9.9.23.1.2.1.1.5";
    private const string CdpCacheDeviceId = "1.3.6.1.4.1.9.9.23.1.2.1.1.6";
    private const string CdpCacheDevicePort = "1.3.6.1.4.1.9.9.23.1.2.1.1.7";
    private const string CdpCachePlatform = "1.3.6.1.4.1.9.9.23.1.2.1.1.8";

    private const string VtpVlanState = "1.3.6.1.4.1.9.9.46.1.3.1.1.2";
    private const string VtpVlanName = "1.3.6.1.4.1.9.9.46.1.3.1.1.4";

    private const string EigrpPeerAddress = "1.3.6.1.4.1.9.9.449.1.4.1.1.3";
    private const string EigrpPeerUptime = "1.3.6.1.4.1.9.9.449.1.4.1.1.6";

    /// <summary>
    /// The only state the collector keeps. Per-device data arrives through the CollectorContext
    /// passed to each call.
    /// </summary>
    private readonly ISnmpClient _snmp;

    public CiscoCollector(ISnmpClient snmp) => _snmp = snmp;

    /// <summary>
    /// Used as the key for this collector's entry in CollectorNotes.
    /// </summary>
    public string Name => "cisco";
    public int Order => 40;

    public bool AppliesTo(CollectorContext context)
    {
        // Without a reachable SNMP agent and a target there is nothing to query, so vendor
        // matching is skipped.
        if (!context.Result.SnmpReachable || context.SnmpTarget is null)
        {
            return false;
        }

        // Any one of three signals is enough. The sysObjectID reported during this poll takes
        // precedence over the one stored on the device.
        return context.Template.Vendor == DeviceVendor.Cisco
               || context.Device.Vendor == DeviceVendor.Cisco
               || OidHelper.IsUnder(context.Result.Facts?.SysObjectId ?? context.Device.SysObjectId,
                   CiscoEnterpriseRoot);
    }

    public async Task CollectAsync(CollectorContext context)
    {
        // The null-forgiving operator relies on AppliesTo, which returns false when SnmpTarget is
        // null.
        var target = context.SnmpTarget!;
        var ct = context.CancellationToken;
        var result = context.Result;
        var t = context.Template;
        // Each section adds one note. An empty note means that section found nothing, and it is
        // filtered out before joining.
        var notes = new List<string>();

        if (t.CollectCpu) { notes.Add(await CollectCpuAsync(target, result, ct)); }
        if (t.CollectMemory) { notes.Add(await CollectMemoryAsync(target, result, ct)); }
        // One environment pass covers all three sub-sections. CollectEnvironmentAsync checks each
        // flag again itself.
        if (t.CollectTemperature || t.CollectFans || t.CollectPowerSupplies)
        {
            notes.Add(await CollectEnvironmentAsync(target, result, t, ct));
        }
        // Neighbor, VLAN and routing tables are collected only when the context sets
        // CollectTables, even if the template enables them.
        if (context.CollectTables)
        {
            if (t.CollectCdpNeighbors) { notes.Add(await CollectCdpAsync(target, result, ct)); }
            if (t.CollectVlans) { notes.Add(await CollectVtpVlansAsync(target, result, ct)); }
            if (t.CollectRoutingNeighbors) { notes.Add(await CollectEigrpAsync(target, result, ct)); }
        }

        // Fallbacks the standard collector may have missed.
        if (result.Facts is not null && string.IsNullOrEmpty(result.Facts.SerialNumber))
        {
            // Runs only when the facts exist and the serial is null or empty. A whitespace-only
            // reply is ignored, and a usable one is trimmed.
            var serial = (await _snmp.GetOneAsync(target, CiscoChassisSerialNumber, ct))?.AsString();
            if (!string.IsNullOrWhiteSpace(serial))
            {
                // Facts is replaced with a modified copy through a record with-expression rather
                // than being mutated in place.
                result.Facts = result.Facts with { SerialNumber = serial.Trim() };
            }
        }

        if (result.Facts is not null && string.IsNullOrEmpty(result.Facts.SoftwareVersion) &&
            result.Facts.SysDescription is not null)
        {
            // Example: "Cisco IOS Software, ... Version 15.2(4)E7, RELEASE SOFTWARE" captures
            // "15.2(4)E7". The comma ends the capture because only digits, letters, dots and
            // parentheses are allowed after the first digit.
            var m = Regex.Match(result.Facts.SysDescription, @"Version\s+([0-9][0-9A-Za-z\.\(\)]+)");
            if (m.Success)
            {
                result.Facts = result.Facts with { SoftwareVersion = m.Groups[1].Value };
            }
        }

        // Example: notes "cpu 48%", "mem 30%", "" and "3 temp 2 fan" become "cpu 48%, mem 30%, 3
        // temp 2 fan".
        result.CollectorNotes[Name] = string.Join(", ", notes.Where(n => n.Length > 0));
    }

    // --- CPU -----------------------------------------------------------------

    private async Task<string> CollectCpuAsync(SnmpTarget target, DeviceCollectionResult result,
        CancellationToken ct)
    {
        var table = await _snmp.WalkTableAsync(target,
            new[]
            {
                CpmCpuTotal5secRev,
                CpmCpuTotal1minRev,
                CpmCpuTotal5minRev
            }, ct);

        // An empty walk skips straight to the legacy scalar.
        if (table.RowCount > 0)
        {
            var values = new List<double>();
            foreach (var (index, row) in table.Rows())
            {
                // A column missing from the row, or a value that cannot be read as a number,
                // leaves that reading null.
                var oneMin = row.TryGetValue(CpmCpuTotal1minRev, out var v1) ? v1.AsDouble() : null;
                var fiveSec = row.TryGetValue(CpmCpuTotal5secRev, out var v5s) ? v5s.AsDouble() : null;
                var fiveMin = row.TryGetValue(CpmCpuTotal5minRev, out var v5m) ? v5m.AsDouble() : null;

                // Only 1-minute readings feed the overall CPU figure. 5-second and 5-minute values
                // become custom metrics only.
                if (oneMin.HasValue)
                {
                    values.Add(oneMin.Value);
                }

                // Stack/supervisor rows get per-index metric names.
                if (table.RowCount > 1)
                {
                    // Example: with two rows, index "1" gives keys cisco.cpu.1.1min,
                    // cisco.cpu.1.5sec and cisco.cpu.1.5min.
                    var baseName = "cisco.cpu." + index;
                    if (oneMin.HasValue)
                    {
                        result.AddMetric(MetricKind.CustomOid, oneMin.Value,
                            key: baseName + ".1min", label: "CPU " + index + " 1min");
                    }
                    if (fiveSec.HasValue)
                    {
                        result.AddMetric(MetricKind.CustomOid, fiveSec.Value,
                            key: baseName + ".5sec", label: "CPU " + index + " 5sec");
                    }
                    if (fiveMin.HasValue)
                    {
                        result.AddMetric(MetricKind.CustomOid, fiveMin.Value,
                            key: baseName + ".5min", label: "CPU " + index + " 5min");
                    }
                }
                else
                {
                    // With a single row there is no per-index 1-minute metric, because that value
                    // is reported as CpuUtilizationPercent below.
                    if (fiveSec.HasValue)
                    {
                        result.AddMetric(MetricKind.CustomOid, fiveSec.Value,
                            key: "cisco.cpu.5sec", label: "CPU 5sec");
                    }
                    if (fiveMin.HasValue)
                    {
                        result.AddMetric(MetricKind.CustomOid, fiveMin.Value,
                            key: "cisco.cpu.5min", label: "CPU 5min");
                    }
                }
            }

            if (values.Count > 0)
            {
                // CpuUtilizationPercent is the highest 1-minute load across rows, not an average. For example,
                // rows at 12.0 and 47.53 give 47.5.
                result.AddMetric(MetricKind.CpuUtilizationPercent, Math.Round(values.Max(), 1));
                // The note rounds to whole percent, so 47.53 shows as "cpu 48%" while the metric
                // holds 47.5.
                return $"cpu {values.Max():0}%";
            }
        }

        // Legacy scalar from the old CPU MIB.
        var scalar = (await _snmp.GetOneAsync(target, LegacyCpuBusy, ct))?.AsDouble();
        if (scalar.HasValue)
        {
            // Unlike the table path, the legacy value is stored without rounding.
            result.AddMetric(MetricKind.CpuUtilizationPercent, scalar.Value);
            return $"cpu {scalar:0}% (legacy)";
        }

        return string.Empty;
    }

    // --- Memory --------------------------------------------------------------

    private async Task<string> CollectMemoryAsync(SnmpTarget target, DeviceCollectionResult result,
        CancellationToken ct)
    {
        // The 64-bit and 32-bit columns are requested in one walk so each row can fall back from
        // one to the other without a second query.
        var pools = await _snmp.WalkTableAsync(target,
            new[]
            {
                CiscoMemoryPoolName,
                CiscoMemoryPoolUsed64,
                CiscoMemoryPoolFree64,
                CiscoMemoryPoolUsed,
                CiscoMemoryPoolFree
            }, ct);

        // These hold the figures of one chosen pool, not a sum across pools, despite their names.
        double totalUsed = 0;
        double totalFree = 0;
        int poolCount = 0;

        if (pools.RowCount > 0)
        {
            foreach (var (_, row) in pools.Rows())
            {
                var name = row.TryGetValue(CiscoMemoryPoolName, out var n)
                    ? n.AsString()
                    : "pool";
                // The 64-bit used value wins. The 32-bit value applies only when the 64-bit value
                // is missing or unreadable. Free is resolved the same way.
                var used = (row.TryGetValue(CiscoMemoryPoolUsed64, out var u)
                            ? u.AsDouble() : null)
                           ?? (row.TryGetValue(CiscoMemoryPoolUsed, out var u32) ? u32.AsDouble() : null);
                var free = (row.TryGetValue(CiscoMemoryPoolFree64, out var f)
                            ? f.AsDouble() : null)
                           ?? (row.TryGetValue(CiscoMemoryPoolFree, out var f32) ? f32.AsDouble() : null);

                // A pool lacking either figure is skipped entirely. It gets no per-pool metric and
                // cannot be chosen for the totals.
                if (used is null || free is null)
                {
                    continue;
                }

                AddMemoryMetrics(result, name, used.Value, free.Value);
                // The first usable pool seeds the totals, and any later pool whose name contains
                // "processor" (any case) overwrites them, so the last such pool wins.
                if (name.Contains("processor", StringComparison.OrdinalIgnoreCase) || poolCount == 0)
                {
                    totalUsed = used.Value;
                    totalFree = free.Value;
                }
                poolCount++;
            }
        }
        else
        {
            // Queried only when the newer table returned no rows at all. If the newer table had
            // rows but none were usable, the legacy table is not tried.
            var legacy = await _snmp.WalkTableAsync(target,
                new[]
                {
                    CiscoMemoryPoolNameLegacy,
                    CiscoMemoryPoolUsedLegacy,
                    CiscoMemoryPoolFreeLegacy
                }, ct);

            foreach (var (_, row) in legacy.Rows())
            {
                var name = row.TryGetValue(CiscoMemoryPoolNameLegacy, out var n)
                    ? n.AsString()
                    : "pool";
                var used = row.TryGetValue(CiscoMemoryPoolUsedLegacy, out var u)
                    ? u.AsDouble() : null;
                var free = row.TryGetValue(CiscoMemoryPoolFreeLegacy, out var f)
                    ? f.AsDouble() : null;

                if (used is null || free is null)
                {
                    continue;
                }

                AddMemoryMetrics(result, name, used.Value, free.Value);
                if (name.Contains("processor", StringComparison.OrdinalIgnoreCase) || poolCount == 0)
                {
                    totalUsed = used.Value;
                    totalFree = free.Value;
                }
                poolCount++;
            }
        }

        // No usable pool in either table means no memory metrics and an empty note.
        if (poolCount == 0)
        {
            return string.Empty;
        }

        var total = totalUsed + totalFree;
        // Example: used 300 and free 700 give total 1000 and 30.0 percent. A zero total yields 0
        // instead of dividing by zero.
        var pct = total > 0 ? Math.Round(100.0 * totalUsed / total, 1) : 0;
        result.AddMetric(MetricKind.MemoryUsedPercent, pct);
        result.AddMetric(MetricKind.MemoryUsedBytes, totalUsed, unit: MetricUnit.Bytes);
        // The total is derived as used plus free of the chosen pool. It is not read from the
        // device.
        result.AddMetric(MetricKind.MemoryTotalBytes, total, unit: MetricUnit.Bytes);
        return $"mem {pct:0}%";
    }

    // Per-pool used percentage as cisco.mem.<pool>.
    internal static void AddMemoryMetrics(DeviceCollectionResult r, string name, double used, double free)
    {
        // Pools whose used plus free is zero or negative get no metric, which also avoids a
        // division by zero.
        var total = used + free;
        if (total <= 0)
        {
            return;
        }
        // Example: pool "Processor Pool" becomes key cisco.mem.processor_pool. Only spaces are
        // replaced; other characters pass through.
        var key = "cisco.mem." + name.ToLowerInvariant().Replace(' ', '_');
        r.AddMetric(MetricKind.CustomOid, Math.Round(100.0 * used / total, 1),
            key: key, label: name + " pool");
    }

    // --- Environment (temperature / fans / PSU) ------------------------------

    private async Task<string> CollectEnvironmentAsync(SnmpTarget target, DeviceCollectionResult result,
        DeviceTemplate t, CancellationToken ct)
    {
        // Collects one fragment per sub-section that found something, for example "3 temp 2 fan 1
        // psu".
        var parts = new List<string>();

        if (t.CollectTemperature)
        {
            var temps = await _snmp.WalkTableAsync(target,
                new[] { CiscoEnvTempDescr, CiscoEnvTempValue, CiscoEnvTempState },
                ct);

            int added = 0;
            foreach (var (key, row) in temps.Rows())
            {
                // Rows without a numeric temperature are skipped and do not count toward the
                // fallback decision.
                var value = row.TryGetValue(CiscoEnvTempValue, out var v) ? v.AsDouble() : null;
                if (value is null)
                {
                    continue;
                }

                // The description serves as both key and label. A row without one is named from
                // its index, such as "sensor 1004".
                var descr = row.TryGetValue(CiscoEnvTempDescr, out var d)
                    ? d.AsString()
                    : "sensor " + key;
                result.AddMetric(MetricKind.TemperatureCelsius, value.Value, unit: MetricUnit.Celsius,
                    key: descr, label: descr);
                added++;
            }

            // Envmon disabled — fall back to the entity-sensor MIB.
            if (added == 0)
            {
                // Used only when the envmon walk produced no usable temperature. The count
                // returned by the fallback replaces the zero.
                added = await CollectEntitySensorsAsync(target, result, ct);
            }

            if (added > 0)
            {
                parts.Add($"{added} temp");
            }
        }

        if (t.CollectFans)
        {
            var fans = await _snmp.WalkTableAsync(target,
                new[] { CiscoEnvFanDescr, CiscoEnvFanState }, ct);

            int count = 0;
            foreach (var (key, row) in fans.Rows())
            {
                // The raw envmon state code is stored as a status metric without mapping.
                var state = row.TryGetValue(CiscoEnvFanState, out var sv) ? sv.AsDouble() : null;
                if (state is null)
                {
                    continue;
                }

                var descr = row.TryGetValue(CiscoEnvFanDescr, out var d) ? d.AsString() : "fan " + key;
                // 1 normal, 2 warning, 3 critical, 4 shutdown, 5 notPresent, 6 notFunctioning
                result.AddMetric(MetricKind.FanStatus, state.Value,
                    semantics: MetricValueSemantics.Status, unit: MetricUnit.None,
                    key: descr, label: descr);
                count++;
            }

            // No envmon fan rows: fall back to the FRU fan tray status.
            if (count == 0)
            {
                // Walked only when the envmon fan table gave no usable rows.
                var trays = await _snmp.WalkAsync(target, "1.3.6.1.4.1.9.9.117.1.4.1.1.1", ct);
                foreach (var vb in trays.VarBinds.Where(v => !v.IsError))
                {
                    // Mapped onto the envmon scale: 2 → normal(1), 4 → warning(2), 3 → critical(3).
                    var d = vb.AsDouble();
                    if (d is null) { continue; }

                    // Example: a tray reporting 4 is stored as 2. Any value other than 2, 3 or 4
                    // is stored as 1.
                    var stateCode = d.Value switch { 2 => 1, 4 => 2, 3 => 3, _ => 1 };
                    // Fan trays are named by the last element of their OID, such as "fan tray 1".
                    var descr = "fan tray " + OidHelper.LastIndex(vb.Oid);
                    result.AddMetric(MetricKind.FanStatus, stateCode,
                        semantics: MetricValueSemantics.Status, unit: MetricUnit.None,
                        key: descr, label: descr);
                    count++;
                }
            }

            if (count > 0)
            {
                parts.Add($"{count} fan");
            }
        }

        if (t.CollectPowerSupplies)
        {
            var psus = await _snmp.WalkTableAsync(target,
                new[] { CiscoEnvPowerDescr, CiscoEnvPowerState }, ct);

            int count = 0;
            foreach (var (key, row) in psus.Rows())
            {
                // Rows whose state is missing or unreadable are skipped.
                var state = row.TryGetValue(CiscoEnvPowerState, out var sv) ? sv.AsDouble() : null;
                if (state is null)
                {
                    continue;
                }

                // Same state scale as the fans.
                var descr = row.TryGetValue(CiscoEnvPowerDescr, out var d) ? d.AsString() : "psu " + key;
                result.AddMetric(MetricKind.PowerSupplyStatus, state.Value,
                    semantics: MetricValueSemantics.Status, unit: MetricUnit.None,
                    key: descr, label: descr);
                count++;
            }

            // FRU power status fallback.
            if (count == 0)
            {
                // Walked only when the envmon power table gave no usable rows.
                var fruPower = await _snmp.WalkAsync(target, CiscoFruPowerStatus, ct);
                foreach (var vb in fruPower.VarBinds.Where(v => !v.IsError))
                {
                    var d = vb.AsDouble();
                    if (d is null)
                    {
                        continue;
                    }

                    // 2 → normal(1); 3 → absent(5); 5/6/7/8 → critical(3); anything else → warning(2)
                    int stateCode = d.Value switch { 2 => 1, 3 => 5, 5 or 6 or 7 or 8 => 3, _ => 2 };
                    var descr = "psu " + OidHelper.LastIndex(vb.Oid);
                    result.AddMetric(MetricKind.PowerSupplyStatus, stateCode,
                        semantics: MetricValueSemantics.Status, unit: MetricUnit.None,
                        key: descr, label: descr);
                    count++;
                }
            }

            if (count > 0)
            {
                parts.Add($"{count} psu");
            }
        }

        return string.Join(" ", parts);
    }

    // Entity-sensor MIB temperature sensors.
    private async Task<int> CollectEntitySensorsAsync(SnmpTarget target, DeviceCollectionResult result,
        CancellationToken ct)
    {
        // All five sensor columns are fetched in one walk. Rows of every sensor type come back and
        // are filtered below.
        var table = await _snmp.WalkTableAsync(target,
            new[]
            {
                EntitySensorType,
                EntitySensorScale,
                EntitySensorPrecision,
                EntitySensorValue,
                EntitySensorStatus
            }, ct);
        // Returning before the name walk saves a second query when the device has no sensor table.
        if (table.RowCount == 0)
        {
            return 0;
        }

        // Names are keyed by the last OID element as a string, so they match the sensor rows only
        // when a sensor's row index is that same single number.
        var names = (await _snmp.WalkAsync(target, EntPhysicalName, ct)).VarBinds
            .Where(v => !v.IsError)
            .ToDictionary(v => OidHelper.LastIndex(v.Oid).ToString(), v => v.AsString());

        int count = 0;
        foreach (var (key, row) in table.Rows())
        {
            var type = row.TryGetValue(EntitySensorType, out var ts) ? ts.AsInt64() : null;
            if (type != 8)
            {
                continue;
            } // 8 = celsius

            var raw = row.TryGetValue(EntitySensorValue, out var vs) ? vs.AsDouble() : null;
            // A missing status column counts as ok, but a status that is present and unreadable is
            // null and skips the sensor.
            var status = row.TryGetValue(EntitySensorStatus, out var st) ? st.AsInt64() : 1;
            if (raw is null || status != 1)
            {
                continue;
            } // 1 = ok

            // Missing or unreadable scale defaults to 9 and precision to 0, which leaves the raw
            // value unchanged.
            var scale = row.TryGetValue(EntitySensorScale, out var ss) ? ss.AsInt64() ?? 9 : 9;
            var precision = row.TryGetValue(EntitySensorPrecision, out var ps) ? ps.AsInt64() ?? 0 : 0;
            // Example: raw 415 with scale 9 and precision 1 gives 415 × 10^0 / 10^1 = 41.5. Raw
            // 41500 with scale 8 and precision 0 gives 41500 × 10^-3 = 41.5.
            var celsius = raw.Value * Math.Pow(10, (scale - 9) * 3) / Math.Pow(10, precision);

            // The physical name is used when present and non-blank; otherwise the label falls back
            // to "sensor " plus the row index.
            var descr = names.TryGetValue(key, out var n) && !string.IsNullOrWhiteSpace(n)
                ? n
                : "sensor " + key;
            result.AddMetric(MetricKind.TemperatureCelsius, Math.Round(celsius, 1), unit: MetricUnit.Celsius,
                key: descr, label: descr);
            count++;
        }

        return count;
    }

    // --- CDP neighbors -------------------------------------------------------

    private async Task<string> CollectCdpAsync(SnmpTarget target, DeviceCollectionResult result,
        CancellationToken ct)
    {
        // cdpCacheTable: the row index embeds the local ifIndex as the first element.
        var table = await _snmp.WalkTableAsync(target,
            new[]
            {
                CdpCacheAddress,
                CdpCacheVersion,
                CdpCacheDeviceId,
                CdpCacheDevicePort,
                CdpCachePlatform
            }, ct);

        int count = 0;
        foreach (var (index, row) in table.Rows())
        {
            var parts = index.Split('.');
            // Example: row index "10101.3" gives local ifIndex 10101. A non-numeric first element
            // leaves it null.
            int? localIfIndex = parts.Length > 0 && int.TryParse(parts[0], out var ifi) ? ifi : null;

            string? mgmt = null;
            if (row.TryGetValue(CdpCacheAddress, out var addr))
            {
                var raw = addr.RawBytes;
                // Only a 4-byte address is turned into dotted IPv4. Any other length leaves the
                // management address null.
                if (raw is { Length: 4 })
                {
                    mgmt = new System.Net.IPAddress(raw).ToString();
                }
            }

            // Every walked row becomes a neighbor, even if all its remote fields are missing.
            result.Neighbors.Add(new NeighborSnapshot
            {
                Protocol = TopologyProtocol.Cdp,
                LocalIfIndex = localIfIndex,
                RemoteSystemName = row.TryGetValue(CdpCacheDeviceId, out var did)
                    ? did.AsString() : null,
                RemotePortName = row.TryGetValue(CdpCacheDevicePort, out var dp)
                    ? dp.AsString() : null,
                RemotePlatform = row.TryGetValue(CdpCachePlatform, out var plat)
                    ? plat.AsString() : null,
                RemoteSystemDescription = row.TryGetValue(CdpCacheVersion, out var ver)
                    ? Truncate(ver.AsString(), 1000) : null,
                RemoteManagementAddress = mgmt
            });
            count++;
        }

        if (count > 0)
        {
            // The flag is set only when at least one neighbor was added. An empty cache leaves it
            // untouched.
            result.NeighborsCollected = true;
        }
        return count > 0 ? $"{count} cdp" : string.Empty;
    }

    // --- VTP VLANs -----------------------------------------------------------

    private async Task<string> CollectVtpVlansAsync(SnmpTarget target, DeviceCollectionResult result,
        CancellationToken ct)
    {
        var table = await _snmp.WalkTableAsync(target,
            new[] { VtpVlanState, VtpVlanName }, ct);

        int count = 0;
        foreach (var (index, row) in table.Rows())
        {
            // The VLAN id is the last element of the row index. Example: index "1.20" gives VLAN
            // 20.
            var vlanId = OidHelper.LastIndex(index);
            // Ids 1002 to 1005 and non-positive ids are dropped. Example: index "1.1003" is
            // skipped.
            if (vlanId <= 0 || vlanId is >= 1002 and <= 1005)
            {
                continue; // skip internal VLANs
            }

            // A missing or unreadable state is recorded as 1.
            var state = row.TryGetValue(VtpVlanState, out var sv)
                ? (int)(sv.AsInt64() ?? 1) : 1; // 1 operational, 2 suspended, 3 mtuTooBig
            var name = row.TryGetValue(VtpVlanName, out var nv) ? nv.AsString() : null;

            // The last two snapshot fields are left null because this table supplies only id, name
            // and state.
            result.Vlans.Add(new VlanSnapshot(vlanId, name, state, null, null));
            count++;
        }

        if (count > 0)
        {
            result.VlansCollected = true;
        }
        return count > 0 ? $"{count} vlan" : string.Empty;
    }

    // --- EIGRP peers ---------------------------------------------------------

    private async Task<string> CollectEigrpAsync(SnmpTarget target, DeviceCollectionResult result,
        CancellationToken ct)
    {
        // The second element of the row index is kept as the instance scope.
        var table = await _snmp.WalkTableAsync(target,
            new[] { EigrpPeerAddress, EigrpPeerUptime }, ct);

        int count = 0;
        foreach (var (key, row) in table.Rows())
        {
            // Example: key "0.100.5" gives instance "100". A key with a single element uses "0".
            var parts = key.Split('.', StringSplitOptions.None);
            var instanceId = parts.Length > 1 ? parts[1] : "0";

            string? addr = null;
            if (row.TryGetValue(EigrpPeerAddress, out var ipVal))
            {
                var raw = ipVal.RawBytes;
                // Four raw bytes become dotted IPv4; otherwise the value's string form is used as
                // the address.
                addr = raw is { Length: 4 }
                    ? new System.Net.IPAddress(raw).ToString()
                    : ipVal.AsString();
            }

            if (addr is null)
            {
                continue;
            }

            // Every listed peer is recorded as up with state 1, because no peer state column is
            // read. The same address fills both the id and the address.
            result.RoutingNeighbors.Add(new RoutingNeighborSnapshot
            {
                Protocol = "eigrp",
                NeighborId = addr,
                NeighborAddress = addr,
                State = 1,
                StateName = "up",
                Area = instanceId,
                UptimeSeconds = ParseUptime(
                    row.TryGetValue(EigrpPeerUptime, out var up) ? up.AsString() : null)
            });
            count++;
        }

        // Added on every run of this section, so a device with no peers reports a count of 0.
        result.AddMetric(MetricKind.EigrpNeighborCount, count, unit: MetricUnit.Count);
        return count > 0 ? $"{count} eigrp" : string.Empty;
    }

    /// <summary>
    /// Returns seconds, or null for blank text or a result of zero.
    /// </summary>
    private static long? ParseUptime(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Example: "03:15:00" gives 11700. A bare number such as "5" is read by TimeSpan.TryParse
        // as days and gives 432000.
        if (TimeSpan.TryParse(text, out var span))
        {
            return (long)span.TotalSeconds;
        }

        // Cisco compact format: 1w2d03h15m
        var m = Regex.Match(text, @"(?:(\d+)w)?(?:(\d+)d)?(?:(\d+)h)?(?:(\d+)m)?");
        if (!m.Success)
        {
            return null;
        }

        long s = 0;
        if (m.Groups[1].Success)
        {
            // Example: "1w2d03h15m" gives 604800 + 172800 + 10800 + 900 = 789300 seconds.
            s += long.Parse(m.Groups[1].Value) * 604800;
        }

        if (m.Groups[2].Success)
        {
            s += long.Parse(m.Groups[2].Value) * 86400;
        }

        if (m.Groups[3].Success)
        {
            s += long.Parse(m.Groups[3].Value) * 3600;
        }

        if (m.Groups[4].Success)
        {
            s += long.Parse(m.Groups[4].Value) * 60;
        }

        // Zero seconds, including "0m", is reported as null rather than 0.
        return s > 0 ? s : null;
    }

    /// <summary>
    /// Truncation counts UTF-16 characters, so a string of max characters or fewer is returned
    /// unchanged.
    /// </summary>
    private static string Truncate(string s, int max)
        => s.Length > max ? s[..max] : s;
}
