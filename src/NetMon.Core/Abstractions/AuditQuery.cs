/*
 * Holds optional audit-log criteria plus inherited paging; every property here is nullable and
 * starts as null.
 */
using NetMon.Core.Common;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

public sealed class AuditQuery : PagedRequest
{
    public int? UserId { get; set; }
    public AuditAction? Action { get; set; }
    public string? EntityType { get; set; }
    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }
}
