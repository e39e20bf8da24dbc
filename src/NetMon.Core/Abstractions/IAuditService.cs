using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Records security- and configuration-relevant events to the immutable audit
/// trail. Failures are swallowed and logged so auditing never breaks the
/// calling operation.
/// </summary>
public interface IAuditService
{
    /// <summary>
    /// Records one audit event; old and new values are optional snapshots of the entity before and
    /// after the change. Pass success as false to record a failed attempt.
    /// </summary>
    Task RecordAsync(
        AuditAction action,
        string description,
        string? entityType = null,
        string? entityId = null,
        string? entityName = null,
        object? oldValues = null,
        object? newValues = null,
        bool success = true,
        CancellationToken ct = default);
}
