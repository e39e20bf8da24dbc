/*
 * Positional record of a device's vendor, category and descriptive and load readings, where every
 * field other than Vendor and Category may be null.
 */
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

public sealed record SshIdentity(
    DeviceVendor Vendor,
    DeviceCategory Category,
    string? VendorName,
    string? Hostname,
    string? Model,
    string? SoftwareVersion,
    string? SerialNumber,
    long? UptimeSeconds,
    double? CpuPercent,
    double? MemoryUsedPercent,
    string? Banner,
    string? Evidence);
