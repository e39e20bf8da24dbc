/*
 * Carries optional monitor-log criteria, such as instance, device, profile, entry type, success
 * and time window, plus inherited paging.
 */
using NetMon.Core.Common;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

public sealed class MonitorLogQuery : PagedRequest
{
    public int? InstanceId { get; set; }
    public int? DeviceId { get; set; }
    public int? ProfileId { get; set; }
    public MonitorLogEntryType? EntryType { get; set; }
    /// <summary>
    /// Because this is nullable, leaving it unset is different from setting it to false.
    /// </summary>
    public bool? Success { get; set; }
    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }
}
