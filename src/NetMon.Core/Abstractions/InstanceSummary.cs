/*
 * Immutable snapshot of one instance's state, its device, interface and alert counts, and
 * availability.
 */
namespace NetMon.Core.Abstractions;

/// <summary>
/// Latency and packet-loss averages are nullable, unlike AvailabilityPercent.
/// </summary>
public sealed record InstanceSummary(
    int InstanceId,
    string Name,
    Domain.Enums.InstanceState State,
    int DeviceCount,
    int DevicesUp,
    int DevicesDown,
    int DevicesWarning,
    int InterfacesTotal,
    int InterfacesDown,
    int OpenAlerts,
    int CriticalAlerts,
    double AvailabilityPercent,
    double? AverageLatencyMs,
    double? AveragePacketLossPercent);
