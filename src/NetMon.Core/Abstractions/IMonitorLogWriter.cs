/*
 * Contract for writing monitoring log entries: ping results, status transitions and general
 * events.
 */
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Core.Abstractions;

public interface IMonitorLogWriter
{
    Task WritePingAsync(Device device, PingProbeResult probe, DeviceStatus statusAfter, CancellationToken ct = default);
    Task WriteStatusChangeAsync(Device device, DeviceStatus from, DeviceStatus to, string? reason, CancellationToken ct = default);
    /// <summary>
    /// The device is nullable, so events not tied to a device can also be logged.
    /// </summary>
    Task WriteEventAsync(Device? device, MonitorLogEntryType type, bool success, string message, string? extraJson = null, CancellationToken ct = default);
}
