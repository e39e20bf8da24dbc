/*
 * Turns one ping probe of a device into reachability, loss and round-trip metrics on the shared
 * poll result. AppliesTo gates it on the device's ICMP flag. CollectAsync reads the clamped ping
 * settings, runs the probe, stores the raw probe on the result, then adds metrics and a short
 * note. Timing metrics are added only when the probe reports the device reachable.
 */
using System;
using System.Threading.Tasks;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Services.Polling.Collectors;

public sealed class IcmpCollector : IMetricCollector
{
    private readonly IPingService _ping;
    private readonly ISettingsProvider _settings;

    public IcmpCollector(IPingService ping, ISettingsProvider settings)
    {
        _ping = ping;
        _settings = settings;
    }

    public string Name => "icmp";
    public int Order => 0;

    public bool AppliesTo(CollectorContext context) => context.Device.IsIcmpEnabled;

    public async Task CollectAsync(CollectorContext context)
    {
        // Each setting is clamped, so a configured count of 50 becomes 20 and 0 becomes 1; the
        // timeout stays within 100–10000 ms and the payload within 0–1400 bytes.
        var opts = new PingOptions
        {
            Count = Math.Clamp(_settings.GetInt("Polling.PingCount", 4), 1, 20),
            TimeoutMs = Math.Clamp(_settings.GetInt("Polling.PingTimeoutMs", 1000), 100, 10000),
            PayloadBytes = Math.Clamp(_settings.GetInt("Polling.PingPayloadBytes", 32), 0, 1400)
        };

        var probe = await _ping.ProbeAsync(context.Device.IpAddress, opts, context.CancellationToken);
        context.Result.Ping = probe;

        // Reachability is stored as 1 or 0 so it fits a numeric status metric, and packet loss is
        // recorded even for an unreachable device.
        context.Result.AddMetric(MetricKind.IcmpReachable, probe.IsReachable ? 1 : 0,
            MetricValueSemantics.Status, MetricUnit.None);
        context.Result.AddMetric(MetricKind.IcmpPacketLossPercent, probe.PacketLossPercent,
            MetricValueSemantics.Gauge, MetricUnit.Percent);

        if (probe.IsReachable)
        {
            // GetValueOrDefault records a missing average, minimum or maximum as 0 rather than
            // skipping it, unlike jitter, deviation and TTL below, which are added only when
            // present.
            context.Result.AddMetric(MetricKind.IcmpRoundTripMs, probe.AvgRttMs.GetValueOrDefault(),
                MetricValueSemantics.Gauge, MetricUnit.Milliseconds);
            context.Result.AddMetric(MetricKind.IcmpMinRttMs, probe.MinRttMs.GetValueOrDefault(),
                MetricValueSemantics.Gauge, MetricUnit.Milliseconds);
            context.Result.AddMetric(MetricKind.IcmpMaxRttMs, probe.MaxRttMs.GetValueOrDefault(),
                MetricValueSemantics.Gauge, MetricUnit.Milliseconds);
            if (probe.JitterMs.HasValue)
                context.Result.AddMetric(MetricKind.IcmpJitterMs, probe.JitterMs.Value,
                    MetricValueSemantics.Gauge, MetricUnit.Milliseconds);
            if (probe.MeanDeviationMs.HasValue)
                context.Result.AddMetric(MetricKind.IcmpMeanDeviationMs, probe.MeanDeviationMs.Value,
                    MetricValueSemantics.Gauge, MetricUnit.Milliseconds);
            if (probe.Ttl.HasValue)
                context.Result.AddMetric(MetricKind.IcmpTtl, probe.Ttl.Value,
                    MetricValueSemantics.Gauge, MetricUnit.Count);

            // The note is keyed by Name, so another write under "icmp" replaces it; three of four
            // replies reads "3/4 replies".
            context.Result.CollectorNotes[Name] = $"{probe.Received}/{probe.Sent} replies, avg {probe.AvgRttMs} ms";
        }
        else
        {
            context.Result.CollectorNotes[Name] = $"no reply ({probe.LastError})";
        }
    }
}
