/*
 * Builds an immutable API record from a Device entity. Each property has the same name as the
 * entity field it copies. The only additions are the display names of the linked SNMP, CLI and API
 * credentials, the template and the instance. The static From method reads every field once inside
 * a single object initializer and does no validation, filtering or unit conversion. Properties
 * marked required must be set by any object initializer, so leaving one out of From fails to
 * compile, while an optional property that From forgets is simply left null.
 */
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>Flattened device projection for the API.</summary>
public sealed record DeviceResponse
{
    /// <summary>
    /// When a property is added, both this list and From must change; the compiler only flags the
    /// omission for required members.
    /// </summary>
    public required int Id { get; init; }
    /// <summary>
    /// The string.Empty default runs first and is then replaced by the object initializer, which
    /// the required modifier obliges to set Name, so From's copy of device.Name is what callers
    /// see.
    /// </summary>
    public required string Name { get; init; } = string.Empty;
    public required string IpAddress { get; init; } = string.Empty;
    public string? Hostname { get; init; }
    public string? MacAddress { get; init; }
    public string? SerialNumber { get; init; }
    public string? Model { get; init; }
    /// <summary>
    /// The enum and the free-text VendorName are carried side by side and never reconciled; one can
    /// be set while the other is null.
    /// </summary>
    public required DeviceVendor Vendor { get; init; }
    public string? VendorName { get; init; }
    public string? FirmwareVersion { get; init; }
    public string? SoftwareVersion { get; init; }
    public string? HardwareRevision { get; init; }
    public required DeviceCategory Category { get; init; }
    public string? Location { get; init; }
    public string? Site { get; init; }
    public string? Rack { get; init; }
    public string? Notes { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two responses with the same tags in
    /// different list instances are not equal. From assigns device.TagList directly.
    /// </summary>
    public required IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    public string? SysName { get; init; }
    public string? SysDescription { get; init; }
    public string? SysContact { get; init; }
    public string? SysLocation { get; init; }
    public long? UptimeSeconds { get; init; }
    public DateTime? LastBootUtc { get; init; }

    /// <summary>
    /// All flags and the mode are copied verbatim. From does not check IsPingOnly against
    /// MonitoringMode or against the ICMP and SNMP switches, so clients see whatever combination
    /// the entity holds.
    /// </summary>
    public required bool IsMonitoringEnabled { get; init; }
    public required bool IsIcmpEnabled { get; init; }
    public required bool IsSnmpEnabled { get; init; }
    public required DeviceMonitoringMode MonitoringMode { get; init; }
    public required bool IsPingOnly { get; init; }
    public required bool IsInterfaceMonitoringEnabled { get; init; }
    public required bool IsConfigBackupEnabled { get; init; }
    public required bool IsFlowSourceEnabled { get; init; }

    /// <summary>
    /// The names give the units: seconds for the two intervals and milliseconds for SnmpTimeoutMs.
    /// From passes the numbers through without converting them.
    /// </summary>
    public required int SnmpPort { get; init; }
    public required int SshPort { get; init; }
    public required int ApiPort { get; init; }
    public required bool UseApiTls { get; init; }
    public required int PollIntervalSeconds { get; init; }
    public required int PingIntervalSeconds { get; init; }
    public required int SnmpTimeoutMs { get; init; }
    public required int DownAfterFailures { get; init; }

    /// <summary>
    /// Each credential, template and instance Id is paired with a name that comes from a navigation
    /// property, not from the Id.
    /// </summary>
    public int? SnmpCredentialId { get; init; }
    public string? SnmpCredentialName { get; init; }
    public int? CliCredentialId { get; init; }
    public string? CliCredentialName { get; init; }
    public int? ApiCredentialId { get; init; }
    public string? ApiCredentialName { get; init; }
    public int? TemplateId { get; init; }
    public string? TemplateName { get; init; }
    /// <summary>
    /// InstanceId is non-nullable and required, yet InstanceName can still be null because it is
    /// read through device.Instance?.Name.
    /// </summary>
    public required int InstanceId { get; init; }
    public string? InstanceName { get; init; }

    /// <summary>
    /// From copies Status and PreviousStatus together with StatusChangedUtc, so a client can show
    /// the latest transition without a second query.
    /// </summary>
    public required DeviceStatus Status { get; init; }
    public required DeviceStatus PreviousStatus { get; init; }
    public DateTime? StatusChangedUtc { get; init; }
    public DateTime? LastPolledUtc { get; init; }
    public DateTime? LastSeenUtc { get; init; }
    public DateTime? LastSnmpSuccessUtc { get; init; }
    public double? LastResponseMs { get; init; }
    public double? LastPacketLossPercent { get; init; }
    public double? LastJitterMs { get; init; }
    public int? LastTtl { get; init; }
    public double? LastCpuPercent { get; init; }
    public double? LastMemoryPercent { get; init; }
    public double? LastTemperatureCelsius { get; init; }
    /// <summary>
    /// This counter sits next to DownAfterFailures so a client can compare the two itself; From
    /// makes no status decision from them.
    /// </summary>
    public required int ConsecutiveFailures { get; init; }
    public required int ConsecutiveSuccesses { get; init; }
    public string? LastErrorMessage { get; init; }

    public required DeviceSource Source { get; init; }
    public DateTime? DiscoveredUtc { get; init; }
    /// <summary>
    /// From maps devices whose IsDeleted flag is set just like any other and only reports the flag;
    /// excluding them is left to the caller.
    /// </summary>
    public required bool IsDeleted { get; init; }
    public required DateTime CreatedUtc { get; init; }
    public DateTime? UpdatedUtc { get; init; }

    /// <summary>
    /// A null device throws NullReferenceException at the first read, device.Id, because nothing
    /// guards it. Each name is read with ?., so a null navigation gives a null name while its Id is
    /// still copied. For example, SnmpCredentialId 5 with SnmpCredential null yields
    /// SnmpCredentialName null.
    /// </summary>
    public static DeviceResponse From(Device device) => new()
    {
        Id = device.Id,
        Name = device.Name,
        IpAddress = device.IpAddress,
        Hostname = device.Hostname,
        MacAddress = device.MacAddress,
        SerialNumber = device.SerialNumber,
        Model = device.Model,
        Vendor = device.Vendor,
        VendorName = device.VendorName,
        FirmwareVersion = device.FirmwareVersion,
        SoftwareVersion = device.SoftwareVersion,
        HardwareRevision = device.HardwareRevision,
        Category = device.Category,
        Location = device.Location,
        Site = device.Site,
        Rack = device.Rack,
        Notes = device.Notes,
        Tags = device.TagList,
        SysName = device.SysName,
        SysDescription = device.SysDescription,
        SysContact = device.SysContact,
        SysLocation = device.SysLocation,
        UptimeSeconds = device.UptimeSeconds,
        LastBootUtc = device.LastBootUtc,
        IsMonitoringEnabled = device.IsMonitoringEnabled,
        IsIcmpEnabled = device.IsIcmpEnabled,
        IsSnmpEnabled = device.IsSnmpEnabled,
        MonitoringMode = device.MonitoringMode,
        IsPingOnly = device.IsPingOnly,
        IsInterfaceMonitoringEnabled = device.IsInterfaceMonitoringEnabled,
        IsConfigBackupEnabled = device.IsConfigBackupEnabled,
        IsFlowSourceEnabled = device.IsFlowSourceEnabled,
        SnmpPort = device.SnmpPort,
        SshPort = device.SshPort,
        ApiPort = device.ApiPort,
        UseApiTls = device.UseApiTls,
        PollIntervalSeconds = device.PollIntervalSeconds,
        PingIntervalSeconds = device.PingIntervalSeconds,
        SnmpTimeoutMs = device.SnmpTimeoutMs,
        DownAfterFailures = device.DownAfterFailures,
        SnmpCredentialId = device.SnmpCredentialId,
        SnmpCredentialName = device.SnmpCredential?.Name,
        CliCredentialId = device.CliCredentialId,
        CliCredentialName = device.CliCredential?.Name,
        ApiCredentialId = device.ApiCredentialId,
        ApiCredentialName = device.ApiCredential?.Name,
        TemplateId = device.TemplateId,
        TemplateName = device.Template?.Name,
        InstanceId = device.InstanceId,
        InstanceName = device.Instance?.Name,
        Status = device.Status,
        PreviousStatus = device.PreviousStatus,
        StatusChangedUtc = device.StatusChangedUtc,
        LastPolledUtc = device.LastPolledUtc,
        LastSeenUtc = device.LastSeenUtc,
        LastSnmpSuccessUtc = device.LastSnmpSuccessUtc,
        LastResponseMs = device.LastResponseMs,
        LastPacketLossPercent = device.LastPacketLossPercent,
        LastJitterMs = device.LastJitterMs,
        LastTtl = device.LastTtl,
        LastCpuPercent = device.LastCpuPercent,
        LastMemoryPercent = device.LastMemoryPercent,
        LastTemperatureCelsius = device.LastTemperatureCelsius,
        ConsecutiveFailures = device.ConsecutiveFailures,
        ConsecutiveSuccesses = device.ConsecutiveSuccesses,
        LastErrorMessage = device.LastErrorMessage,
        Source = device.Source,
        DiscoveredUtc = device.DiscoveredUtc,
        IsDeleted = device.IsDeleted,
        CreatedUtc = device.CreatedUtc,
        UpdatedUtc = device.UpdatedUtc
    };
}
