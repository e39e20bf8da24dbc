/*
 * Turns one device's SNMP data into metric values on the shared DeviceCollectionResult during a
 * poll. CollectAsync runs four passes in order: batched GETs for scalar template metrics and
 * scalar custom OIDs, one walk per tabular template metric, one walk per tabular custom OID, and
 * then a Host Resources storage table walk when the template asks for memory or storage. Each
 * binding goes through Emit, which applies scale and offset, resolves Auto semantics from the SNMP
 * type and appends the metric to the result. Responses that report failure are skipped rather than
 * ending the poll, and the running count of emitted values is written to the collector notes under
 * this collector's name.
 */
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Services.Polling.Collectors;

/// <summary>
/// Collects the per-device-type template metrics (standard MIB-2 scalars, table walks) plus the
/// operator's CustomOids. Host Resources MIB memory and storage are collected here too.
/// </summary>
public sealed class TemplateMetricCollector : IMetricCollector
{
    private readonly ISnmpClient _snmp;

    public TemplateMetricCollector(ISnmpClient snmp)
    {
        _snmp = snmp;
    }

    public string Name => "template";
    public int Order => 30;

    /// <summary>
    /// Requires the result to already mark SNMP as reachable and a non-null SnmpTarget, which
    /// CollectAsync and CollectHostResourcesStorageAsync rely on when they use the null-forgiving
    /// operator.
    /// </summary>
    public bool AppliesTo(CollectorContext context) =>
        context.Device.IsSnmpEnabled && context.SnmpTarget is not null && context.Result.SnmpReachable;

    public async Task CollectAsync(CollectorContext context)
    {
        var target = context.SnmpTarget!;
        var ct = context.CancellationToken;
        var result = context.Result;
        var collected = 0;

        // 1) Scalar template metrics — batch GETs, 20 OIDs at a time
        var scalarMetrics = context.Template.Metrics
            .Where(m => m.IsEnabled && !m.IsTabular && string.IsNullOrEmpty(m.Expression))
            .ToList();
        // The same EnsureScalar form is used when matching response bindings further down, so a
        // binding is only attributed if its OID equals this normalized form.
        var scalarOids = scalarMetrics.Select(m => OidHelper.EnsureScalar(m.Oid)).ToList();

        var customScalars = context.CustomOids.Where(c => c.IsEnabled && !c.IsTabular).ToList();
        scalarOids.AddRange(customScalars.Select(c => OidHelper.EnsureScalar(c.Oid)));

        if (scalarOids.Count > 0)
        {
            // Duplicate OIDs are dropped before splitting. For example, 45 distinct OIDs give
            // batches of 20, 20 and 5, and a failed batch loses only its own OIDs.
            foreach (var batch in scalarOids.Distinct().Chunk(20))
            {
                var response = await _snmp.GetAsync(target, batch, ct);
                if (!response.Success)
                {
                    continue; // misconfigured OID shouldn't sink the poll
                }

                foreach (var vb in response.VarBinds.Where(v => !v.IsError))
                {
                    // Template metrics are searched first. When a template metric and a custom OID
                    // share an OID, only the template metric is emitted, and that custom entry is
                    // not updated.
                    var metricDef = scalarMetrics.FirstOrDefault(m => OidHelper.EnsureScalar(m.Oid) == vb.Oid);
                    if (metricDef is not null)
                    {
                        if (Emit(result, metricDef.Kind, metricDef.Key, metricDef.DisplayName, vb,
                                metricDef.Semantics, metricDef.Unit, metricDef.Scale, metricDef.Offset))
                        {
                            collected++;
                        }
                    }
                    else
                    {
                        var custom = customScalars.FirstOrDefault(c => OidHelper.EnsureScalar(c.Oid) == vb.Oid);
                        if (custom is not null)
                        {
                            if (Emit(result, MetricKind.CustomOid, custom.Key, custom.Name, vb,
                                    custom.Semantics, custom.Unit, custom.Scale, custom.Offset))
                            {
                                collected++;
                            }

                            // These are stamped even when Emit returned false, for example for a
                            // non-numeric binding without Text semantics.
                            custom.LastTextValue = vb.AsString();
                            custom.LastPolledUtc = DateTime.UtcNow;
                        }
                    }
                }
            }
        }

        // 2) Tabular template metrics — one walk per metric. Metrics under the vendor arms are skipped.
        foreach (var metric in context.Template.Metrics.Where(m => m.IsEnabled && m.IsTabular
                     && string.IsNullOrEmpty(m.Expression)))
        {
            // Tabular metrics rooted under these two enterprise arms are left out of this pass
            // entirely.
            if (OidHelper.IsUnder(metric.Oid, "1.3.6.1.4.1.9")
                || OidHelper.IsUnder(metric.Oid, "1.3.6.1.4.1.14988"))
            {
                continue;
            }

            var response = await _snmp.WalkAsync(target, metric.Oid, ct);
            if (!response.Success)
            {
                continue;
            }

            var rows = response.VarBinds.Where(v => !v.IsError).ToList();
            if (rows.Count == 0)
            {
                continue;
            }

            // hrProcessorLoad: average across processors into one summary, plus per-processor series when multi-CPU.
            if (metric.Oid == "1.3.6.1.2.1.25.3.3.1.2")
            {
                // Non-numeric rows are dropped before averaging, so the index i used below is the
                // position in this filtered list, not the row's table index.
                var loads = rows.Select(r => r.AsDouble()).Where(v => v.HasValue).Select(v => v!.Value).ToList();
                if (loads.Count > 0)
                {
                    // Example: loads 10, 20 and 35 give one CpuUtilizationPercent value of 21.7.
                    result.AddMetric(MetricKind.CpuUtilizationPercent, Math.Round(loads.Average(), 1),
                        MetricValueSemantics.Auto, MetricUnit.Percent);
                    collected++;
                    // A single processor yields only the summary value. With two or more
                    // processors, series keyed hr.cpu.0, hr.cpu.1 and so on are added, but only
                    // the summary counts toward collected.
                    if (loads.Count > 1)
                    {
                        for (var i = 0; i < loads.Count; i++)
                        {
                            result.AddMetric(MetricKind.CustomOid, loads[i], MetricValueSemantics.Auto, MetricUnit.Percent,
                                key: $"hr.cpu.{i}", label: $"CPU {i}");
                        }
                    }
                }

                continue;
            }

            foreach (var vb in rows)
            {
                // Preserve interface association for ifTable rows: extract the ifIndex suffix.
                var suffix = OidHelper.SuffixAfter(vb.Oid, metric.Oid) ?? OidHelper.LastIndex(vb.Oid).ToString();
                // The suffix is whatever follows the metric root in the row OID, falling back to
                // the last sub-identifier. For example, row root.7 gives "7", which becomes
                // ifIndex 7 when IndexIsIfIndex is set; a suffix like "1.2" fails to parse and
                // leaves ifIndex null.
                int? ifIndex = metric.IndexIsIfIndex && int.TryParse(suffix, out var ii) ? ii : null;
                // A single-row, non-custom metric keeps its bare key. Emit then stores a null Key
                // for it unless that key already contains a dot.
                var uniqueKey = metric.Kind == MetricKind.CustomOid || rows.Count > 1
                    ? $"{metric.Key}.{suffix}"
                    : metric.Key;
                if (Emit(result, metric.Kind, uniqueKey, $"{metric.DisplayName} {suffix}", vb,
                        metric.Semantics, metric.Unit, metric.Scale, metric.Offset, ifIndex))
                {
                    collected++;
                }
            }
        }

        // 3) OID-tree-serving custom OIDs — treat the configured OID as a root and emit one series per row.
        foreach (var custom in context.CustomOids.Where(c => c.IsEnabled && c.IsTabular))
        {
            // Unlike template tables, every row is suffixed into its own key, even when the walk
            // returns one row.
            var response = await _snmp.WalkAsync(target, custom.Oid, ct);
            if (!response.Success)
            {
                continue;
            }

            // Emit every row under the root as a scalar series, regardless of row counts.
            foreach (var vb in response.VarBinds.Where(v => !v.IsError))
            {
                var suffix = OidHelper.SuffixAfter(vb.Oid, custom.Oid) ?? OidHelper.LastIndex(vb.Oid).ToString();
                if (Emit(result, MetricKind.CustomOid, $"{custom.Key}.{suffix}", $"{custom.Name} {suffix}", vb,
                        custom.Semantics, custom.Unit, custom.Scale, custom.Offset))
                {
                    collected++;
                }
            }

            // Set after any successful walk, even one that returned no rows; a failed walk leaves
            // the previous time.
            custom.LastPolledUtc = DateTime.UtcNow;
        }

        // 4) Generic Host Resources MIB — memory and storage
        if (context.Template.CollectMemory || context.Template.CollectStorage)
        {
            collected += await CollectHostResourcesStorageAsync(context);
        }

        // The note is overwritten on each poll, for example "12 values".
        result.CollectorNotes[Name] = $"{collected} values";
    }

    private async Task<int> CollectHostResourcesStorageAsync(CollectorContext context)
    {
        var target = context.SnmpTarget!;
        var result = context.Result;
        var ct = context.CancellationToken;

        SnmpTable table;
        try
        {
            // The five storage columns are walked together as one table, and the loop below reads
            // them per row index.
            table = await _snmp.WalkTableAsync(target,
                [
                    "1.3.6.1.2.1.25.2.3.1.2",          // type OID
                    "1.3.6.1.2.1.25.2.3.1.3",          // description
                    "1.3.6.1.2.1.25.2.3.1.4",          // allocation unit
                    "1.3.6.1.2.1.25.2.3.1.5",          // size (units)
                    "1.3.6.1.2.1.25.2.3.1.6"           // used (units)
                ],
                ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation contributes zero values; cancellation still
            // propagates to the caller.
            return 0;
        }

        if (table.RowCount == 0)
        {
            return 0;
        }

        var collected = 0;
        var memEmitted = false;

        foreach (var (index, cols) in table.Rows())
        {
            var typeOid = cols.TryGetValue("1.3.6.1.2.1.25.2.3.1.2", out var typeVb) ? typeVb.AsString() : null;
            var desc = cols.TryGetValue("1.3.6.1.2.1.25.2.3.1.3", out var descVb) ? descVb.AsString() : index;
            // A missing or non-integer allocation unit defaults to 1. Size and used default to 0,
            // which makes the row skipped below.
            var allocUnit = cols.TryGetValue("1.3.6.1.2.1.25.2.3.1.4", out var allocVb) ? allocVb.AsInt64() ?? 1 : 1L;
            var size = cols.TryGetValue("1.3.6.1.2.1.25.2.3.1.5", out var sizeVb) ? sizeVb.AsInt64() ?? 0 : 0L;
            var used = cols.TryGetValue("1.3.6.1.2.1.25.2.3.1.6", out var usedVb) ? usedVb.AsInt64() ?? 0 : 0L;

            // Skipping non-positive sizes also keeps totalBytes from being zero in the percentage
            // below.
            if (size <= 0)
            {
                continue;
            }

            // Example: allocation unit 4096, size 1000 and used 250 give 4,096,000 total bytes,
            // 1,024,000 used bytes and 25.0 percent.
            var totalBytes = (double)size * allocUnit;
            var usedBytes = (double)used * allocUnit;
            var pct = Math.Round(100d * usedBytes / totalBytes, 1);

            // A row counts as RAM by the type OID the code checks here, or by one of these
            // description matches.
            var isRam = typeOid == "1.3.6.1.2.1.25.2.1.2"
                        || (desc?.Contains("physical memory", StringComparison.OrdinalIgnoreCase) == true
                            || desc?.Equals("main memory", StringComparison.OrdinalIgnoreCase) == true
                            || desc?.Equals("RAM", StringComparison.OrdinalIgnoreCase) == true);

            // Only the first RAM row emits memory values. Later RAM rows, or every RAM row when
            // CollectMemory is off, fall through to the storage test and are stored as storage if
            // their type or description matches.
            if (isRam && context.Template.CollectMemory && !memEmitted)
            {
                result.AddMetric(MetricKind.MemoryUsedPercent, pct, MetricValueSemantics.Auto, MetricUnit.Percent);
                result.AddMetric(MetricKind.MemoryUsedBytes, usedBytes, MetricValueSemantics.Auto, MetricUnit.Bytes);
                result.AddMetric(MetricKind.MemoryTotalBytes, totalBytes, MetricValueSemantics.Auto, MetricUnit.Bytes);
                memEmitted = true;
                collected += 3;
            }
            else if ((typeOid == "1.3.6.1.2.1.25.2.1.4"
                      || desc?.StartsWith("/", StringComparison.Ordinal) == true
                      || desc?.Contains(":\\", StringComparison.Ordinal) == true
                      || desc?.Contains("flash", StringComparison.OrdinalIgnoreCase) == true
                      || desc?.Contains("disk", StringComparison.OrdinalIgnoreCase) == true)
                     && context.Template.CollectStorage)
            {
                // Skip virtual memory and swap entries.
                if (desc is not null
                    && (desc.Contains("virtual", StringComparison.OrdinalIgnoreCase)
                        || desc.Contains("swap", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // The description, or the index when it is null, serves as both key and label. Two
                // rows with the same description produce entries with the same key.
                var fsName = desc ?? index;
                result.AddMetric(MetricKind.StorageUsedPercent, pct, MetricValueSemantics.Auto, MetricUnit.Percent, key: fsName, label: fsName);
                result.AddMetric(MetricKind.StorageUsedBytes, usedBytes, MetricValueSemantics.Auto, MetricUnit.Bytes, key: fsName, label: fsName);
                result.AddMetric(MetricKind.StorageTotalBytes, totalBytes, MetricValueSemantics.Auto, MetricUnit.Bytes, key: fsName, label: fsName);
                collected += 3;
            }
        }

        return collected;
    }

    /// <summary>
    /// Returns true when a metric was appended. A numeric value becomes raw times scale plus
    /// offset; for example, raw 150 with scale 0.1 and offset 0 gives 15.
    /// </summary>
    private static bool Emit(DeviceCollectionResult result, MetricKind kind, string? key, string label, SnmpVarBind vb,
        MetricValueSemantics semantics, MetricUnit unit, double scale, double offset, int? ifIndex = null)
    {
        var numeric = vb.AsDouble();
        // Non-numeric bindings are dropped unless the metric asks for Text, which stores
        // the text with a zero value and still counts as collected.
        if (numeric is null)
        {
            if (semantics == MetricValueSemantics.Text)
            {
                // This entry keeps the key as given without the dot rule applied below, and it
                // sets no unit, scale or offset.
                result.Metrics.Add(new CollectedMetric
                {
                    Kind = kind,
                    Key = key,
                    Value = 0,
                    Semantics = MetricValueSemantics.Text,
                    TextValue = vb.AsString(),
                    Label = label,
                    IfIndex = ifIndex
                });
                return true;
            }

            return false;
        }

        var value = numeric.Value * scale + offset;
        var resolvedSemantics = semantics;
        // Only Auto is refined: Counter64 bindings become Counter64 and Gauge32 bindings become
        // Gauge, while other types stay Auto. Explicit semantics are never overridden.
        if (semantics == MetricValueSemantics.Auto && vb.Type == SnmpDataType.Counter64)
        {
            resolvedSemantics = MetricValueSemantics.Counter64;
        }
        else if (semantics == MetricValueSemantics.Auto && vb.Type == SnmpDataType.Gauge32)
        {
            resolvedSemantics = MetricValueSemantics.Gauge;
        }

        // Key is kept only for custom OIDs or keys containing a dot. OctetString bindings keep
        // their text alongside the parsed number.
        result.Metrics.Add(new CollectedMetric
        {
            Kind = kind,
            Key = kind == MetricKind.CustomOid || (!string.IsNullOrEmpty(key) && key.Contains('.')) ? key : null,
            Value = value,
            Semantics = resolvedSemantics,
            Unit = unit,
            Label = label,
            IfIndex = ifIndex,
            TextValue = vb.Type == SnmpDataType.OctetString ? vb.AsString() : null
        });
        return true;
    }
}
