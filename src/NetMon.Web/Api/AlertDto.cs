using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>Body for adding a note to an alert.</summary>
/// <param name="Note">The operator note text.</param>
public sealed record AlertNoteRequest(string Note);

/// <summary>
/// One alert as exposed to callers, flattened from the stored alert. Built through <see cref="From"/>.
/// </summary>
public sealed record AlertDto(
    long Id, int? RuleId, string? RuleName,
    int? DeviceId, string? DeviceName, string? IpAddress,
    int? InterfaceId, string? InterfaceName,
    AlertSeverity Severity, AlertState State, AlertConditionType ConditionType, MetricKind MetricKind,
    string MetricKey, string Title, string Message,
    double? TriggerValue, double? ThresholdValue, double? CurrentValue,
    DateTime RaisedUtc, DateTime LastOccurredUtc, DateTime? ResolvedUtc, DateTime? AcknowledgedUtc,
    string? AcknowledgedByUsername, int OccurrenceCount, SuppressionReason SuppressionReason,
    long? ParentAlertId, bool IsOpen, double DurationSeconds)
{
    /// <summary>
    /// Device name and IP prefer the values stored on the alert and fall back to the linked device
    /// only when those are null. Rule and interface names come only from navigations, so they are
    /// null when those aren't loaded. Duration is rounded to one decimal: 125.46 s becomes 125.5.
    /// </summary>
    public static AlertDto From(NetMon.Core.Domain.Entities.Alert a) => new(
        a.Id, a.RuleId, a.Rule?.Name, a.DeviceId, a.DeviceName ?? a.Device?.Name,
        a.IpAddress ?? a.Device?.IpAddress, a.InterfaceId, a.Interface?.Name,
        a.Severity, a.State, a.ConditionType, a.MetricKind, a.MetricKey, a.Title, a.Message,
        a.TriggerValue, a.ThresholdValue, a.CurrentValue, a.RaisedUtc, a.LastOccurredUtc,
        a.ResolvedUtc, a.AcknowledgedUtc, a.AcknowledgedByUsername, a.OccurrenceCount,
        a.SuppressionReason, a.ParentAlertId, a.IsOpen, Math.Round(a.Duration.TotalSeconds, 1));
}
