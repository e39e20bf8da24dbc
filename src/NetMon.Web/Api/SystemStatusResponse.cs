/*
 * Immutable system status snapshot: product identity, clock and uptime, host and database details,
 * polling engine status, and one listener status each for syslog, traps and flow.
 */
namespace NetMon.Web.Api;

public sealed record SystemStatusResponse(
    string Product,
    string Version,
    string Developer,
    DateTime UtcNow,
    DateTime StartedUtc,
    double UptimeSeconds,
    string MachineName,
    string Environment,
    string DatabaseProvider,
    NetMon.Core.Abstractions.PollingEngineStatus Polling,
    ListenerStatusResponse Syslog,
    ListenerStatusResponse Traps,
    ListenerStatusResponse Flow);
