/*
 * Carries a report definition between the API and the Report entity in both directions. From
 * copies every listed entity field, including Id and the run-state fields. ApplyTo writes back
 * only the editable fields, leaving the entity's Id, LastRunUtc, NextRunUtc and LastRunStatus
 * unchanged. While copying, it also trims Name, replaces a blank TimeZoneId with UTC and raises a
 * negative RetentionDays to zero.
 */
using System;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>
/// Versioned wire contract for a scheduled report definition. One DTO shared by create, edit and
/// list so the contract can grow without touching call sites.
/// </summary>
public sealed class ReportDto
{
    /// <summary>
    /// ApplyTo never writes this, so a client-sent Id cannot change the entity's Id.
    /// </summary>
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public ReportType Type { get; set; }
    public ReportFormat Format { get; set; }
    public ReportSchedule Schedule { get; set; }
    public bool IsEnabled { get; set; } = true;
    public string? ParametersJson { get; set; }
    public string? Columns { get; set; }
    public TimeSpan? ScheduleTime { get; set; }
    public int? ScheduleDay { get; set; }
    /// <summary>
    /// Defaults to UTC, and ApplyTo also falls back to UTC when the client sends null, empty or
    /// whitespace.
    /// </summary>
    public string TimeZoneId { get; set; } = "UTC";
    public string? EmailTo { get; set; }
    public int? NotificationRuleId { get; set; }
    /// <summary>
    /// Defaults to 90 days, and ApplyTo raises negative values to zero.
    /// </summary>
    public int RetentionDays { get; set; } = 90;
    /// <summary>
    /// The run-state fields here and below are output only, and ApplyTo ignores them.
    /// </summary>
    public DateTime? LastRunUtc { get; set; }
    public DateTime? NextRunUtc { get; set; }
    public ReportRunStatus? LastRunStatus { get; set; }

    /// <summary>Projects an entity into a sanitised DTO for the BFF API.</summary>
    public static ReportDto From(Report report) => new()
    {
        Id = report.Id, Name = report.Name, Description = report.Description,
        Type = report.Type, Format = report.Format, Schedule = report.Schedule,
        IsEnabled = report.IsEnabled, ParametersJson = report.ParametersJson, Columns = report.Columns,
        ScheduleTime = report.ScheduleTime, ScheduleDay = report.ScheduleDay, TimeZoneId = report.TimeZoneId,
        EmailTo = report.EmailTo, NotificationRuleId = report.NotificationRuleId, RetentionDays = report.RetentionDays,
        LastRunUtc = report.LastRunUtc, NextRunUtc = report.NextRunUtc, LastRunStatus = report.LastRunStatus
    };

    /// <summary>Copies edited fields onto an entity ready for the service.</summary>
    public void ApplyTo(Report report)
    {
        // Surrounding whitespace is removed, so "  Daily " is stored as "Daily".
        report.Name = Name.Trim();
        report.Description = Description;
        report.Type = Type;
        report.Format = Format;
        report.Schedule = Schedule;
        report.IsEnabled = IsEnabled;
        report.ParametersJson = ParametersJson;
        report.Columns = Columns;
        report.ScheduleTime = ScheduleTime;
        report.ScheduleDay = ScheduleDay;
        // A whitespace-only value such as "  " counts as blank and becomes "UTC". Other values are
        // copied as sent, unchecked.
        report.TimeZoneId = string.IsNullOrWhiteSpace(TimeZoneId) ? "UTC" : TimeZoneId;
        report.EmailTo = EmailTo;
        report.NotificationRuleId = NotificationRuleId;
        // Zero and positive values pass through unchanged, and -5 becomes 0.
        report.RetentionDays = Math.Max(0, RetentionDays);
    }
}
