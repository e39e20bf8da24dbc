/*
 * Immutable value records hold network probe results and SNMP target settings. PingProbeResult
 * keeps only the raw replies and derives every statistic from them on each property read, with
 * nothing cached. The port and traceroute hop records are plain positional data. SnmpTarget
 * bundles connection defaults with v1/v2c community or v3 security settings.
 */
namespace NetMon.Core.Domain.ValueObjects;

using NetMon.Core.Domain.Enums;

public sealed record PingProbeResult
{
    public required string Host { get; init; }
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    public required IReadOnlyList<PingReply> Replies { get; init; }

    public int Sent => Replies.Count;
    public int Received => Replies.Count(r => r.Success);
    public int Lost => Sent - Received;
    public bool IsReachable => Received > 0;
    /// <summary>
    /// With no replies, loss is 100 rather than a division by zero; otherwise 4 sent and 3 received
    /// gives 25.0.
    /// </summary>
    public double PacketLossPercent => Sent == 0 ? 100 : Math.Round(100.0 * Lost / Sent, 1);

    public double? MinRttMs => Received == 0 ? null : Replies.Where(r => r.Success).Min(r => r.RoundTripMs);
    public double? MaxRttMs => Received == 0 ? null : Replies.Where(r => r.Success).Max(r => r.RoundTripMs);
    public double? AvgRttMs => Received == 0 ? null : Math.Round(Replies.Where(r => r.Success).Average(r => r.RoundTripMs), 2);
    public int? Ttl => Replies.LastOrDefault(r => r.Success).Ttl;

    public double? JitterMs
    {
        get
        {
            var samples = Replies.Where(r => r.Success).Select(r => r.RoundTripMs).ToArray();
            // With one successful sample, the result is 0; with none, it is null.
            if (samples.Length < 2) return samples.Length == 1 ? 0 : null;
            double sum = 0;
            // Jitter is the mean absolute difference between consecutive successful RTTs in reply
            // order; for example, samples 10, 14 and 12 give (4+2)/2 = 3.
            for (var i = 1; i < samples.Length; i++) sum += Math.Abs(samples[i] - samples[i - 1]);
            return Math.Round(sum / (samples.Length - 1), 2);
        }
    }

    public double? MeanDeviationMs
    {
        get
        {
            var samples = Replies.Where(r => r.Success).Select(r => r.RoundTripMs).ToArray();
            if (samples.Length < 2) return samples.Length == 1 ? 0 : null;

            var mean = samples.Average();
            // This is a population standard deviation, dividing by n; for example, samples 10 and
            // 14 have mean 12 and give sqrt((4+4)/2) = 2.
            return Math.Round(Math.Sqrt(samples.Sum(v => (v - mean) * (v - mean)) / samples.Length), 2);
        }
    }

    public string? LastError => Replies.LastOrDefault(r => !r.Success).Status;

    /// <summary>
    /// At least one failed reply is created even when sent is 0 or negative, so Sent is at least 1
    /// and loss reads 100.
    /// </summary>
    public static PingProbeResult Unreachable(string host, int sent, string? error = null) =>
        new()
        {
            Host = host,
            Replies = Enumerable.Range(0, Math.Max(1, sent))
                .Select(_ => new PingReply(false, 0, null, error ?? "TimedOut"))
                .ToArray()
        };
}

public readonly record struct PortProbeResult(int Port, bool IsOpen, double ElapsedMs, string? Banner = null);

public readonly record struct TraceRouteHop(int Hop, string? Address, string? Hostname, double? RoundTripMs, bool TimedOut);

public sealed record SnmpTarget
{
    public required string Host { get; init; }
    /// <summary>
    /// 161 is the standard SNMP agent UDP port.
    /// </summary>
    public int Port { get; init; } = 161;
    public SnmpVersion Version { get; init; } = SnmpVersion.V2c;
    public int TimeoutMs { get; init; } = 2000;
    public int Retries { get; init; } = 1;
    public int MaxRepetitions { get; init; } = 25;

    // V1/V2c
    public string? Community { get; init; } = "public";

    // V3
    public string? SecurityName { get; init; }
    public SnmpSecurityLevel SecurityLevel { get; init; } = SnmpSecurityLevel.NoAuthNoPriv;
    public SnmpAuthProtocol AuthProtocol { get; init; } = SnmpAuthProtocol.None;
    public string? AuthPassphrase { get; init; }
    public SnmpPrivacyProtocol PrivacyProtocol { get; init; } = SnmpPrivacyProtocol.None;
    public string? PrivacyPassphrase { get; init; }
    public string? ContextName { get; init; }
    public string? EngineId { get; init; }

    /// <summary>
    /// Only host, port and version are included, so the community and passphrases never appear in
    /// this text.
    /// </summary>
    public override string ToString() => $"{Host}:{Port} ({Version})";
}
