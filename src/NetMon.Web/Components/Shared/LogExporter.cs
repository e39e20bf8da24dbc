using System.Globalization;
using System.Text;
using Microsoft.JSInterop;
using NetMon.Core.Abstractions;

namespace NetMon.Web.Components.Shared;

/// <summary>
/// Shared CSV / PDF export for the log-style pages, so the Dashboard's Log Reader, the per-device
/// Log Browser and the Syslog view all hand the admin the same two formats.
///
/// Takes an <see cref="IJSRuntime"/> rather than being bound to a razor component: all three pages
/// deliver the file to the browser the same way (the <c>netmon.downloadBase64</c> / <c>netmon.downloadText</c>
/// helpers), and the delivery is one JS call.
/// </summary>
public static class LogExporter
{
    /// <summary>
    /// The row ceiling an export collects. The visible grids are compact, so every log view
    /// silently trims its result to a fixed display count (200, or 1000 for the Log Browser) —
    /// which is not what an admin means by "export this filtered list". Exporting therefore
    /// re-runs the search at this higher limit. High enough to cover any real retention window at
    /// NetMon's scale (tens of devices); low enough that a pathological "everything" wouldn't try
    /// to render a billion-cell PDF. The page still builds the result in one pass, so bounding the
    /// query is the whole safety valve.
    /// </summary>
    public const int MaxRows = 100_000;

    /// <summary>Build a CSV from pre-formatted cells and deliver it as a file download.</summary>
    public static Task DownloadCsvAsync(IJSRuntime js, string baseName,
        IReadOnlyList<string> columns, IReadOnlyList<object[]> rows)
    {
        // The header row comes first, then one line per row. Every header and cell goes through
        // Formatting.CsvField, and row values are first turned into invariant-culture text by
        // Cell.
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", columns.Select(Formatting.CsvField)));
        foreach (var row in rows)
        {
            sb.AppendLine(string.Join(",", row.Select(v => Formatting.CsvField(Cell(v)))));
        }

        // The filename is the base name plus a UTC timestamp to the second, e.g.
        // "syslog-yyyyMMdd-HHmmss.csv". Repeated exports get distinct names unless two land in the
        // same second.
        return DeliverTextAsync(js, $"{baseName}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.csv", sb.ToString(), "text/csv");
    }

    /// <summary>Build a PDF from the same pre-formatted cells, via the tabular PDF exporter,
    /// and deliver it as a file download.</summary>
    public static Task DownloadPdfAsync(IJSRuntime js, ITabularPdfExporter exporter, string baseName,
        string title, string subtitle, IReadOnlyList<string> columns, IReadOnlyList<object[]> rows)
    {
        // The PDF exporter receives the typed row values as they are. Cell formatting applies only
        // to the CSV path.
        var bytes = exporter.Render(new TabularDocument(title, subtitle, columns, rows, DateTime.UtcNow));

        return DeliverBytesAsync(js, $"{baseName}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.pdf", bytes, "application/pdf");
    }

    /// <summary>The exported range as the PDF's subtitle line.</summary>
    public static string RangeSubtitle(DateTime? fromUtc, DateTime? toUtc, int rowCount, string? filters = null)
    {
        // The four null combinations each give their own wording. For example, only fromUtc set
        // gives "… UTC onwards", and neither set gives "Everything kept".
        var range = (fromUtc, toUtc) switch
        {
            (null, null) => "Everything kept",
            (not null, null) => $"{fromUtc:yyyy-MM-dd HH:mm} UTC onwards",
            (null, not null) => $"Up to {toUtc:yyyy-MM-dd HH:mm} UTC",
            _ => $"{fromUtc:yyyy-MM-dd HH:mm} to {toUtc:yyyy-MM-dd HH:mm} UTC",
        };
        // With 42 rows and filters "level=error" this yields "<range> - 42 row(s) - level=error".
        // Blank or null filters drop the last segment entirely.
        var line = $"{range} - {rowCount.ToString(CultureInfo.InvariantCulture)} row(s)";
        return string.IsNullOrWhiteSpace(filters) ? line : $"{line} - {filters}";
    }

    /// <summary>Human-readable export scope label for page headers and PDF metadata.</summary>
    public static string ScopeLabel(string? instanceName)
        => string.IsNullOrWhiteSpace(instanceName) ? "All monitoring instances" : $"Instance: {instanceName.Trim()}";

    /// <summary>Safe, short instance component for CSV/PDF filenames.</summary>
    public static string FileNameScope(string? instanceName)
    {
        // Null or blank input returns "", so callers can append the result straight after the base
        // name without a dangling dash.
        if (string.IsNullOrWhiteSpace(instanceName)) return string.Empty;

        var sb = new StringBuilder();
        // Letters and digits are kept lowercased. Any run of other characters becomes a single
        // '-', and leading ones are skipped because the builder is still empty. For example, "
        // Core Site #2 " becomes "core-site-2".
        foreach (var c in instanceName.Trim())
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(char.ToLowerInvariant(c));
            }
            else if (sb.Length > 0 && sb[^1] != '-')
            {
                sb.Append('-');
            }
        }

        // This trims any trailing dash. If no letter or digit was present at all, the empty slug
        // returns "".
        var slug = sb.ToString().Trim('-');
        if (slug.Length == 0) return string.Empty;
        // The slug is capped at 40 characters, and the cut is re-trimmed so it never ends in '-'.
        // The leading '-' separates it from the base name.
        return "-" + (slug.Length > 40 ? slug[..40].TrimEnd('-') : slug);
    }

    /// <summary>JSDisconnectedException (the circuit dropped between the click and the reply)
    /// means the file was never going to be delivered, but an unhandled exception out of a Blazor
    /// event handler tears down the whole circuit — which is a worse outcome for someone who
    /// merely clicked Export and then navigated away.</summary>
    private static async Task DeliverTextAsync(IJSRuntime js, string fileName, string content, string contentType)
    {
        try
        {
            await js.InvokeVoidAsync("netmon.downloadText", fileName, contentType, content);
        }
        catch (JSDisconnectedException)
        {
            // The browser went away mid-export; there is nothing to deliver the file to.
        }
    }

    private static async Task DeliverBytesAsync(IJSRuntime js, string fileName, byte[] content, string contentType)
    {
        try
        {
            // The PDF bytes reach netmon.downloadBase64 as a Base64 string.
            await js.InvokeVoidAsync("netmon.downloadBase64", fileName, contentType, Convert.ToBase64String(content));
        }
        catch (JSDisconnectedException)
        {
            // The browser went away mid-export; there is nothing to deliver the file to.
        }
    }

    /// <summary>
    /// Case order matters. DateTime and double are also IFormattable, so they must match before the
    /// generic IFormattable case. A double such as 0.30000000000000004 becomes "0.3".
    /// </summary>
    private static string Cell(object? value) => value switch
    {
        null => string.Empty,
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        bool b => b ? "Yes" : "No",
        // A raw double leaks the binary representation deep into the 15th digit
        // (0.1 + 0.2 → 0.30000000000000004) — noise in a forensic export.
        double f => f.ToString("0.##", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };
}
