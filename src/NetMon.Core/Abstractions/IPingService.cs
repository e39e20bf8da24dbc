/*
 * Contract for network reachability probes: probing a host, single pings, TCP port checks and
 * traceroute.
 */
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Core.Abstractions;

public interface IPingService
{
    /// <summary>
    /// Probes a host with the given <paramref name="options"/>.
    /// </summary>
    Task<PingProbeResult> ProbeAsync(string host, PingOptions? options = null, CancellationToken ct = default);

    /// <summary>
    /// Sends a single ping. Defaults are a 1000 ms timeout and a TTL of 128.
    /// </summary>
    Task<PingReply> PingOnceAsync(string host, int timeoutMs = 1000, int ttl = 128, CancellationToken ct = default);

    /// <summary>
    /// Probes each listed port on the host with the same per-port timeout and returns one result
    /// per port.
    /// </summary>
    Task<IReadOnlyList<PortProbeResult>> ProbePortsAsync(string host, IReadOnlyList<int> ports, int timeoutMs = 1000,
        CancellationToken ct = default);

    /// <summary>
    /// Stops after 30 hops by default. Name resolution of hops is off unless resolveNames is true.
    /// </summary>
    Task<IReadOnlyList<TraceRouteHop>> TraceRouteAsync(string host, int maxHops = 30, int timeoutMs = 1000,
        bool resolveNames = false, CancellationToken ct = default);
}
