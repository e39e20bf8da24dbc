using System;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>Versioned wire contract for a report run (history / status row).</summary>
public sealed record ReportRunDto(
    long Id,
    int ReportId,
    ReportRunStatus Status,
    DateTime StartedUtc,
    DateTime? CompletedUtc,
    DateTime RangeStartUtc,
    DateTime RangeEndUtc,
    ReportFormat Format,
    long SizeBytes,
    int RowCount,
    string? ErrorMessage,
    bool IsScheduled,
    bool WasDelivered,
    string DownloadUrl)
{
    /// <summary>Projects an entity into a sanitised DTO for the BFF API.</summary>
    public static ReportRunDto From(ReportRun run) => new(
        run.Id, run.ReportId, run.Status, run.StartedUtc, run.CompletedUtc, run.RangeStartUtc, run.RangeEndUtc,
        run.Format, run.SizeBytes, run.RowCount, run.ErrorMessage, run.IsScheduled, run.WasDelivered,
        $"/api/v1/reports/runs/{run.Id}/download");
}
