using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.ValueObjects;

/// <summary>
/// Bundle of facts collected from a device after the SNMP probe (RFC 1213 system
/// group + vendor classification). Produced by <c>ISnmpService.TestCredentialsAsync</c>
/// and consumed by the imports service when building a <c>Device</c> row.
/// </summary>
public sealed record DeviceFacts
{
    /// <summary>
    /// Every member is optional and init-only, so a partial probe still yields a record; as a
    /// record, equality compares all of these values.
    /// </summary>
    public string? SysName { get; init; }
    public string? SysDescription { get; init; }
    public string? SysObjectId { get; init; }
    public string? SysContact { get; init; }
    public string? SysLocation { get; init; }
    public long? UptimeSeconds { get; init; }

    // Advanced info
    public string? SerialNumber { get; init; }
    public string? Model { get; init; }
    public string? FirmwareVersion { get; init; }
    public string? SoftwareVersion { get; init; }
    public string? HardwareRevision { get; init; }
    public string? MacAddress { get; init; }

    // Vendor classification (resolved from sysObjectID via VendorOid registry).
    public DeviceVendor? Vendor { get; init; }
    /// <summary>
    /// Set independently of Vendor, so either may be present without the other.
    /// </summary>
    public string? VendorName { get; init; }
    public DeviceCategory? Category { get; init; }
}
