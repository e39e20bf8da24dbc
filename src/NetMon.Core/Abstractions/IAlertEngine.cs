using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Evaluates telemetry into alerts: deduplication, cooldowns, flapping
/// suppression, threshold breaches and auto-clear.
/// </summary>
public interface IAlertEngine
{
    /// <summary>Evaluates metric thresholds against a completed device collection.</summary>
    Task EvaluateCollectionAsync(Device device, DeviceCollectionResult result,
        IReadOnlyList<MetricSample> samples, CancellationToken ct = default);

    /// <summary>Raises or clears device up/down alerts on connectivity transitions.</summary>
    Task EvaluateDeviceStatusAsync(Device device, DeviceStatus previous, DeviceStatus current,
        string? reason, CancellationToken ct = default);

    /// <summary>Raises or clears interface down alerts.</summary>
    Task EvaluateInterfaceStatusAsync(Device device, NetworkInterface iface,
        InterfaceOperStatus previous, InterfaceOperStatus current, CancellationToken ct = default);

    /// <summary>Raises alerts for syslog/trap messages matching keyword rules.</summary>
    Task EvaluateSyslogAsync(SyslogEntry entry, CancellationToken ct = default);
    /// <summary>
    /// Trap messages go through the same keyword-rule matching as syslog, described in the summary
    /// above.
    /// </summary>
    Task EvaluateTrapAsync(TrapEntry entry, CancellationToken ct = default);

    /// <summary>Raises an alert when a backup detects a configuration change.</summary>
    Task EvaluateConfigChangeAsync(Device device, ConfigBackup backup, CancellationToken ct = default);

    /// <summary>Evaluates offline-device alerts by inspecting last-seen times.</summary>
    Task RunHousekeepingAsync(CancellationToken ct = default);

    // ----- Operator actions -----
    Task<Result> AcknowledgeAsync(long alertId, string? note, CancellationToken ct = default);
    /// <summary>
    /// Closes an alert by identity; the note is optional and may be null.
    /// </summary>
    Task<Result> CloseAsync(long alertId, string? note, CancellationToken ct = default);
    /// <summary>
    /// Reverses an acknowledgement; unlike the other operator actions it takes no note.
    /// </summary>
    Task<Result> UnacknowledgeAsync(long alertId, CancellationToken ct = default);

    /// <summary>Reloads alert rules from the repository. Call after any rule change.</summary>
    Task ReloadRulesAsync(CancellationToken ct = default);
}
