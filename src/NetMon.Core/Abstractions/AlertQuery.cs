/*
 * Carries the optional criteria for listing alerts, together with the paging settings inherited
 * from PagedRequest.
 */
using NetMon.Core.Common;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

public sealed class AlertQuery : PagedRequest
{
    public int? InstanceId { get; set; }
    public AlertState? State { get; set; }
    /// <summary>
    /// OpenOnly is a plain bool, so it defaults to false, while State stays null until it is set.
    /// </summary>
    public bool OpenOnly { get; set; }
    public AlertSeverity? MinSeverity { get; set; }
    public int? DeviceId { get; set; }
    public int? InterfaceId { get; set; }
    public int? RuleId { get; set; }
    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }
    public AlertConditionType? ConditionType { get; set; }
}
