using NetMon.Services.Instances;

namespace NetMon.Services.Reporting;

/// <summary>
/// Writes a <see cref="NetMon.Core.Abstractions.TabularDocument"/> as a PDF: the
/// title at the top, the subtitle under it, the data under headers that repeat
/// on every page, a page number at the bottom.
///
/// Columns are sized to their longest content and then shared out
/// proportionally over the page width, with a floor per column.
/// </summary>
internal sealed class TabularPdfExporter : NetMon.Core.Abstractions.ITabularPdfExporter
{
    private const double A4Short = 595.28;
    private const double A4Long = 841.89;

    private const double Margin = 36;

    /// <summary>Height of the header band, in points.</summary>
    private const double HeaderHeight = 46;

    private const double FooterHeight = 28;

    private const double TitleSize = 14;

    private const double SubtitleSize = 8.5;

    private const double HeaderSize = 8;

    private const double BodySize = 7.5;

    private const double FooterSize = 7;

    private const double LineHeight = 9.2;

    private const double RowPadding = 3;

    private const double CellGap = 5;

    /// <summary>Measuring more than this buys nothing: column width is decided
    /// by typical content, not by searching a 300-character description for its
    /// longest word.</summary>
    private const int WidthSampleLength = 140;

    public byte[] Render(NetMon.Core.Abstractions.TabularDocument document)
    {
        // More than five columns switches to landscape, swapping the A4 sides so the wider edge
        // carries the columns.
        var landscape = document.Columns.Count > 5;
        var width = landscape ? A4Long : A4Short;
        var height = landscape ? A4Short : A4Long;

        var contentWidth = width - 2 * Margin;

        var widths = MeasureColumns(document, contentWidth);

        var bodyTop = height - Margin - HeaderHeight;
        var bodyBottom = Margin + FooterHeight;

        var pages = Paginate(document, widths, bodyTop, bodyBottom);

        var pdf = new PdfDocumentWriter(width, height)
        {
            Title    = document.Title,
            Subject  = document.Subtitle ?? "Network monitoring platform for Cisco, MikroTik and standards-based network devices.",
            CreatedUtc = document.GeneratedUtc
        };

        for (var i = 0; i < pages.Count; i++)
        {
            if (i > 0)
            {
                pdf.AddPage();
            }

            DrawPage(pdf, document, pages[i], widths, width, height, i + 1, pages.Count);
        }

        return pdf.Build();
    }

    /// <summary>
    /// Every column gets its longest content measured, then the page width is
    /// shared out in proportion. A column never gets less than a small floor;
    /// if the floors push the total over the width, all columns are scaled
    /// down together.
    /// </summary>
    private static double[] MeasureColumns(NetMon.Core.Abstractions.TabularDocument document, double contentWidth)
    {
        var count = document.Columns.Count;
        var widths = new double[count];
        if (count == 0)
        {
            return widths;
        }

        // Only the first 400 rows are measured, so very large reports do not pay for measuring
        // every cell; later rows simply wrap.
        var sample = Math.Min(document.Rows.Count, 400);
        var measured = new double[count];
        for (var c = 0; c < count; c++)
        {
            measured[c] = PdfDocumentWriter.MeasureText(document.Columns[c], HeaderSize, bold: true);
        }

        for (var r = 0; r < sample; r++)
        {
            var row = document.Rows[r];
            for (var c = 0; c < count && c < row.Length; c++)
            {
                var text = Format(row[c]);
                if (text.Length == 0)
                {
                    continue;
                }

                var cut = text.Length <= WidthSampleLength ? text : text[..WidthSampleLength];
                var width = PdfDocumentWriter.MeasureText(cut, BodySize, bold: false);
                if (width > measured[c])
                {
                    measured[c] = width;
                }
            }
        }

        // The gaps between columns come off first, e.g. 4 columns on portrait A4 leave 523.28 - 15
        // = 508.28 points to share.
        var target = contentWidth - CellGap * (count - 1);
        var total = measured.Sum();

        // Empty headers and empty cells measure to nothing, so the width is split evenly instead
        // of dividing by zero.
        if (total <= 0)
        {
            Array.Fill(widths, target / count);
            return widths;
        }

        // Proportional shares with a floor, then scaled down if the floors
        // overshoot the target.
        var floor = Math.Min(FooterHeight, target / count);
        for (var c = 0; c < count; c++)
        {
            widths[c] = Math.Max(floor, target * (measured[c] / total));
        }

        // Raising narrow columns to the floor can push the sum past the target; scaling every
        // column by the same factor keeps their proportions and fits the page again.
        var flooredTotal = widths.Sum();
        if (flooredTotal > target)
        {
            var scale = target / flooredTotal;
            for (var c = 0; c < count; c++)
            {
                widths[c] *= scale;
            }
        }

        return widths;
    }

    /// <summary>
    /// Each row is wrapped to its columns' widths; a row taller than a page is
    /// split, and a part that would push the page past its bottom starts a new
    /// page, with the header carried over.
    /// </summary>
    private static List<List<LaidOutRow>> Paginate(
        NetMon.Core.Abstractions.TabularDocument document,
        double[] widths,
        double bodyTop,
        double bodyBottom)
    {
        var pages = new List<List<LaidOutRow>>();
        var page = new List<LaidOutRow>();
        // Space for the header line is held back on every page, since headers repeat.
        const double headerAllowance = LineHeight + RowPadding;
        var cursor = bodyTop - headerAllowance;
        var capacity = bodyTop - headerAllowance - bodyBottom;
        // Lines per page, never below one, so a split part always makes progress even on a tiny
        // body area.
        var perPage = Math.Max(1, (int)((capacity - RowPadding) / LineHeight));

        foreach (var row in document.Rows)
        {
            var laidOut = LayOut(row, document.Columns.Count, widths);

            foreach (var part in laidOut.Split(perPage))
            {
                // A part that overflows starts a new page only when the current page holds
                // something, so a single oversized part is placed rather than looping forever.
                if (cursor - part.Height < bodyBottom && page.Count > 0)
                {
                    pages.Add(page);
                    page    = [];
                    cursor  = bodyTop - headerAllowance;
                }

                page.Add(part);
                cursor -= part.Height;
            }
        }

        // A document with no rows still yields one page, so the title, headers and the empty-table
        // notice are drawn.
        if (page.Count > 0 || pages.Count == 0)
        {
            pages.Add(page);
        }

        return pages;
    }

    private static LaidOutRow LayOut(object[] row, int columnCount, double[] widths)
    {
        var cells = new string[columnCount][];
        // Starting at one line gives a row of all-empty cells the height of a single line.
        var lines = 1;

        for (var c = 0; c < columnCount; c++)
        {
            var raw = c < row.Length ? Format(row[c]) : string.Empty;
            if (raw.Length == 0)
            {
                cells[c] = [];
                continue;
            }

            cells[c] = Wrap(raw, widths[c]);
            lines = Math.Max(lines, cells[c].Length);
        }

        return new LaidOutRow(cells, lines * LineHeight + RowPadding);
    }

    /// <summary>
    /// Breaks <paramref name="text"/> into lines no wider than the column. A
    /// string with no spaces in it — a serial, a long alias — still has to fit,
    /// so one that is wider than the column on its own is broken at the last
    /// character that fits.
    /// </summary>
    private static string[] Wrap(string text, double width)
    {
        var lines = new List<string>();

        foreach (var line in PdfDocumentWriter.WrapText(text, BodySize, width, bold: false))
        {
            // A line the writer could not break at a space may still be too wide; only those go on
            // to character breaking.
            if (PdfDocumentWriter.MeasureText(line, BodySize, bold: false) <= width)
            {
                lines.Add(line);
                continue;
            }

            lines.AddRange(BreakByCharacter(line, width));
        }

        // An empty result becomes one empty line so the cell keeps a line count of at least one.
        return lines.Count == 0 ? [string.Empty] : lines.ToArray();
    }

    private static IEnumerable<string> BreakByCharacter(string text, double width)
    {
        var start = 0;
        while (start < text.Length)
        {
            // At least one character is taken each pass even if it alone is wider than the column,
            // which guarantees the loop ends.
            var length = 1;
            while (start + length < text.Length && PdfDocumentWriter.MeasureText(text.Substring(start, length + 1), BodySize, bold: false) <= width)
            {
                length++;
            }

            yield return text.Substring(start, length);
            start += length;
        }
    }

    private static void DrawPage(
        PdfDocumentWriter pdf,
        NetMon.Core.Abstractions.TabularDocument document,
        List<LaidOutRow> rows,
        double[] widths,
        double width,
        double height,
        int pageNumber,
        int pageCount)
    {
        const double Left = Margin;
        var right = width - Margin;

        if (pageNumber == 1)
        {
            pdf.DrawText(Left, height - Margin - TitleSize, TitleSize, document.Title, bold: true);

            if (!string.IsNullOrWhiteSpace(document.Subtitle))
            {
                pdf.DrawText(Left, height - Margin - TitleSize - 13, SubtitleSize, document.Subtitle!, gray: 0.35);
            }
        }
        else
        {
            pdf.DrawText(Left, height - Margin - TitleSize, 10, document.Title, bold: true, gray: 0.3);
        }

        // Header baseline sits inside the header band, a few points above its bottom edge.
        var headerBaseline = height - Margin - HeaderHeight + 3 + 1;
        pdf.DrawRule(Left, right, headerBaseline + LineHeight - 2, lineWidth: 0.75, gray: 0.6);

        var cursor = Left;
        for (var c = 0; c < document.Columns.Count; c++)
        {
            pdf.DrawText(cursor, headerBaseline, HeaderSize, Clip(document.Columns[c], widths[c], HeaderSize, bold: true), bold: true);
            cursor += widths[c] + CellGap;
        }

        pdf.DrawRule(Left, right, headerBaseline - RowPadding, lineWidth: 0.75, gray: 0.6);

        // Body starts two paddings under the header baseline: one for the rule, one for clearance.
        var rowTop = headerBaseline - RowPadding - RowPadding;

        foreach (var row in rows)
        {
            // The first line of a row drops one line height; the remaining height is taken after
            // drawing so the rule sits below the tallest cell.
            rowTop -= LineHeight;
            cursor = Left;

            for (var c = 0; c < row.Cells.Length; c++)
            {
                var lines = row.Cells[c];
                for (var l = 0; l < lines.Length; l++)
                {
                    pdf.DrawText(cursor, rowTop - l * LineHeight, BodySize, lines[l]);
                }

                cursor += widths[c] + CellGap;
            }

            rowTop -= row.Height - LineHeight;
            pdf.DrawRule(Left, right, rowTop + RowPadding - 1, lineWidth: 0.4, gray: 0.87);
        }

        if (rows.Count == 0)
        {
            pdf.DrawText(Left, rowTop - LineHeight, HeaderSize, "No rows matched. The filters and the range are printed above.", gray: 0.4);
        }

        // The footer baseline reuses HeaderHeight's value of 46 points measured from the page
        // bottom.
        var footer = HeaderHeight;
        pdf.DrawRule(Left, right, footer + LineHeight - 2, lineWidth: 0.5, gray: 0.75);
        pdf.DrawText(Left, footer, FooterSize, $"NetMon - generated {document.GeneratedUtc:yyyy-MM-dd HH:mm:ss} UTC", gray: 0.4);

        var footNote = string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "Page {0} of {1}",
            pageNumber,
            pageCount);
        // Page number is right-aligned by measuring it and starting that far left of the right
        // margin.
        pdf.DrawText(right - PdfDocumentWriter.MeasureText(footNote, FooterSize, bold: false), footer, FooterSize, footNote, gray: 0.4);
    }

    /// <summary>
    /// Trims a header that is wider than its column down to the longest prefix
    /// that fits. A data cell never gets this treatment — it wraps instead —
    /// but a header running past its column would overlap the next one.
    /// </summary>
    private static string Clip(string text, double width, double size, bool bold)
    {
        if (PdfDocumentWriter.MeasureText(text, size, bold) <= width)
        {
            return text;
        }

        var shown = text;
        // Stops at one character, so a header never vanishes entirely even if that character is
        // still too wide.
        while (shown.Length > 1 && PdfDocumentWriter.MeasureText(shown, size, bold) > width)
        {
            shown = shown[..^1];
        }

        return shown;
    }

    private readonly record struct LaidOutRow(string[][] Cells, double Height)
    {
        /// <summary>
        /// Cuts a row with more lines than <paramref name="maxLines"/> into
        /// parts that each fit on a page; a row that fits comes back whole.
        /// </summary>
        public IEnumerable<LaidOutRow> Split(int maxLines)
        {
            // Line count of the tallest cell decides whether the row must be split.
            var total = Cells.Length == 0 ? 0 : Cells.Max(c => c.Length);
            if (total <= maxLines)
            {
                yield return this;
                yield break;
            }

            for (var offset = 0; offset < total; offset += maxLines)
            {
                // The last part takes only what is left, e.g. 25 lines at 10 per page give parts
                // of 10, 10 and 5.
                var take = Math.Min(maxLines, total - offset);
                var cells = new string[Cells.Length][];
                for (var c = 0; c < Cells.Length; c++)
                {
                    cells[c] = Cells[c].Skip(offset).Take(take).ToArray();
                }

                yield return new LaidOutRow(cells, take * LineHeight + RowPadding);
            }
        }
    }

    /// <summary>
    /// Turns a cell value into text, so a timestamp reads as
    /// <c>2026-07-17 21:00:00</c> rather than the framework's number dump or
    /// an invariant fragment, and booleans read as Yes/No.
    /// </summary>
    internal static string Format(object? value) => value switch
    {
        null              => string.Empty,
        DateTime d         => d.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
        DateTimeOffset dto => dto.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
        bool b             => b ? "Yes" : "No",
        double dbl         => dbl.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
        float f            => f.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
        decimal dec        => dec.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
        IFormattable fmt   => fmt.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _                  => value.ToString() ?? string.Empty
    };
}
