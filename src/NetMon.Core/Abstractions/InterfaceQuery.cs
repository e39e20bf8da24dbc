/*
 * Holds the criteria for listing interfaces, with paging inherited from PagedRequest.
 */
using NetMon.Core.Common;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

public sealed class InterfaceQuery : PagedRequest
{
    public int? InstanceId { get; set; }
    public int? DeviceId { get; set; }
    public InterfaceOperStatus? OperStatus { get; set; }
    public InterfaceAdminStatus? AdminStatus { get; set; }
    public bool? Monitored { get; set; }
    public bool? UplinksOnly { get; set; }
    /// <summary>
    /// Unlike UplinksOnly, ProblemsOnly is not nullable, so it starts as false.
    /// </summary>
    public bool ProblemsOnly { get; set; }
    public int? MinSpeedMbps { get; set; }
}
