using NetMon.Core.Abstractions;

namespace NetMon.Services.Polling;

/// <summary>
/// User-tunable polling configuration. Stored as Setting rows (Category=Polling) so changes
/// take effect without recompiling. Defaults are applied if a setting is missing.
/// </summary>
public sealed record PollingOptions
{
    /// <summary>
    /// These defaults repeat the fallbacks passed to GetInt in FromSettings; change both together.
    /// </summary>
    public int DefaultIntervalSeconds { get; init; } = 60;
    public int DefaultPingIntervalSeconds { get; init; } = 30;

    public int PingCount { get; init; } = 4;
    public int PingTimeoutMs { get; init; } = 1000;

    public int SnmpTimeoutMs { get; init; } = 2000;
    public int SnmpRetries { get; init; } = 1;

    public int MaxConcurrency { get; init; } = 32;

    /// <summary>
    /// FromSettings keeps this at 1 or more.
    /// </summary>
    public int DownAfterFailures { get; init; } = 3;

    /// <summary>How often to refresh the interface inventory and neighbor tables (seconds).</summary>
    public int InterfaceInventoryIntervalSeconds { get; init; } = 3600;
    public int TableCollectionIntervalSeconds { get; init; } = 900;

    /// <summary>Wall-clock cap for a single device's entire SNMP poll sequence (sysName→topology).
    /// Backstop against an agent that slow-responds in a way that evades socket timeouts.</summary>
    public int PollTimeoutSeconds { get; init; } = 120;

    /// <summary>
    /// Out-of-range stored values are pulled to the nearest limit, not rejected: SnmpTimeoutMs 50
    /// becomes 200, and MaxConcurrency 0 becomes 1. Interval settings have only a floor. Instances
    /// built with object initializers skip these limits, so the defaults above must stay within
    /// them.
    /// </summary>
    public static PollingOptions FromSettings(ISettingsProvider settings) => new()
    {
        DefaultIntervalSeconds = Math.Max(10, settings.GetInt("Polling.DefaultIntervalSeconds", 60)),
        DefaultPingIntervalSeconds = Math.Max(5, settings.GetInt("Polling.DefaultPingIntervalSeconds", 30)),
        PingCount = Math.Clamp(settings.GetInt("Polling.PingCount", 4), 1, 20),
        PingTimeoutMs = Math.Clamp(settings.GetInt("Polling.PingTimeoutMs", 1000), 100, 10000),
        SnmpTimeoutMs = Math.Clamp(settings.GetInt("Polling.SnmpTimeoutMs", 2000), 200, 30000),
        SnmpRetries = Math.Clamp(settings.GetInt("Polling.SnmpRetries", 1), 0, 5),
        MaxConcurrency = Math.Clamp(settings.GetInt("Polling.MaxConcurrency", 32), 1, 512),
        DownAfterFailures = Math.Clamp(settings.GetInt("Polling.DownAfterFailures", 3), 1, 20),
        InterfaceInventoryIntervalSeconds = Math.Max(60, settings.GetInt("Polling.InterfaceInventoryIntervalSeconds", 3600)),
        TableCollectionIntervalSeconds = Math.Max(60, settings.GetInt("Polling.TableCollectionIntervalSeconds", 900)),
        PollTimeoutSeconds = Math.Clamp(settings.GetInt("Polling.PollTimeoutSeconds", 120), 15, 600),
    };
}
