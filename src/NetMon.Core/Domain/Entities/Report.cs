using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>A saved report definition, run on demand or on its schedule.</summary>
public class Report : EntityBase, IAuditableEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public ReportType Type { get; set; }
    public ReportFormat Format { get; set; }
    public bool IsEnabled { get; set; } = true;
    public string? ParametersJson { get; set; }
    public string? Columns { get; set; }

    // --- Schedule ---
    public ReportSchedule Schedule { get; set; }
    public TimeSpan? ScheduleTime { get; set; }

    /// <summary>Day of the week (weekly) or of the month (monthly).</summary>
    public int? ScheduleDay { get; set; }

    public string TimeZoneId { get; set; } = "UTC";

    // --- Delivery ---
    /// <summary>Addresses separated by ';'.</summary>
    public string? EmailTo { get; set; }
    public int? NotificationRuleId { get; set; }

    /// <summary>Days a run's output is kept.</summary>
    public int RetentionDays { get; set; } = 90;

    public DateTime? LastRunUtc { get; set; }
    public DateTime? NextRunUtc { get; set; }
    public ReportRunStatus? LastRunStatus { get; set; }

    public int? CreatedByUserId { get; set; }
    public int? UpdatedByUserId { get; set; }
}
