/*
 * Immutable snapshot of one listener: its binding, ports, queue depth and named counters.
 */
namespace NetMon.Web.Api;

public sealed record ListenerStatusResponse(
    string Name,
    bool Enabled,
    string BindAddress,
    IReadOnlyList<int> Ports,
    int Queued,
    IReadOnlyDictionary<string, long> Counters);
