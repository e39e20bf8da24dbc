/*
 * Gathers MikroTik-specific facts, metrics, neighbors and routing data for one device and writes
 * them into the shared DeviceCollectionResult. AppliesTo admits a device when its template, its
 * stored vendor or its object ID points at the 14988 branch, and when either SNMP or an API
 * credential gives a way in. CollectAsync first runs the SNMP readers in a fixed order, each gated
 * by template flags, and then the RouterOS API reader. Facts are replaced through
 * with-expressions, so later steps overwrite or fill earlier values field by field, and the API
 * adds CPU, memory and storage figures only when none are recorded yet. Each reader returns a
 * short note, and the non-empty notes are joined into this collector's entry in CollectorNotes.
 */
using System.Net;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;
using Microsoft.Extensions.Logging;

namespace NetMon.Services.Polling.Collectors;

/// <summary>
/// Enhances devices running MikroTik RouterOS. The MIB branch (14988.x) describes
/// activity that standard MIBs can't see — health, wireless and CAPsMAN clients,
/// queues, PoE — each gated by the template's capability flags. When RouterOS
/// credentials are configured, the RouterOS API supplies versions, resources and
/// routing neighbors.
/// </summary>
public sealed class MikroTikCollector : IMetricCollector
{
    private readonly ISnmpClient _snmp;
    private readonly IRouterOsClientFactory _apiFactory;
    private readonly ILogger<MikroTikCollector> _logger;

    public MikroTikCollector(ISnmpClient snmp, IRouterOsClientFactory apiFactory, ILogger<MikroTikCollector> logger)
    {
        _snmp = snmp;
        _apiFactory = apiFactory;
        _logger = logger;
    }

    /// <summary>
    /// Used as this collector's key in CollectorNotes at the end of CollectAsync.
    /// </summary>
    public string Name => "mikrotik";
    public int Order => 40;

    public bool AppliesTo(CollectorContext context)
    {
        // Any one of three signals is enough: the template's vendor, the device's stored vendor,
        // or an object ID under the enterprise branch. The freshly polled sysObjectId is preferred
        // over the stored one.
        var vendorMatches = context.Template.Vendor == DeviceVendor.MikroTik
                            || context.Device.Vendor == DeviceVendor.MikroTik
                            || OidHelper.IsUnder(context.Result.Facts?.SysObjectId ?? context.Device.SysObjectId, "1.3.6.1.4.1.14988");
        if (!vendorMatches) return false;
        // A matching vendor alone is not enough; there must also be a reachable SNMP target or an
        // API credential. A credential with an empty username passes here but is skipped later in
        // CollectAsync.
        return (context.Result.SnmpReachable && context.SnmpTarget is not null) || context.ApiCredential is not null;
    }

    public async Task CollectAsync(CollectorContext context)
    {
        var notes = new List<string>();

        // SNMP readers run only when the device answered SNMP earlier and a target exists;
        // otherwise the API path below can still run on its own.
        if (context.Result.SnmpReachable && context.SnmpTarget is { } target)
        {
            var ct = context.CancellationToken;
            var result = context.Result;
            var t = context.Template;

            // System facts are read first and unconditionally, so Facts carries the MikroTik
            // vendor fields before any other reader runs. Its note is the board name parsed from
            // sysDescr, or empty.
            notes.Add(await CollectSystemFactsAsync(target, result, ct));

            // A single health walk serves all three flags; once any of them is set, every
            // temperature, fan, voltage, power and supply reading found is recorded.
            if (t.CollectTemperature || t.CollectFans || t.CollectPowerSupplies)
                notes.Add(await CollectHealthAsync(target, result, ct));

            if (t.CollectWireless)
                notes.Add(await CollectWirelessAsync(target, result, ct));

            if (t.CollectQueues)
                notes.Add(await CollectQueuesAsync(target, result, ct));

            if (t.CollectPoe)
                notes.Add(await CollectPoeAsync(target, result, ct));

            // Neighbor walks need both the per-run table switch and the template flag.
            if (context.CollectTables && t.CollectLldpNeighbors)
                notes.Add(await CollectNeighborsAsync(target, result, ct));
        }

        // Runs after SNMP, so its facts overwrite the SNMP-derived software version and hardware
        // revision, and its CPU, memory and storage checks can see metrics already recorded.
        if (context.ApiCredential is not null && !string.IsNullOrEmpty(context.ApiCredential.Username))
            notes.Add(await CollectViaApiAsync(context));

        // Empty notes are dropped before joining, so a run where only the system facts and queues
        // produced output yields something like "abc-1, 3 queues". This replaces any earlier note
        // stored under this collector's name.
        context.Result.CollectorNotes[Name] = string.Join(", ", notes.Where(n => n.Length > 0));
    }

    // ------------------------------------------------------------------ SNMP

    private async Task<string> CollectSystemFactsAsync(SnmpTarget target, DeviceCollectionResult result, CancellationToken ct)
    {
        const string serialOid = "1.3.6.1.4.1.14988.1.1.7.3.0";
        const string firmwareOid = "1.3.6.1.4.1.14988.1.1.7.4.0";

        // One GET covers the serial and firmware scalars. A failed response leaves Facts untouched
        // and returns an empty note.
        var response = await _snmp.GetAsync(target, new[]
        {
            serialOid, firmwareOid,
            "1.3.6.1.4.1.14988.1.1.4.3.0", "1.3.6.1.4.1.14988.1.1.7.7.0",
        }, ct);

        if (!response.Success) return string.Empty;

        // Starts from the existing facts, or from a blank record if no earlier step produced one.
        // The record is then replaced through a with-expression rather than mutated.
        var facts = result.Facts ?? new DeviceFacts();
        var serial = response.Find(serialOid)?.AsString();
        var firmware = response.Find(firmwareOid)?.AsString();

        string? board = null;
        string? software = null;
        if (facts.SysDescription is { } sys)
        {
            // Splits sysDescr at the first space only, so "RouterOS abc-1 x" gives board "abc-1
            // x". A description that does not start with RouterOS leaves board null.
            var parts = sys.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 && parts[0].Equals("RouterOS", StringComparison.OrdinalIgnoreCase))
                board = parts[1].Trim();
        }
        software = facts.SoftwareVersion;

        // Blank SNMP strings fall back to the prior values. Board takes precedence for
        // HardwareRevision but fills Model only when Model is still null. SoftwareVersion is
        // carried over unchanged.
        result.Facts = facts with
        {
            SerialNumber = string.IsNullOrWhiteSpace(serial) ? facts.SerialNumber : serial,
            FirmwareVersion = string.IsNullOrWhiteSpace(firmware) ? facts.FirmwareVersion : firmware,
            HardwareRevision = board ?? facts.HardwareRevision,
            Model = facts.Model ?? board,
            SoftwareVersion = software,
            Vendor = DeviceVendor.MikroTik,
            VendorName = "MikroTik"
        };

        // The board name doubles as this reader's note.
        return board ?? string.Empty;
    }

    /// <summary>
    /// The gauge table (.100.1) emits one row per sensor: name, value and a unit code.
    /// Devices without the table expose scalar OIDs instead, which are read only then.
    /// </summary>
    private async Task<string> CollectHealthAsync(SnmpTarget target, DeviceCollectionResult result, CancellationToken ct)
    {
        const string nameOid = "1.3.6.1.4.1.14988.1.1.3.100.1.2";
        const string valueOid = "1.3.6.1.4.1.14988.1.1.3.100.1.3";
        const string unitOid = "1.3.6.1.4.1.14988.1.1.3.100.1.4";

        // Walks the three gauge columns together; each row is keyed by its index and holds one
        // entry per column that was present.
        var table = await _snmp.WalkTableAsync(target, new[] { nameOid, valueOid, unitOid }, ct);
        var count = 0;

        if (table.RowCount > 0)
        {
            foreach (var (index, row) in table.Rows())
            {
                var name = row.TryGetValue(nameOid, out var nm) ? nm.AsString() : null;
                var value = row.TryGetValue(valueOid, out var v) ? v.AsDouble() : null;
                var unit = row.TryGetValue(unitOid, out var u) ? u.AsInt64() : null;
                // Rows missing a name or a numeric value are skipped and not counted.
                if (name is null || value is null) continue;

                // The unit code chooses the metric kind, the scaling and the key. Readings with a
                // dedicated kind use the sensor name as key; the others are stored as CustomOid
                // under "mt." plus the name.
                switch (unit)
                {
                    case 1: // celsius
                        result.AddMetric(MetricKind.TemperatureCelsius, value.Value, MetricValueSemantics.Gauge,
                            MetricUnit.Celsius, key: name, label: name);
                        break;
                    case 2: // rpm
                        result.AddMetric(MetricKind.FanSpeedRpm, value.Value, MetricValueSemantics.Gauge,
                            MetricUnit.Rpm, key: name, label: name);
                        break;
                    case 3: // voltage
                        // Stored in tenths (e.g. 119 → 11.9 V); normalise.
                        result.AddMetric(MetricKind.VoltageVolts, value.Value / 10d, MetricValueSemantics.Gauge,
                            MetricUnit.Volts, key: name, label: name);
                        break;
                    // Code 4 is scaled by ten like voltage but is stored without a unit.
                    case 4:
                        result.AddMetric(MetricKind.CustomOid, value.Value / 10d, MetricValueSemantics.Gauge,
                            MetricUnit.None, key: $"mt.{name}", label: name);
                        break;
                    case 5: // watts
                        // Stored in tenths of a watt (e.g. 21 → 2.1 W).
                        result.AddMetric(MetricKind.CustomOid, value.Value / 10d, MetricValueSemantics.Gauge,
                            MetricUnit.Watts, key: $"mt.{name}", label: name);
                        break;
                    // Code 6 values are states. Sensors whose name mentions psu or power become
                    // PowerSupplyStatus, with 1 kept as 1 and any other value stored as 3. Other
                    // names keep the raw value as a status CustomOid.
                    case 6:
                        if (name.Contains("psu", StringComparison.OrdinalIgnoreCase)
                            || name.Contains("power", StringComparison.OrdinalIgnoreCase))
                        {
                            result.AddMetric(MetricKind.PowerSupplyStatus, value.Value == 1 ? 1 : 3,
                                MetricValueSemantics.Status, MetricUnit.None, key: name, label: name);
                        }
                        else
                        {
                            result.AddMetric(MetricKind.CustomOid, value.Value, MetricValueSemantics.Status,
                                MetricUnit.None, key: $"mt.{name}", label: name);
                        }
                        break;
                    // Unknown unit codes keep the raw, unscaled value.
                    default:
                        result.AddMetric(MetricKind.CustomOid, value.Value, MetricValueSemantics.Gauge,
                            MetricUnit.None, key: $"mt.{name}", label: name);
                        break;
                }
                count++;
            }

            // Returned whenever the table had rows, so a table whose rows were all skipped yields
            // "0 health" rather than an empty note.
            return $"{count} health";
        }

        // Fallback path: the table was empty, so one GET fetches the scalar health OIDs, and count
        // is still 0 at this point.
        var scalars = await _snmp.GetAsync(target, new[]
        {
            "1.3.6.1.4.1.14988.1.1.3.10.0", "1.3.6.1.4.1.14988.1.1.3.11.0", "1.3.6.1.4.1.14988.1.1.3.7.0",
            "1.3.6.1.4.1.14988.1.1.3.6.0", "1.3.6.1.4.1.14988.1.1.3.8.0", "1.3.6.1.4.1.14988.1.1.3.13.0",
            "1.3.6.1.4.1.14988.1.1.3.12.0", "1.3.6.1.4.1.14988.1.1.3.17.0", "1.3.6.1.4.1.14988.1.1.3.18.0",
            "1.3.6.1.4.1.14988.1.1.3.15.0", "1.3.6.1.4.1.14988.1.1.3.16.0",
        }, ct);

        if (!scalars.Success) return string.Empty;

        // Local helper for the scalar temperatures. Values are in tenths of a degree, so 415
        // becomes 41.5 °C; zero, negative and absent readings are skipped.
        void Scalar(string oid, string key, string label)
        {
            var value = scalars.Find(oid)?.AsDouble();
            if (value is not null && value > 0)
            {
                result.AddMetric(MetricKind.TemperatureCelsius, value.Value / 10d, MetricValueSemantics.Gauge, MetricUnit.Celsius,
                    key: key, label: label);
                count++;
            }
        }

        Scalar("1.3.6.1.4.1.14988.1.1.3.10.0", "temperature", "Temperature");
        Scalar("1.3.6.1.4.1.14988.1.1.3.11.0", "cpu-temperature", "CPU temperature");
        Scalar("1.3.6.1.4.1.14988.1.1.3.7.0", "board-temperature", "Board temperature");
        // Two scalars share the label "CPU temperature" but keep distinct keys.
        Scalar("1.3.6.1.4.1.14988.1.1.3.6.0", "cpu-temperature2", "CPU temperature");

        var voltage = scalars.Find("1.3.6.1.4.1.14988.1.1.3.8.0")?.AsDouble();
        // Voltage, power and fan readings are recorded only when above zero. Voltage and power are
        // in tenths, while fan speeds are raw RPM.
        if (voltage is > 0)
        {
            result.AddMetric(MetricKind.VoltageVolts, voltage.Value / 10d, MetricValueSemantics.Gauge, MetricUnit.Volts,
                key: "voltage", label: "Voltage");
            count++;
        }

        var watts = scalars.Find("1.3.6.1.4.1.14988.1.1.3.12.0")?.AsDouble();
        if (watts is > 0)
        {
            result.AddMetric(MetricKind.CustomOid, watts.Value / 10d, MetricValueSemantics.Gauge, MetricUnit.Watts,
                key: "mt.power-consumption", label: "Power consumption");
            count++;
        }

        var fan = scalars.Find("1.3.6.1.4.1.14988.1.1.3.17.0")?.AsDouble();
        if (fan is > 0)
        {
            result.AddMetric(MetricKind.FanSpeedRpm, fan.Value, MetricValueSemantics.Gauge, MetricUnit.Rpm,
                key: "fan1", label: "Fan 1");
            count++;
        }
        var fan2 = scalars.Find("1.3.6.1.4.1.14988.1.1.3.18.0")?.AsDouble();
        if (fan2 is > 0)
        {
            result.AddMetric(MetricKind.FanSpeedRpm, fan2.Value, MetricValueSemantics.Gauge, MetricUnit.Rpm,
                key: "fan2", label: "Fan 2");
            count++;
        }

        var psu1 = scalars.Find("1.3.6.1.4.1.14988.1.1.3.15.0")?.AsDouble();
        // Supply states are recorded whenever present, zero included. They use the same mapping as
        // the table path: 1 stays 1 and any other value becomes 3.
        if (psu1 is not null)
        {
            result.AddMetric(MetricKind.PowerSupplyStatus, psu1.Value == 1 ? 1 : 3, MetricValueSemantics.Status,
                MetricUnit.None, key: "psu1", label: "Power supply 1");
            count++;
        }
        var psu2 = scalars.Find("1.3.6.1.4.1.14988.1.1.3.16.0")?.AsDouble();
        if (psu2 is not null)
        {
            result.AddMetric(MetricKind.PowerSupplyStatus, psu2.Value == 1 ? 1 : 3, MetricValueSemantics.Status,
                MetricUnit.None, key: "psu2", label: "Power supply 2");
            count++;
        }

        // Unlike the table path, an empty scalar result returns an empty note.
        return count > 0 ? $"{count} health" : string.Empty;
    }

    /// <summary>
    /// Registration table rows are grouped per radio (last OID index) into client
    /// counts and average signal; the access-point table adds noise floor and CCQ,
    /// and the CAPsMAN table adds managed and authenticated client counts.
    /// </summary>
    private async Task<string> CollectWirelessAsync(SnmpTarget target, DeviceCollectionResult result, CancellationToken ct)
    {
        const string signalOid = "1.3.6.1.4.1.14988.1.1.1.2.1.3";
        const string noiseFloorOid = "1.3.6.1.4.1.14988.1.1.1.3.1.9";
        const string ccqOid = "1.3.6.1.4.1.14988.1.1.1.3.1.10";
        const string capsClientsOid = "1.3.6.1.4.1.14988.1.1.1.4.1.6";
        const string capsAuthOid = "1.3.6.1.4.1.14988.1.1.1.4.1.7";

        var hostTotal = 0;
        // Registration table: one row per associated client.
        var registration = await _snmp.WalkTableAsync(target, new[]
        {
            signalOid, "1.3.6.1.4.1.14988.1.1.1.2.1.8", "1.3.6.1.4.1.14988.1.1.1.2.1.9",
        }, ct);

        if (registration.RowCount > 0)
        {
            var perRadio = new Dictionary<int, (int Clients, List<double> Signals)>();

            foreach (var (oid, row) in registration.Rows())
            {
                // The last index component of the row identifies the radio.
                var radio = OidHelper.LastIndex(oid);
                var signal = row.TryGetValue(signalOid, out var s) ? s.AsDouble() : null;

                if (!perRadio.TryGetValue(radio, out var value))
                    value = (0, new List<double>());
                value.Clients++;
                if (signal is not null)
                    value.Signals.Add(signal.Value);
                // The tuple is a value copy, so the incremented client count only persists through
                // this write-back.
                perRadio[radio] = value;
            }

            // Clients counts every row, including rows without a signal, while the average uses
            // only rows that reported one. Example: signals of -60, -65 and -71 average -65.33,
            // which rounds to -65.3.
            foreach (var (radio, value) in perRadio)
            {
                result.AddMetric(MetricKind.WirelessClientCount, value.Clients, MetricValueSemantics.Gauge,
                    MetricUnit.Count, ifIndex: radio);
                if (value.Signals.Count > 0)
                    result.AddMetric(MetricKind.WirelessSignalDbm, Math.Round(value.Signals.Average(), 1), MetricValueSemantics.Gauge,
                        MetricUnit.Dbm, ifIndex: radio);
                hostTotal += value.Clients;
            }
        }

        // The access-point table is walked whether or not any registrations were found. Each
        // column present becomes a per-index metric.
        var apTable = await _snmp.WalkTableAsync(target, new[] { noiseFloorOid, ccqOid }, ct);
        foreach (var (oid, row) in apTable.Rows())
        {
            var index = OidHelper.LastIndex(oid);
            var noise = row.TryGetValue(noiseFloorOid, out var nf) ? nf.AsDouble() : null;
            var ccq = row.TryGetValue(ccqOid, out var q) ? q.AsDouble() : null;

            if (noise is not null)
                result.AddMetric(MetricKind.WirelessNoiseFloorDbm, noise.Value, MetricValueSemantics.Gauge,
                    MetricUnit.Dbm, ifIndex: index);
            if (ccq is not null)
                result.AddMetric(MetricKind.WirelessTxCcq, ccq.Value, MetricValueSemantics.Gauge,
                    MetricUnit.Percent, ifIndex: index);
        }

        // CAPsMAN table: per-index client counts go under key "capsman", which keeps them apart
        // from the per-radio counts recorded above.
        var capsTable = await _snmp.WalkTableAsync(target, new[]
        {
            capsClientsOid, capsAuthOid, "1.3.6.1.4.1.14988.1.1.1.4.1.5",
        }, ct);
        var capsTotal = 0;
        foreach (var (oid, row) in capsTable.Rows())
        {
            var index = OidHelper.LastIndex(oid);
            var clients = row.TryGetValue(capsClientsOid, out var c) ? c.AsDouble() : null;
            var auth = row.TryGetValue(capsAuthOid, out var a) ? a.AsDouble() : null;

            if (clients is not null)
            {
                result.AddMetric(MetricKind.WirelessClientCount, clients.Value, MetricValueSemantics.Gauge,
                    MetricUnit.Count, key: "capsman", ifIndex: index);
                // The cast truncates any fractional part before the value is added to the CAPsMAN
                // total.
                capsTotal += (int)clients.Value;
            }

            if (auth is not null)
                result.AddMetric(MetricKind.CustomOid, auth.Value, MetricValueSemantics.Gauge,
                    MetricUnit.Count, key: "mt.capsman.auth", ifIndex: index, label: "CAPsMAN authenticated clients");
        }

        // The combined total is recorded only when positive, so a device with no clients anywhere
        // gets no total metric and an empty note.
        if (hostTotal + capsTotal > 0)
            result.AddMetric(MetricKind.WirelessClientCount, hostTotal + capsTotal, MetricValueSemantics.Gauge,
                MetricUnit.Count, key: "total", label: "Wireless clients");

        return hostTotal + capsTotal > 0 ? $"{hostTotal + capsTotal} wireless clients" : string.Empty;
    }

    private async Task<string> CollectQueuesAsync(SnmpTarget target, DeviceCollectionResult result, CancellationToken ct)
    {
        // Simple-queue table: name, bytes-in/out, packets-in/out, drops-in/out.
        const string names = "1.3.6.1.4.1.14988.1.1.2.1.1.2";
        const string bytesIn = "1.3.6.1.4.1.14988.1.1.2.1.1.8";
        const string bytesOut = "1.3.6.1.4.1.14988.1.1.2.1.1.9";
        const string packetsIn = "1.3.6.1.4.1.14988.1.1.2.1.1.10";
        const string packetsOut = "1.3.6.1.4.1.14988.1.1.2.1.1.11";
        const string dropsIn = "1.3.6.1.4.1.14988.1.1.2.1.1.14";
        const string dropsOut = "1.3.6.1.4.1.14988.1.1.2.1.1.15";

        var table = await _snmp.WalkTableAsync(target,
            new[] { names, bytesIn, bytesOut, packetsIn, packetsOut, dropsIn, dropsOut }, ct);

        var count = 0;
        foreach (var (index, row) in table.Rows())
        {
            // A row without a name falls back to "queue" plus its row index. The name forms both
            // the metric keys and the labels.
            var name = row.TryGetValue(names, out var n) ? n.AsString() : "queue" + index;
            var key = $"queue.{name}";

            // Captures the current row and writes directly to result.Metrics, so the counter
            // semantics can follow the SNMP type. Counter64 values stay Counter64, and any other
            // numeric type is treated as Counter32.
            void Counter(string oid, MetricKind kind, string k, string label, MetricUnit unit)
            {
                if (row.TryGetValue(oid, out var v) && v.AsDouble() is { } value)
                    result.Metrics.Add(new CollectedMetric
                    {
                        Kind = kind, Key = k, Label = label, Value = value, Unit = unit,
                        Semantics = v.Type == SnmpDataType.Counter64 ? MetricValueSemantics.Counter64 : MetricValueSemantics.Counter32
                    });
            }

            // Bytes, packets and drops reuse the same .in and .out keys and are distinguished only
            // by their metric kind.
            Counter(bytesIn, MetricKind.QueueBytes, key + ".in", $"{name} bytes in", MetricUnit.Bytes);
            Counter(bytesOut, MetricKind.QueueBytes, key + ".out", $"{name} bytes out", MetricUnit.Bytes);
            Counter(packetsIn, MetricKind.QueuePackets, key + ".in", $"{name} packets in", MetricUnit.Packets);
            Counter(packetsOut, MetricKind.QueuePackets, key + ".out", $"{name} packets out", MetricUnit.Packets);
            Counter(dropsIn, MetricKind.QueueDroppedPackets, key + ".in", $"{name} drops in", MetricUnit.Packets);
            Counter(dropsOut, MetricKind.QueueDroppedPackets, key + ".out", $"{name} drops out", MetricUnit.Packets);
            // Every row counts as a queue, even when none of its counters were numeric.
            count++;
        }

        return count > 0 ? $"{count} queues" : string.Empty;
    }

    /// <summary>
    /// PoE monitor: status and wattage per port. The port index is the
    /// suffix of the OID so interfaces table rows can be matched by ifIndex.
    /// </summary>
    private async Task<string> CollectPoeAsync(SnmpTarget target, DeviceCollectionResult result, CancellationToken ct)
    {
        const string nameOid = "1.3.6.1.4.1.14988.1.1.15.1.1.2";
        const string statusOid = "1.3.6.1.4.1.14988.1.1.15.1.1.3";
        const string powerDrawnOid = "1.3.6.1.4.1.14988.1.1.15.1.1.6";

        // One walk returns name, status and drawn power per port row.
        var table = await _snmp.WalkTableAsync(target, new[] { nameOid, statusOid, powerDrawnOid }, ct);

        var count = 0;
        double total = 0;
        foreach (var (oid, row) in table.Rows())
        {
            var index = OidHelper.LastIndex(oid);
            var port = row.TryGetValue(nameOid, out var n) ? n.AsString() : "ether" + oid;
            var status = row.TryGetValue(statusOid, out var s) ? s.AsInt64() : null;
            var watts = row.TryGetValue(powerDrawnOid, out var w) ? w.AsDouble() : null;

            // Power is in tenths of a watt, so 45 becomes 4.5 W. Only positive draws are recorded
            // and added to the device total.
            if (watts is not null && watts.Value > 0)
            {
                var value = watts.Value / 10d;
                result.AddMetric(MetricKind.PoePortPowerWatts, value, MetricValueSemantics.Gauge, MetricUnit.Watts,
                    key: port, ifIndex: index, label: port);
                total += value;
            }

            if (status is not null)
            {
                // Codes 1 to 3 pass through unchanged, codes 4 to 7 collapse to 4, and anything
                // else becomes 0.
                var code = status.Value switch
                {
                    1 => 1,
                    2 => 2,
                    3 => 3,
                    4 or 5 or 6 or 7 => 4,
                    _ => 0,
                };
                result.AddMetric(MetricKind.CustomOid, code, MetricValueSemantics.Status,
                    MetricUnit.None, key: $"mt.poe.status.{port}", ifIndex: index, label: $"{port} PoE status");
            }
            // Every row counts as a port, whether or not it drew power or reported a status.
            count++;
        }

        // The device total is written only when some port drew power, rounded to one decimal. For
        // example, ports drawing 4.5 W and 12.3 W give 16.8 W.
        if (total > 0)
            result.AddMetric(MetricKind.PoeConsumedWatts, Math.Round(total, 1), MetricValueSemantics.Gauge, MetricUnit.Watts);

        return count > 0 ? $"{count} poe ports" : string.Empty;
    }

    private async Task<string> CollectNeighborsAsync(SnmpTarget target, DeviceCollectionResult result, CancellationToken ct)
    {
        const string address = "1.3.6.1.4.1.14988.1.1.11.1.1.2";       // 4-byte IP
        const string chassis = "1.3.6.1.4.1.14988.1.1.11.1.1.3";
        const string description = "1.3.6.1.4.1.14988.1.1.11.1.1.4";
        const string platform = "1.3.6.1.4.1.14988.1.1.11.1.1.5";
        const string systemName = "1.3.6.1.4.1.14988.1.1.11.1.1.6";
        const string ifaceOid = "1.3.6.1.4.1.14988.1.1.11.1.1.8";

        var table = await _snmp.WalkTableAsync(target,
            new[] { address, chassis, description, platform, systemName, ifaceOid }, ct);

        var count = 0;
        foreach (var (index, row) in table.Rows())
        {
            // The chassis value is formatted as a MAC address when it reads as one, and is
            // otherwise taken as text.
            var chassisId = row.TryGetValue(chassis, out var c) ? c.AsMacAddress() ?? c.AsString() : null;
            var name = row.TryGetValue(systemName, out var sysName) ? sysName.AsString() : null;
            // A neighbor is kept only if it has at least a chassis ID or a system name.
            if (chassisId is null && name is null) continue;

            string? ip = null;
            // An address of exactly four raw bytes becomes dotted-quad text through IPAddress. Any
            // other form falls back to the value's string rendering.
            if (row.TryGetValue(address, out var ipv) && ipv.RawBytes is { Length: 4 } bytes)
                ip = new IPAddress(bytes).ToString();
            else if (row.TryGetValue(address, out var ipFallback))
                ip = ipFallback.AsString();

            // Columns absent from the row leave the matching snapshot fields null, including
            // LocalIfIndex.
            result.Neighbors.Add(new NeighborSnapshot
            {
                Protocol = TopologyProtocol.MikroTikNeighbor,
                LocalIfIndex = row.TryGetValue(ifaceOid, out var i) ? (int?)i.AsInt64() : null,
                RemoteChassisId = chassisId,
                RemoteSystemName = name,
                RemoteManagementAddress = ip,
                RemotePlatform = row.TryGetValue(platform, out var p) ? p.AsString() : null,
                RemoteSystemDescription = row.TryGetValue(description, out var d) ? d.AsString() : null,
            });
            count++;
        }

        // NeighborsCollected is only ever raised here, never cleared, so an empty walk leaves its
        // earlier value alone.
        if (count > 0) result.NeighborsCollected = true;
        return count > 0 ? $"{count} neighbors" : string.Empty;
    }

    // ------------------------------------------------------------------ API

    private async Task<string> CollectViaApiAsync(CollectorContext context)
    {
        var result = context.Result;

        try
        {
            // The connection is disposed when the method exits, whether it succeeds or fails. Any
            // failure other than cancellation is caught below.
            await using var api = await _apiFactory.ConnectAsync(context.Device, context.ApiCredential!, context.CancellationToken);

            // Only the first sentence from /system/resource is used. If there is none, facts and
            // metrics are left untouched, but the routerboard is still read.
            var resource = (await api.PrintAsync("/system/resource", "version,board-name,cpu-load,free-memory,total-memory,free-hdd-space,total-hdd-space,uptime,architecture-name,cpu,cpu-count,cpu-frequency",
                ct: context.CancellationToken)).FirstOrDefault();

            if (resource is not null)
            {
                var facts = result.Facts ?? new DeviceFacts();
                // API values take precedence for SoftwareVersion and HardwareRevision, while Model
                // is filled only if it is still null.
                result.Facts = facts with
                {
                    SoftwareVersion = resource["version"] ?? facts.SoftwareVersion,
                    HardwareRevision = resource["board-name"] ?? facts.HardwareRevision,
                    Model = facts.Model ?? resource["board-name"],
                    Vendor = DeviceVendor.MikroTik,
                    VendorName = "MikroTik"
                };

                // CPU load is added only if no unkeyed CPU metric exists yet, so an earlier value
                // wins. Keyed CPU metrics do not block it.
                if (resource.GetDouble("cpu-load") is { } cpuLoad && !result.Metrics.Any(m => m.Kind == MetricKind.CpuUtilizationPercent && m.Key is null))
                    result.AddMetric(MetricKind.CpuUtilizationPercent, cpuLoad, MetricValueSemantics.Gauge, MetricUnit.Percent);

                // total > 0 guards the division. Skipped when any MemoryUsedPercent metric already
                // exists, whatever its key. Example: total 256 MiB, free 64 MiB → used 192 MiB,
                // 75.0 %.
                if (resource.GetDouble("free-memory") is { } free && resource.GetDouble("total-memory") is { } total && total > 0
                    && !result.Metrics.Any(m => m.Kind == MetricKind.MemoryUsedPercent))
                {
                    var used = total - free;
                    result.AddMetric(MetricKind.MemoryUsedPercent, Math.Round(100d * used / total, 1), MetricValueSemantics.Gauge, MetricUnit.Percent);
                    result.AddMetric(MetricKind.MemoryUsedBytes, used, MetricValueSemantics.Gauge, MetricUnit.Bytes);
                    result.AddMetric(MetricKind.MemoryTotalBytes, total, MetricValueSemantics.Gauge, MetricUnit.Bytes);
                }

                // Storage follows the same rule as memory and is filed under key "flash". Example:
                // a total of 16 MiB with 4 MiB free gives 12 MiB used, which is 75.0 %.
                if (resource.GetDouble("free-hdd-space") is { } freeDisk && resource.GetDouble("total-hdd-space") is { } totalDisk && totalDisk > 0
                    && !result.Metrics.Any(m => m.Kind == MetricKind.StorageUsedPercent))
                {
                    var used = totalDisk - freeDisk;
                    result.AddMetric(MetricKind.StorageUsedPercent, Math.Round(100d * used / totalDisk, 1), MetricValueSemantics.Gauge, MetricUnit.Percent, key: "flash", label: "Flash");
                    result.AddMetric(MetricKind.StorageUsedBytes, used, MetricValueSemantics.Gauge, MetricUnit.Bytes, key: "flash", label: "Flash");
                    result.AddMetric(MetricKind.StorageTotalBytes, totalDisk, MetricValueSemantics.Gauge, MetricUnit.Bytes, key: "flash", label: "Flash");
                }
            }

            var routerboard = (await api.PrintAsync("/system/routerboard", "serial-number,model,current-firmware,upgrade-firmware", ct: context.CancellationToken)).FirstOrDefault();
            // Routerboard values are merged only when Facts exists, which is the case once the
            // SNMP system facts or the resource step above have set it. Non-null values replace
            // the serial, model and firmware, so this model overrides the one from the resource
            // step.
            if (routerboard is not null && result.Facts is not null)
            {
                result.Facts = result.Facts with
                {
                    SerialNumber = routerboard["serial-number"] ?? result.Facts.SerialNumber,
                    Model = routerboard["model"] ?? result.Facts.Model,
                    FirmwareVersion = routerboard["current-firmware"] ?? result.Facts.FirmwareVersion
                };
            }

            // Routing reuses the open connection and needs both the per-run table switch and its
            // own template flag.
            if (context.CollectTables && context.Template.CollectRoutingNeighbors)
                await CollectApiRoutingAsync(api, result, context.CancellationToken);

            return "api ok";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Logged at debug level only, while the exception message itself goes into the
            // collector note. Cancellation is not caught and propagates to the caller.
            _logger.LogDebug(ex, "RouterOS API collection failed for {Device}.", context.Device.Name);
            return "api failed: " + ex.Message;
        }
    }

    /// <summary>
    /// OSPF and BGP sit in separate try blocks, so a RouterOsException in one still lets the other
    /// run. Other exception types reach the catch in CollectViaApiAsync.
    /// </summary>
    private static async Task CollectApiRoutingAsync(IRouterOsClient api, DeviceCollectionResult result, CancellationToken ct)
    {
        try
        {
            var ospf = await api.PrintAsync("/routing/ospf/neighbor", "router-id,address,state,instance,area", ct: ct);
            foreach (var sentence in ospf)
            {
                // A missing state is treated as "down". Full maps to 8, 2-Way to 4 and everything
                // else to 1, while StateName keeps the lowercased text.
                var state = sentence["state"] ?? "down";
                result.RoutingNeighbors.Add(new RoutingNeighborSnapshot
                {
                    Protocol = "ospf",
                    NeighborId = sentence["router-id"] ?? sentence["address"] ?? "unknown",
                    NeighborAddress = sentence["address"],
                    State = state.Equals("Full", StringComparison.OrdinalIgnoreCase) ? 8
                          : state.Equals("2-Way", StringComparison.OrdinalIgnoreCase) ? 4 : 1,
                    StateName = state.ToLowerInvariant(),
                    Area = sentence["area"] ?? sentence["instance"]
                });
            }
            // The count covers every sentence returned, whatever its state.
            result.AddMetric(MetricKind.OspfNeighborCount, ospf.Count, MetricValueSemantics.Gauge, MetricUnit.Count, key: "api");
        }
        catch (RouterOsException) { }

        try
        {
            var bgp = await api.PrintAsync("/routing/bgp/session", "name,remote.address,remote.as,established,uptime,prefix-count", ct: ct);
            // If the session path returns nothing, the peer path is tried instead. The two use
            // different field names, which the ?? chains below cover.
            if (bgp.Count == 0)
                bgp = await api.PrintAsync("/routing/bgp/peer", "name,remote-address,remote-as,state,uptime,prefix-count", ct: ct);

            foreach (var sentence in bgp)
            {
                // A sentence counts as established if either its boolean established field is set
                // or its state field reads established.
                var established = sentence.GetBool("established")
                                  || string.Equals(sentence["state"], "established", StringComparison.OrdinalIgnoreCase);
                // Anything after a slash is dropped, so "x/y" keeps "x". The lookup falls back to
                // the name and then to "unknown".
                var neighbor = sentence["remote.address"] ?? sentence["remote-address"] ?? sentence["name"] ?? "unknown";
                // State is 6 when established and 1 otherwise. RemoteAsn is null when neither AS
                // field parses as a number.
                result.RoutingNeighbors.Add(new RoutingNeighborSnapshot
                {
                    Protocol = "bgp",
                    NeighborId = neighbor.Split('/')[0],
                    NeighborAddress = neighbor.Split('/')[0],
                    State = established ? 6 : 1,
                    StateName = established ? "established" : (sentence["state"] ?? "idle").ToLowerInvariant(),
                    RemoteAsn = long.TryParse(sentence["remote.as"] ?? sentence["remote-as"], out var asn) ? asn : null,
                    PrefixesReceived = sentence.GetInt64("prefix-count")
                });
            }
            // Counts every session or peer returned, established or not.
            result.AddMetric(MetricKind.BgpPeerCount, bgp.Count, MetricValueSemantics.Gauge, MetricUnit.Count, key: "api");
        }
        catch (RouterOsException) { }
    }
}
