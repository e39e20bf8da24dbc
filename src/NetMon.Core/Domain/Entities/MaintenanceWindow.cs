using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>
/// A maintenance window that is active either once or on a recurring schedule. Devices are scoped
/// either to every device or to an explicit device/tag selection.
/// </summary>
public class MaintenanceWindow : EntityBase, IAuditableEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsEnabled { get; set; } = true;

    // --- One-off window ---
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }

    // --- Recurring window ---
    public bool IsRecurring { get; set; }

    /// <summary>Bitmask of 7 recurrence days: bit0 = Sunday ... bit6 = Saturday.</summary>
    public int RecurrenceDaysMask { get; set; }

    /// <summary>Start time of day in the window's time zone.</summary>
    public TimeSpan? RecurrenceStart { get; set; }

    /// <summary>
    /// Must be positive or the recurrence never matches. Only the start day and the day after are
    /// checked, so an occurrence stops matching once that second day ends.
    /// </summary>
    public int RecurrenceDurationMinutes { get; set; }
    /// <summary>
    /// Compared in UTC and inclusive, so at exactly this instant the window can still be active.
    /// </summary>
    public DateTime? RecurrenceEndUtc { get; set; }

    /// <summary>Time zone id; unknown ids fall back to UTC.</summary>
    public string TimeZoneId { get; set; } = "UTC";

    public bool AppliesToAllDevices { get; set; }

    /// <summary>Devices targeted when <see cref="AppliesToAllDevices"/> is false.</summary>
    public ICollection<MaintenanceWindowDevice> Devices { get; set; } = new List<MaintenanceWindowDevice>();

    /// <summary>Optional comma separated tags.</summary>
    public string? Tags { get; set; }

    public string? Site { get; set; }

    public bool ContinuePolling { get; set; } = true;

    public bool ShowMaintenanceStatus { get; set; } = true;

    public bool NotifyOnStartAndEnd { get; set; }

    public int? CreatedByUserId { get; set; }
    public int? UpdatedByUserId { get; set; }

    /// <summary>Whether the window is currently active at <paramref name="utcNow"/>.</summary>
    public bool IsActiveNow(DateTime utcNow)
    {
        if (!IsEnabled) return false;
        if (!IsRecurring)
        {
            return utcNow >= StartUtc && utcNow < EndUtc;
        }

        if (RecurrenceEndUtc.HasValue && utcNow > RecurrenceEndUtc.Value)
        {
            return false;
        }

        if (!RecurrenceStart.HasValue || RecurrenceDurationMinutes <= 0) return false;

        TimeZoneInfo zone;
        try
        {
            // Ids depend on the OS time zone database. An unknown or invalid id falls back to UTC;
            // other exceptions propagate.
            zone = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId);
        }
        catch (TimeZoneNotFoundException)
        {
            zone = TimeZoneInfo.Utc;
        }
        catch (InvalidTimeZoneException)
        {
            zone = TimeZoneInfo.Utc;
        }

        // A recurrence evaluates in the configured time zone. Yesterday's occurrence is checked
        // as well, so an overnight window stays active after midnight.
        var localNow = TimeZoneInfo.ConvertTimeFromUtc(utcNow, zone);
        // A utcNow whose Kind is Local makes ConvertTimeFromUtc throw.
        for (var offset = 0; offset >= -1; offset--)
        {
            var day = localNow.Date.AddDays(offset);
            // The bit tested is the occurrence's start day. Example: Monday only (mask 2), 22:00
            // start, 240 minutes; at Tuesday 01:30 local, Monday's 22:00–02:00 occurrence matches.
            var dayFlag = 1 << (int)day.DayOfWeek;
            if ((RecurrenceDaysMask & dayFlag) == 0) continue;
            // These are local wall-clock times, so on a DST change day the real length differs
            // from RecurrenceDurationMinutes by the shift.
            var start = day + RecurrenceStart.Value;
            var end = start.AddMinutes(RecurrenceDurationMinutes);
            if (localNow >= start && localNow < end) return true;
        }

        return false;
    }
}

/// <summary>Join row associating a maintenance window with one device.</summary>
public class MaintenanceWindowDevice
{
    public int MaintenanceWindowId { get; set; }
    public MaintenanceWindow? MaintenanceWindow { get; set; }

    public int DeviceId { get; set; }
    public Device? Device { get; set; }
}
