/*
 * Carries maintenance windows between the HTTP API and the MaintenanceWindow entity. From builds a
 * response from an entity plus its device ids and a reference time. ApplyTo writes client input
 * back onto an entity that already exists, normalizing a few fields as it goes.
 */
using NetMon.Core.Domain.Entities;

namespace NetMon.Web.Api;

public sealed class MaintenanceWindowDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsEnabled { get; set; } = true;
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public bool IsRecurring { get; set; }
    public int RecurrenceDaysMask { get; set; }
    public TimeSpan? RecurrenceStart { get; set; }
    public int RecurrenceDurationMinutes { get; set; }
    public string TimeZoneId { get; set; } = "UTC";
    public DateTime? RecurrenceEndUtc { get; set; }
    public bool AppliesToAllDevices { get; set; }
    public string? Tags { get; set; }
    public string? Site { get; set; }
    /// <summary>
    /// This list is filled only by From. ApplyTo does not read it, so device assignments have to be
    /// saved by the caller.
    /// </summary>
    public IReadOnlyList<int> DeviceIds { get; set; }
    public bool ContinuePolling { get; set; } = true;
    public bool ShowMaintenanceStatus { get; set; } = true;
    public bool NotifyOnStartAndEnd { get; set; }

    /// <summary>
    /// This value is output only. It is computed once in From and ignored by ApplyTo.
    /// </summary>
    public bool IsActiveNow { get; set; }

    /// <summary>
    /// The caller passes utcNow so that IsActiveNow is evaluated against a clock it controls, and
    /// passes deviceIds because the entity fields copied here do not include them.
    /// </summary>
    public static MaintenanceWindowDto From(MaintenanceWindow window, IReadOnlyList<int> deviceIds, DateTime utcNow) => new()
    {
        Id = window.Id,
        Name = window.Name,
        Description = window.Description,
        IsEnabled = window.IsEnabled,
        StartUtc = window.StartUtc,
        EndUtc = window.EndUtc,
        IsRecurring = window.IsRecurring,
        RecurrenceDaysMask = window.RecurrenceDaysMask,
        RecurrenceStart = window.RecurrenceStart,
        RecurrenceDurationMinutes = window.RecurrenceDurationMinutes,
        TimeZoneId = window.TimeZoneId,
        RecurrenceEndUtc = window.RecurrenceEndUtc,
        AppliesToAllDevices = window.AppliesToAllDevices,
        Tags = window.Tags,
        Site = window.Site,
        DeviceIds = deviceIds,
        ContinuePolling = window.ContinuePolling,
        ShowMaintenanceStatus = window.ShowMaintenanceStatus,
        NotifyOnStartAndEnd = window.NotifyOnStartAndEnd,
        IsActiveNow = window.IsActiveNow(utcNow),
    };

    /// <summary>
    /// Copies every editable field except Id, DeviceIds and IsActiveNow, so a client cannot change
    /// the key or the computed status through this method.
    /// </summary>
    public void ApplyTo(MaintenanceWindow window)
    {
        window.Name = Name.Trim();
        window.Description = Description;
        window.IsEnabled = IsEnabled;
        window.StartUtc = StartUtc;
        window.EndUtc = EndUtc;
        window.IsRecurring = IsRecurring;
        window.RecurrenceDaysMask = RecurrenceDaysMask;
        window.RecurrenceStart = RecurrenceStart;
        // A negative duration is clamped, so -30 is stored as 0.
        window.RecurrenceDurationMinutes = Math.Max(0, RecurrenceDurationMinutes);
        // A blank or whitespace zone falls back to "UTC". Any other value is stored as given,
        // without checking it here.
        window.TimeZoneId = string.IsNullOrWhiteSpace(TimeZoneId) ? "UTC" : TimeZoneId;
        window.RecurrenceEndUtc = RecurrenceEndUtc;
        window.AppliesToAllDevices = AppliesToAllDevices;
        window.Tags = Tags;
        window.Site = Site;
        window.ContinuePolling = ContinuePolling;
        window.ShowMaintenanceStatus = ShowMaintenanceStatus;
        window.NotifyOnStartAndEnd = NotifyOnStartAndEnd;
    }
}
