/*
 * Records one audited action: who acted, which action on which entity, whether it succeeded, where
 * the request came from, and the serialized values before and after the change.
 */
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

public class AuditLog
{
    public long Id { get; set; }

    public int? UserId { get; set; }

    /// <summary>
    /// Defaults to "system", so an entry created without setting a username still names an actor.
    /// </summary>
    public string Username { get; set; } = "system";

    public AuditAction Action { get; set; }

    public string EntityType { get; set; }

    public string? EntityId { get; set; }

    public string? EntityName { get; set; }

    public string Description { get; set; } = string.Empty;

    public bool Success { get; set; } = true;

    public string? IpAddress { get; set; }

    public string? UserAgent { get; set; }

    public string? OldValuesJson { get; set; }

    public string? NewValuesJson { get; set; }

    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;

    public string? CorrelationId { get; set; }
}
