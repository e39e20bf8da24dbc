/*
 * Holds the criteria for listing traps, a trap OID and a time window, plus inherited paging.
 */
using NetMon.Core.Common;

namespace NetMon.Core.Abstractions;

public sealed class TrapQuery : PagedRequest
{
    public int? InstanceId { get; set; }
    public int? DeviceId { get; set; }
    public string? TrapOid { get; set; }
    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }
}
