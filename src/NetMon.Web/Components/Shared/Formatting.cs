using System.Globalization;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Components.Shared;

/// <summary>
/// Display formatting shared by the devices pages: bit rates, byte counts,
/// durations, relative times and status names.
///
/// Centralised so a number shows the same way everywhere; the device list,
/// the detail page and anything added later would otherwise drift apart.
/// </summary>
public static class Formatting
{
    /// <summary>
    /// Shown where a value is not known. An em dash.
    /// </summary>
    public const string NoValue = "—";

    private static readonly string[] BitRateUnits = ["bps", "kbps", "Mbps", "Gbps", "Tbps", "Pbps"];
    private static readonly string[] ByteUnits = ["B", "KB", "MB", "GB", "TB", "PB", "EB"];

    /// <summary>
    /// Formats bits per second with a decimal unit prefix: 950 bps, 1.50 Mbps.
    /// </summary>
    public static string FormatBits(double bitsPerSecond) =>
        Scale(bitsPerSecond, 1000d, BitRateUnits);

    /// <summary>
    /// Formats a byte count with a binary unit prefix: 512 B, 1.50 MB.
    /// </summary>
    public static string FormatBytes(long bytes) =>
        Scale(bytes, 1024d, ByteUnits);

    /// <summary>
    /// Formats a response time. Sub-millisecond figures keep two decimal
    /// places because rounding 0.4 ms to "0 ms" throws the detail away on
    /// the fastest of local networks.
    /// </summary>
    public static string FormatDuration(TimeSpan duration)
    {
        // The sign is taken off first so every branch formats the magnitude; for example, -1.5 s
        // becomes "-1.5 s".
        var sign = duration < TimeSpan.Zero ? "-" : string.Empty;
        var magnitude = duration.Duration();

        if (magnitude.TotalMilliseconds < 1000)
        {
            // Below 10 ms two decimals are kept (0.42 ms), while 10 to 999 ms rounds to whole
            // milliseconds (245 ms).
            var decimals = magnitude.TotalMilliseconds < 10 ? 2 : 0;
            return sign + Number(magnitude.TotalMilliseconds, decimals) + " ms";
        }

        if (magnitude.TotalSeconds < 60)
        {
            return sign + Number(magnitude.TotalSeconds, 1) + " s";
        }

        if (magnitude.TotalMinutes < 60)
        {
            return sign + Invariant(magnitude.Minutes) + "m " + Pad(magnitude.Seconds) + "s";
        }

        if (magnitude.TotalHours < 24)
        {
            // TotalHours is truncated, so 3 h 59 m 59 s still reads "3h 59m".
            return sign + Invariant((int)magnitude.TotalHours) + "h " + Pad(magnitude.Minutes) + "m";
        }

        return sign + Invariant((int)magnitude.TotalDays) + "d " + Invariant(magnitude.Hours) + "h";
    }

    /// <summary>
    /// Formats a raw uptime, in seconds since boot, as a duration: "42 days"
    /// or "4 hours 12 minutes". Two units at most, because device uptimes run
    /// from seconds after a reboot to years, and a third unit adds noise
    /// without telling anyone whether they are looking at a fresh reboot.
    /// </summary>
    public static string FormatUptime(long seconds)
    {
        // A negative count has no sensible uptime, so the placeholder is shown.
        if (seconds < 0)
        {
            return NoValue;
        }

        var uptime = TimeSpan.FromSeconds(seconds);

        if (uptime.TotalDays >= 1)
        {
            var days = (int)uptime.TotalDays;
            // The hour is dropped when zero, so exactly 2 days reads "2 days" and 2 days 5 hours
            // reads "2 days 5 hours".
            return Plural(days, "day") + (uptime.Hours > 0 ? " " + Plural(uptime.Hours, "hour") : string.Empty);
        }

        if (uptime.TotalHours >= 1)
        {
            return Plural(uptime.Hours, "hour") + (uptime.Minutes > 0 ? " " + Plural(uptime.Minutes, "minute") : string.Empty);
        }

        if (uptime.TotalMinutes >= 1)
        {
            return Plural(uptime.Minutes, "minute");
        }

        return Plural((int)uptime.TotalSeconds, "second");
    }

    /// <summary>
    /// Formats a UTC timestamp relative to now: "3 minutes ago", "in 2 days".
    /// </summary>
    public static string FormatRelative(DateTime? utc)
    {
        if (utc is null)
        {
            return NoValue;
        }

        var moment = AsUtc(utc.Value);
        var delta = DateTime.UtcNow - moment;
        // Timestamps ahead of the clock read "in ..." rather than "ago".
        var inFuture = delta < TimeSpan.Zero;
        var magnitude = delta.Duration();

        // Within 5 seconds either way the text reads "just now", which hides small clock skew
        // between server and device.
        if (magnitude.TotalSeconds < 5)
        {
            return "just now";
        }

        var phrase = magnitude.TotalSeconds < 60
            ? Plural((int)magnitude.TotalSeconds, "second")
            : magnitude.TotalMinutes < 60
                ? Plural((int)magnitude.TotalMinutes, "minute")
                : magnitude.TotalHours < 24
                    ? Plural((int)magnitude.TotalHours, "hour")
                    : magnitude.TotalDays < 30
                        ? Plural((int)magnitude.TotalDays, "day")
                        : magnitude.TotalDays < 365
                            ? Plural((int)(magnitude.TotalDays / 30), "month")
                            : Plural((int)(magnitude.TotalDays / 365), "year");

        return inFuture ? "in " + phrase : phrase + " ago";
    }

    /// <summary>
    /// Formats a UTC timestamp in full, for tooltips where the relative form
    /// is not enough.
    /// </summary>
    public static string FormatUtc(DateTime? utc) =>
        utc is null ? NoValue : AsUtc(utc.Value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";

    /// <summary>
    /// Maps a device status to the short CSS token used for its pill.
    /// </summary>
    public static string StatusCssClass(DeviceStatus status) => status switch
    {
        DeviceStatus.Up => "up",
        DeviceStatus.Warning => "warn",
        DeviceStatus.Critical => "down",
        DeviceStatus.Down => "down",
        DeviceStatus.DependencyDown => "down",
        DeviceStatus.Maintenance => "maint",
        _ => "unknown",
    };

    /// <summary>
    /// Maps a device status to wording for accessibility labels and tooltips.
    /// </summary>
    public static string StatusLabel(DeviceStatus status) => status switch
    {
        DeviceStatus.Up => "Up",
        DeviceStatus.Warning => "Warning",
        DeviceStatus.Critical => "Critical",
        DeviceStatus.Down => "Down",
        DeviceStatus.Maintenance => "Maintenance",
        DeviceStatus.Disabled => "Disabled",
        DeviceStatus.DependencyDown => "Dependency down",
        _ => "Unknown",
    };

    /// <summary>
    /// CSS class of the left-edge accent stripe on an alert row.
    /// </summary>
    public static string SeverityCssClass(AlertSeverity severity) => severity switch
    {
        AlertSeverity.Critical => "nm-sev-critical",
        AlertSeverity.Major => "nm-sev-major",
        AlertSeverity.Minor => "nm-sev-minor",
        AlertSeverity.Warning => "nm-sev-warning",
        _ => "nm-sev-info",
    };

    /// <summary>
    /// Wording for an alert severity, sentence case to match <see
    /// cref="StatusLabel"/> so a row's pill and its stripe read consistently.
    /// </summary>
    public static string SeverityLabel(AlertSeverity severity) => severity switch
    {
        AlertSeverity.Critical => "Critical",
        AlertSeverity.Major => "Major",
        AlertSeverity.Minor => "Minor",
        AlertSeverity.Warning => "Warning",
        _ => "Info",
    };

    /// <summary>
    /// Shortens a long host name or address for a list cell, keeping the
    /// first <paramref name="maxLength"/> characters and marking the cut.
    /// The full value belongs in the cell's title attribute.
    /// </summary>
    public static string Truncate(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value) || maxLength <= 0)
        {
            return string.Empty;
        }

        // The ellipsis counts towards maxLength, so "router-01" cut to 5 becomes "rout…"; at least
        // one character is kept, so a limit of 1 gives "r…".
        return value.Length <= maxLength ? value : value[..Math.Max(1, maxLength - 1)] + "…";
    }

    /// <summary>
    /// Quotes a value for CSV where it contains a comma, quote or newline, so
    /// a device name with a comma in it does not shift the columns.
    /// </summary>
    public static string CsvField(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        if (value.IndexOfAny(CsvSpecialCharacters) < 0)
        {
            return value;
        }

        // Embedded quotes are doubled inside the quoted field, so a"b becomes "a""b".
        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Number formatting that falls back to the shared placeholder for values
    /// that have no reading at all. Blazor renders NaN and the infinities as
    /// their own words otherwise.
    /// </summary>
    public static string Number(double value, int decimals)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return NoValue;
        }

        // Clamped so a caller cannot ask for a format string outside 0 to 6 decimals.
        var clamped = Math.Clamp(decimals, 0, 6);

        // Invariant culture keeps the decimal and group separators the same whatever the server
        // culture; N formatting adds thousands separators, as in 1,234.
        return value.ToString("N" + clamped.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    private static string Scale(double value, double factor, IReadOnlyList<string> units)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return NoValue;
        }

        var sign = value < 0 ? "-" : string.Empty;
        var magnitude = Math.Abs(value);
        var unit = 0;

        // The loop stops at the last unit, so a value too large for it stays in that unit with a
        // bigger number rather than indexing past the array.
        while (magnitude >= factor && unit < units.Count - 1)
        {
            magnitude /= factor;
            unit++;
        }

        // Three significant figures reads better than a fixed decimal count:
        // 1.50 Mbps and 94.5 Mbps both look right under the same label.
        var decimals = unit == 0 ? 0 : magnitude >= 100 ? 0 : magnitude >= 10 ? 1 : 2;

        return sign + Number(magnitude, decimals) + " " + units[unit];
    }

    /// <summary>
    /// FormatUtc and FormatRelative both go through this, so a local time is converted before it is
    /// printed or compared with UtcNow.
    /// </summary>
    private static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),

        // An unspecified kind is assumed to be UTC.
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };

    private static string Plural(int count, string noun) =>
        Invariant(count) + " " + noun + (count == 1 ? string.Empty : "s");

    private static string Invariant(int value) =>
        value.ToString(CultureInfo.InvariantCulture);

    private static string Pad(int value) =>
        value.ToString("00", CultureInfo.InvariantCulture);

    /// <summary>Characters that force a CSV field to be quoted.</summary>
    private static readonly char[] CsvSpecialCharacters = [',', '"', '\n', '\r'];
}
