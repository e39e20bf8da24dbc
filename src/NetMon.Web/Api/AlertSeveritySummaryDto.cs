/*
 * Turns a per-severity count map into five fixed fields plus their sum, for display as a summary
 * card.
 */
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>Per-severity alert counts for the severity summary card.</summary>
public sealed record AlertSeveritySummaryDto(
    int Critical,
    int Major,
    int Minor,
    int Warning,
    int Info,
    int Total)
{
    /// <summary>Builds the summary from a per-severity count map, zero-filling absent severities.</summary>
    public static AlertSeveritySummaryDto From(IReadOnlyDictionary<AlertSeverity, int> counts)
    {
        // The lookup is a local function, so each of the five reads below gets the same
        // missing-key handling.
        int Count(IReadOnlyDictionary<AlertSeverity, int> source, AlertSeverity severity) =>
            source.TryGetValue(severity, out var value) ? value : 0;

        var critical = Count(counts, AlertSeverity.Critical);
        var major = Count(counts, AlertSeverity.Major);
        var minor = Count(counts, AlertSeverity.Minor);
        var warning = Count(counts, AlertSeverity.Warning);
        var info = Count(counts, AlertSeverity.Info);

        // Total is the sum of the five fields only, so a map entry for any other severity value is
        // ignored. For example, {Critical: 2, Warning: 3} gives 2, 0, 0, 3, 0 with Total 5.
        return new AlertSeveritySummaryDto(
            critical, major, minor, warning, info,
            critical + major + minor + warning + info);
    }
}
