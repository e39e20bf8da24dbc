/*
 * Bundles the criteria for listing devices with the paging settings from PagedRequest.
 */
using NetMon.Core.Common;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

public sealed class DeviceQuery : PagedRequest
{
    public DeviceStatus? Status { get; set; }
    public DeviceVendor? Vendor { get; set; }
    public DeviceCategory? Category { get; set; }
    public string? Site { get; set; }
    public string? Tag { get; set; }
    public int? TemplateId { get; set; }
    public bool? MonitoringEnabled { get; set; }
    /// <summary>
    /// IncludeDeleted is a plain bool that defaults to false, whereas MonitoringEnabled and
    /// PingOnly are nullable and can stay unset.
    /// </summary>
    public bool IncludeDeleted { get; set; }
    public int? InstanceId { get; set; }
    public bool? PingOnly { get; set; }
}
