/*
 * Carries the device create and edit form fields posted to the web API and turns them into a
 * Device entity through ToEntity, the only method here. Callers bind the request, then call
 * ToEntity with zero for a new device or the existing id for an edit. Two small positional records
 * carry the bodies of the monitoring toggle and dependency endpoints.
 */
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

// Request DTO for device create / edit forms.
public sealed record DeviceRequest
{
    public string IpAddress { get; init; } = string.Empty;
    /// <summary>
    /// Unlike IpAddress, Name has no initializer, so it can arrive null when the field is omitted;
    /// ToEntity coalesces both to empty and trims them, so "  core-sw1 " becomes "core-sw1".
    /// </summary>
    public string Name { get; init; }
    public string? Hostname { get; init; }
    public string? MacAddress { get; init; }
    public string? SerialNumber { get; init; }
    public string? Model { get; init; }
    public DeviceVendor Vendor { get; init; }
    public string? VendorName { get; init; }
    public DeviceCategory Category { get; init; }
    public string? Location { get; init; }
    public string? Site { get; init; }
    public string? Rack { get; init; }
    public string? Notes { get; init; }
    public string? Tags { get; init; }

    /// <summary>
    /// These four switches default to on when the client omits them, while the backup and flow
    /// switches below default to false.
    /// </summary>
    public bool IsMonitoringEnabled { get; init; } = true;
    public bool IsIcmpEnabled { get; init; } = true;
    public bool IsSnmpEnabled { get; init; } = true;
    public DeviceMonitoringMode? MonitoringMode { get; init; }
    public bool IsInterfaceMonitoringEnabled { get; init; } = true;
    public bool IsConfigBackupEnabled { get; init; }
    public bool IsFlowSourceEnabled { get; init; }

    /// <summary>
    /// Port defaults apply only when the field is absent from the body; an explicit 0 is kept as 0.
    /// </summary>
    public int SnmpPort { get; init; } = 161;
    public int SshPort { get; init; } = 22;
    public int ApiPort { get; init; } = 8728;
    public bool UseApiTls { get; init; }
    public int PollIntervalSeconds { get; init; }
    public int PingIntervalSeconds { get; init; }
    public int SnmpTimeoutMs { get; init; }
    public int DownAfterFailures { get; init; }

    public int? SnmpCredentialId { get; init; }
    public int? CliCredentialId { get; init; }
    public int? ApiCredentialId { get; init; }
    public int? TemplateId { get; init; }
    public int? InstanceId { get; init; }

    /// <summary>
    /// Always marks the entity as manually sourced; a missing InstanceId is stored as 0 rather than
    /// null, while the credential and template ids stay nullable.
    /// </summary>
    public Device ToEntity(int id = 0)
    {
        var device = new Device
        {
            Id = id,
            Name = (Name ?? string.Empty).Trim(),
            IpAddress = (IpAddress ?? string.Empty).Trim(),
            Hostname = Hostname,
            MacAddress = MacAddress,
            SerialNumber = SerialNumber,
            Model = Model,
            Vendor = Vendor,
            VendorName = VendorName,
            Category = Category,
            Location = Location,
            Site = Site,
            Rack = Rack,
            Notes = Notes,
            Tags = Tags,
            IsMonitoringEnabled = IsMonitoringEnabled,
            IsIcmpEnabled = IsIcmpEnabled,
            IsSnmpEnabled = IsSnmpEnabled,
            IsInterfaceMonitoringEnabled = IsInterfaceMonitoringEnabled,
            IsConfigBackupEnabled = IsConfigBackupEnabled,
            IsFlowSourceEnabled = IsFlowSourceEnabled,
            SnmpPort = SnmpPort,
            SshPort = SshPort,
            ApiPort = ApiPort,
            UseApiTls = UseApiTls,
            PollIntervalSeconds = PollIntervalSeconds,
            PingIntervalSeconds = PingIntervalSeconds,
            SnmpTimeoutMs = SnmpTimeoutMs,
            DownAfterFailures = DownAfterFailures,
            SnmpCredentialId = SnmpCredentialId,
            CliCredentialId = CliCredentialId,
            ApiCredentialId = ApiCredentialId,
            TemplateId = TemplateId,
            InstanceId = InstanceId ?? 0,
            Source = DeviceSource.Manual
        };
        // Only a supplied mode overwrites the Device's own initial MonitoringMode, so a null
        // request value leaves that initial value in place.
        if (MonitoringMode.HasValue)
            device.MonitoringMode = MonitoringMode.Value;
        return device;
    }
}

// Request DTOs for the individual toggle endpoints.
public sealed record DeviceMonitoringRequest(bool Enabled);
/// <summary>
/// Holds the ids of the devices this device depends on, as one read-only list.
/// </summary>
public sealed record DeviceDependenciesRequest(IReadOnlyList<int> DependsOnDeviceIds);
