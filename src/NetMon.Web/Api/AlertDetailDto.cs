/*
 * Flattens a domain Alert into a read-only record that pairs the shorter AlertDto with
 * notification, acknowledgement and maintenance-window fields.
 */
using NetMon.Core.Domain.Entities;

namespace NetMon.Web.Api;

/// <summary>Full alert detail, including the stored <c>DetailsJson</c> document.</summary>
public sealed record AlertDetailDto(
    AlertDto Alert,
    string? DetailsJson,
    string? AcknowledgementNote,
    int? MaintenanceWindowId,
    int NotificationsSent,
    DateTime? LastNotifiedUtc,
    bool ResolutionNotified)
{
    /// <summary>
    /// Delegates the shared alert fields to AlertDto.From, then copies the remaining entity values
    /// unchanged.
    /// </summary>
    public static AlertDetailDto From(Alert alert) => new(
        AlertDto.From(alert),
        alert.DetailsJson,
        alert.AcknowledgementNote,
        alert.MaintenanceWindowId,
        alert.NotificationsSent,
        alert.LastNotifiedUtc,
        alert.ResolutionNotified);
}
