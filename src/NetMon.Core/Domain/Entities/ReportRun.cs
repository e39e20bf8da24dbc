using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>One execution of a <see cref="Report"/> and the file it produced.</summary>
public class ReportRun
{
    public long Id { get; set; }
    public int ReportId { get; set; }
    public Report? Report { get; set; }
    public ReportRunStatus Status { get; set; }
    public DateTime StartedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedUtc { get; set; }
    public DateTime RangeStartUtc { get; set; }
    public DateTime RangeEndUtc { get; set; }
    public ReportFormat Format { get; set; }
    public long SizeBytes { get; set; }
    public int RowCount { get; set; }
    public string? ErrorMessage { get; set; }
    public bool IsScheduled { get; set; }
    public bool WasDelivered { get; set; }

    /// <summary>The output's file name inside the report directory.</summary>
    public string? OutputPath { get; set; }

    public int? TriggeredByUserId { get; set; }
}
