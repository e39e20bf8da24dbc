/*
 * Polls a device's SNMP system group, records SNMP reachability and sometimes the poll outcome on
 * the shared result, classifies vendor and category through the template matcher, and stores an
 * uptime gauge plus the assembled device facts. CollectAsync makes one get for six scalar OIDs. If
 * that get fails, it sets reachability and notes and then stops. If it succeeds, it builds the
 * facts and adds the uptime metric. It then passes the facts to an entity-table walk, which may
 * return an enriched copy, before they are written to the result.
 */
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Services.Polling.Collectors;

/// <summary>
/// Reads MIB-II <c>system</c> group (RFC 1213) plus classifies the device.
/// Optionally falls back to RFC 2737 entity MIB for serial/model when present.
/// </summary>
public sealed class SystemInfoCollector : IMetricCollector
{
    private readonly ISnmpClient _snmp;
    private readonly ITemplateMatcher _matcher;

    public SystemInfoCollector(ISnmpClient snmp, ITemplateMatcher matcher)
    {
        _snmp = snmp;
        _matcher = matcher;
    }

    public string Name => "system";
    public int Order => 10;

    /// <summary>
    /// All three conditions must hold; CollectAsync dereferences SnmpTarget without a null check,
    /// so it should only run when this returns true.
    /// </summary>
    public bool AppliesTo(CollectorContext context) =>
        context.Device.IsSnmpEnabled && context.SnmpTarget is not null && context.Template.CollectSystemInfo;

    public async Task CollectAsync(CollectorContext context)
    {
        var target = context.SnmpTarget!;
        var result = context.Result;

        var systemOids = new[]
        {
            "1.3.6.1.2.1.1.1.0", "1.3.6.1.2.1.1.2.0", "1.3.6.1.2.1.1.3.0",
            "1.3.6.1.2.1.1.4.0", "1.3.6.1.2.1.1.5.0", "1.3.6.1.2.1.1.6.0"
        };

        var resp = await _snmp.GetAsync(target, systemOids, context.CancellationToken);
        // When the error is not a network error and ping did not succeed, neither branch below
        // runs, so Outcome keeps whatever earlier stages set; only reachability and the note
        // change.
        if (!resp.Success)
        {
            result.SnmpReachable = false;
            result.CollectorNotes[Name] = $"SNMP failed: {resp.Error}";
            // A fatal network error marks the device down; if ping still reached it,
            // it is reported as reachable but degraded.
            if (resp.ErrorKind == SnmpErrorKind.Network && result.Ping?.IsReachable != true)
            {
                result.Outcome = Core.Domain.Enums.PollOutcome.Unreachable;
                result.ErrorMessage = resp.Error;
            }
            else if (result.Ping?.IsReachable == true)
            {
                result.Outcome = Core.Domain.Enums.PollOutcome.PartialSuccess;
                result.ErrorMessage = $"ICMP reachable but SNMP failed: {resp.Error}";
            }
            return;
        }
        result.SnmpReachable = true;

        var uptimeTicks = resp.Find("1.3.6.1.2.1.1.3.0")?.AsInt64();
        // Integer division truncates, so 123456 hundredths becomes 1234 seconds; a missing value
        // leaves both null and no uptime metric is added.
        var upSeconds = uptimeTicks.HasValue ? uptimeTicks.Value / 100L : (long?)null; // hundredths -> seconds

        var sysObjId = resp.Find("1.3.6.1.2.1.1.2.0")?.AsString();
        var sysDesc  = resp.Find("1.3.6.1.2.1.1.1.0")?.AsString();
        var (vendor, category, vendorName) = _matcher.Classify(sysObjId, sysDesc);

        // An Unknown vendor or category from the matcher is stored as null rather than as the
        // Unknown enum value.
        var facts = new DeviceFacts
        {
            SysDescription = sysDesc,
            SysObjectId = sysObjId,
            SysContact = resp.Find("1.3.6.1.2.1.1.4.0")?.AsString(),
            SysName = resp.Find("1.3.6.1.2.1.1.5.0")?.AsString(),
            SysLocation = resp.Find("1.3.6.1.2.1.1.6.0")?.AsString(),
            UptimeSeconds = upSeconds,
            Vendor = vendor == Core.Domain.Enums.DeviceVendor.Unknown ? null : vendor,
            VendorName = vendorName,
            Category = category == Core.Domain.Enums.DeviceCategory.Unknown ? null : category
        };

        if (upSeconds.HasValue)
            result.AddMetric(Core.Domain.Enums.MetricKind.UptimeSeconds, upSeconds.Value,
                Core.Domain.Enums.MetricValueSemantics.Gauge, Core.Domain.Enums.MetricUnit.Seconds);

        // Best-effort: entity MIB enrichment for serial + model + firmware.
        facts = await EnrichFromEntityMibAsync(target, facts, context.CancellationToken);
        result.Facts = facts;
        // Formats as days.hours:minutes, so 90061 seconds gives 1.01:01; without uptime the note
        // shows 0.00:00.
        result.CollectorNotes[Name] = $"{facts.SysName} up {TimeSpan.FromSeconds(upSeconds ?? 0):d\\.hh\\:mm}";
    }

    /// <summary>
    /// Returns the input facts unchanged when the walk yields no rows, when no row has a non-blank
    /// serial, or when it throws anything other than cancellation, which propagates. A match
    /// replaces fields through a with-expression, so the system-group values survive.
    /// </summary>
    private async Task<DeviceFacts> EnrichFromEntityMibAsync(SnmpTarget target, DeviceFacts facts, CancellationToken ct)
    {
        try
        {
            var entityOids = new[] { "1.3.6.1.2.1.47.1.1.1.1.5", "1.3.6.1.2.1.47.1.1.1.1.11",
                                     "1.3.6.1.2.1.47.1.1.1.1.13", "1.3.6.1.2.1.47.1.1.1.1.10",
                                     "1.3.6.1.2.1.47.1.1.1.1.9", "1.3.6.1.2.1.47.1.1.1.1.8" };
            var table = await _snmp.WalkTableAsync(target, entityOids, ct);
            if (table.RowCount == 0) return facts;
            foreach (var (_, row) in table.Rows())
            {
                var cls = row.TryGetValue("1.3.6.1.2.1.47.1.1.1.1.5", out var c) ? c.AsInt64() : null;
                var serial = row.TryGetValue("1.3.6.1.2.1.47.1.1.1.1.11", out var s) ? s.AsString() : null;
                // The first pass prefers a class-3 row with a non-blank serial and fills all five
                // entity fields from it; the serial is kept untrimmed while the other values go
                // through Blank.
                if (cls == 3 /* chassis */ && !string.IsNullOrWhiteSpace(serial))
                    return facts with
                    {
                        SerialNumber = serial,
                        Model = row.TryGetValue("1.3.6.1.2.1.47.1.1.1.1.13", out var m) ? Blank(m.AsString()) : null,
                        SoftwareVersion = row.TryGetValue("1.3.6.1.2.1.47.1.1.1.1.10", out var sw) ? Blank(sw.AsString()) : null,
                        FirmwareVersion = row.TryGetValue("1.3.6.1.2.1.47.1.1.1.1.9", out var fw) ? Blank(fw.AsString()) : null,
                        HardwareRevision = row.TryGetValue("1.3.6.1.2.1.47.1.1.1.1.8", out var hw) ? Blank(hw.AsString()) : null
                    };
            }
            // No chassis row; fall back to whichever row had a serial.
            foreach (var (_, row) in table.Rows())
            {
                // The fallback takes the first row in walk order with a non-blank serial but
                // copies only serial, model and software version; firmware and hardware revision
                // stay as they were.
                var serial = row.TryGetValue("1.3.6.1.2.1.47.1.1.1.1.11", out var s) ? s.AsString() : null;
                if (!string.IsNullOrWhiteSpace(serial))
                    return facts with
                    {
                        SerialNumber = serial,
                        Model = row.TryGetValue("1.3.6.1.2.1.47.1.1.1.1.13", out var m) ? Blank(m.AsString()) : null,
                        SoftwareVersion = row.TryGetValue("1.3.6.1.2.1.47.1.1.1.1.10", out var sw) ? Blank(sw.AsString()) : null
                    };
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { /* tolerate missing ENTITY-MIB */ }
        return facts;
    }

    /// <summary>
    /// Turns null, empty or whitespace-only input into null and trims anything else, so " X1 "
    /// becomes "X1".
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
