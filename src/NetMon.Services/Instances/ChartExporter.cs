/*
 * Exports a chart as PNG, SVG, PDF or CSV and returns a Result that holds either a file name,
 * content type and bytes, or a validation error. Export checks what each format needs. PNG and SVG
 * pass the browser's output through. CSV is built from the series points. PDF lays out header
 * text, the rendered image, an optional note and a statistics table through PdfDocumentWriter. For
 * PDF, ReadPng parses the image chunk by chunk and either hands the compressed data over as it is
 * or decodes it through Unfilter into 8-bit samples and a mask, which Deflate recompresses. Apart
 * from the logger, no state is kept between calls.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Instances;

/// <summary>
/// Turns a chart into a downloadable file. PNG and SVG are the browser's own render passed
/// through; PDF puts the browser's PNG on a page of the chart's paper size with its title, range,
/// note and statistics; CSV is built here from the chart's data. Nothing is read or written
/// outside memory.
/// </summary>
internal sealed class ChartExporter
{
    /// <summary>
    /// The signature bytes that start a PNG file. The PNG branch of Export and ReadPng both refuse
    /// input that does not begin with them.
    /// </summary>
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Page margin in PDF points, used on all four sides. At 72 points to the inch this is half an
    /// inch.
    /// </summary>
    private const double Margin = 36;

    private readonly ILogger _logger;

    /// <summary>
    /// The logger is typed for InstanceChartService but stored as a plain ILogger, so entries are
    /// logged under that service's category.
    /// </summary>
    public ChartExporter(ILogger<InstanceChartService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Every failure comes back as a Validation result and is not thrown. nowUtc is passed in so
    /// the file name, the printed export time and the PDF creation date all agree.
    /// </summary>
    public Result<ChartExport> Export(InstanceChart chart, string instanceName, ChartData? data, ChartExportRequest request, DateTime nowUtc)
    {
        var stem = FileStem(chart, nowUtc);
        switch (request.Format)
        {
            case ChartExportFormat.Png:
                // The bytes must be non-empty and start with the signature. Beyond that they are
                // returned untouched, not decoded.
                if (request.RenderedImage is not { Length: > 0 } png || !png.AsSpan().StartsWith(PngSignature))
                {
                    return Result<ChartExport>.Failure("The PNG export needs the chart as rendered by the browser.", ResultErrorKind.Validation);
                }

                return Done(new ChartExport(stem + ".png", "image/png", png));

            case ChartExportFormat.Svg:
                if (string.IsNullOrWhiteSpace(request.Svg))
                {
                    return Result<ChartExport>.Failure("The SVG export needs the chart's markup.", ResultErrorKind.Validation);
                }

                return Done(new ChartExport(stem + ".svg", "image/svg+xml", Encoding.UTF8.GetBytes(StandaloneSvg(request.Svg))));

            case ChartExportFormat.Pdf:
                // Only presence is checked here. The signature and chunk structure are checked in
                // ReadPng, and its error and kind are carried back through the pdf result.
                if (request.RenderedImage is not { Length: > 0 } rendered)
                {
                    return Result<ChartExport>.Failure("The PDF export needs the chart as rendered by the browser.", ResultErrorKind.Validation);
                }

                var pdf = BuildPdf(chart, instanceName, data, request, rendered, nowUtc);
                return pdf.IsFailure
                    ? Result<ChartExport>.Failure(pdf.Error!, pdf.ErrorKind)
                    : Done(new ChartExport(stem + ".pdf", "application/pdf", pdf.Value));

            case ChartExportFormat.Csv:
                // Only CSV needs the data itself; the PDF uses it only when it is there.
                if (data is null)
                {
                    return Result<ChartExport>.Failure("The chart's data could not be read for the CSV export.", ResultErrorKind.Validation);
                }

                return Done(new ChartExport(stem + ".csv", "text/csv", BuildCsv(data)));

            default:
                return Result<ChartExport>.Failure($"Export format {request.Format} is not supported.", ResultErrorKind.Validation);
        }

        // Local helper, so every successful branch logs the file name and byte count once before
        // wrapping the export.
        Result<ChartExport> Done(ChartExport export)
        {
            _logger.LogDebug("Exported chart {Chart} as {Format}: {File}, {Bytes} bytes",
                chart.Name, request.Format, export.FileName, export.Content.Length);
            return Result<ChartExport>.Success(export);
        }
    }

    /// <summary>
    /// The chart's export file name without extension, else its name followed by the export
    /// time; characters that are invalid in file names are removed and spaces become underscores.
    /// </summary>
    private static string FileStem(InstanceChart chart, DateTime nowUtc)
    {
        // Trims, splits on every invalid file-name character and joins the pieces again, which
        // drops those characters, then turns spaces into underscores. On a platform where ':' and
        // '/' are invalid, "CPU: load/min" becomes "CPU_loadmin".
        static string Clean(string name) =>
            string.Concat(name.Trim().Split(Path.GetInvalidFileNameChars())).Replace(' ', '_');

        // The export file name is used only if something survives cleaning. A name made only of
        // invalid characters falls back to the chart name.
        if (!string.IsNullOrWhiteSpace(chart.ExportFileName) && Clean(chart.ExportFileName).Length > 0)
        {
            return Clean(chart.ExportFileName);
        }

        var name = Clean(chart.Name);
        // An empty cleaned name becomes "chart". The suffix is an eight-digit date, a dash and a
        // six-digit time, so two exports in the same second get the same stem.
        return $"{(name.Length == 0 ? "chart" : name)}_{nowUtc:yyyyMMdd-HHmmss}";
    }

    /// <summary>
    /// Markup taken from a page lacks the XML declaration and, as HTML serialises it, often the
    /// SVG namespace; a file opened on its own needs both.
    /// </summary>
    private static string StandaloneSvg(string svg)
    {
        var markup = svg.Trim();
        // A namespace is added only when the markup opens with the svg tag and has no xmlns
        // attribute anywhere. markup[4..] keeps everything after "<svg", so "<svg width=..."
        // becomes "<svg xmlns=... width=...".
        if (markup.StartsWith("<svg", StringComparison.OrdinalIgnoreCase) && !markup.Contains("xmlns=", StringComparison.Ordinal))
        {
            markup = "<svg xmlns=\"http://www.w3.org/2000/svg\"" + markup[4..];
        }

        // The declaration is added only when the text does not already start with one. Export then
        // encodes the text as UTF-8, matching what it declares.
        return markup.StartsWith("<?xml", StringComparison.Ordinal) ? markup : "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + markup;
    }

    // ---------------------------------------------------------------- CSV

    /// <summary>
    /// One row per timestamp that any series has, one column per series; a series without a
    /// point at that time leaves its cell empty. UTF-8 with a byte-order mark so Excel reads it
    /// as such.
    /// </summary>
    private static byte[] BuildCsv(ChartData data)
    {
        var builder = new StringBuilder();
        builder.Append("Timestamp (UTC)");
        foreach (var series in data.Series)
        {
            // Each header cell is the series label, followed by its unit in parentheses unless the
            // unit is None, and is quoted by CsvField where needed.
            builder.Append(',').Append(CsvField(series.Unit == MetricUnit.None ? series.Label : $"{series.Label} ({series.Unit})"));
        }

        builder.AppendLine();

        // Each series becomes a map from timestamp to value. Grouping first keeps ToDictionary
        // from throwing on a repeated timestamp, and the last point at that time wins.
        var columns = data.Series
            .Select(s => s.Points.GroupBy(p => p.TimestampUtc).ToDictionary(g => g.Key, g => g.Last().Value))
            .ToList();
        // Rows are the union of all series timestamps, in ascending order. If series A has 10:00
        // and 10:05 and series B has 10:05 and 10:10, there are three rows; B's cell is empty at
        // 10:00 and A's is empty at 10:10.
        foreach (var timestamp in columns.SelectMany(c => c.Keys).Distinct().Order())
        {
            builder.Append(timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            foreach (var column in columns)
            {
                // The comma is written even when the cell stays empty, so every row has as many
                // columns as the header.
                builder.Append(',');
                if (column.TryGetValue(timestamp, out var value))
                {
                    // Up to six decimals with no trailing zeros, and always a point as the
                    // separator; 12.5000001 prints as 12.5.
                    builder.Append(value.ToString("0.######", CultureInfo.InvariantCulture));
                }
            }

            builder.AppendLine();
        }

        return Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(builder.ToString())).ToArray();
    }

    /// <summary>
    /// A field is quoted only if it holds a comma, a quote or a line break, and inner quotes are
    /// doubled; the label Rx, Tx becomes "Rx, Tx" in quotes.
    /// </summary>
    private static string CsvField(string s) => s.IndexOfAny([',', '"', '\n', '\r']) < 0
        ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

    // ---------------------------------------------------------------- PDF

    private Result<byte[]> BuildPdf(
        InstanceChart chart, string instanceName, ChartData? data, ChartExportRequest request, byte[] png, DateTime nowUtc)
    {
        // The request's paper size and orientation, when given, win over the chart's own.
        var (width, height) = PageSize(request.PaperSize ?? chart.PaperSize, request.Orientation ?? chart.Orientation);
        var pdf = new PdfDocumentWriter(width, height)
        {
            Title = chart.EffectiveTitle,
            Subject = string.IsNullOrWhiteSpace(instanceName) ? chart.Subtitle : $"{instanceName} - {chart.EffectiveTitle}",
            CreatedUtc = nowUtc
        };

        // ReadPng registers the image, and its mask if any, with the writer. On failure nothing
        // has been drawn, and its message is logged and returned as a Validation error.
        var image = ReadPng(pdf, png, out var error);
        if (image is null)
        {
            _logger.LogWarning("Chart {Chart} was not exported as PDF: {Error}", chart.Name, error);
            return Result<byte[]>.Failure(error!, ResultErrorKind.Validation);
        }

        // Layout runs top down. y starts at the top margin, and each item subtracts its height
        // before it is drawn, because PDF y grows upward and text is placed by its baseline.
        var contentWidth = width - 2 * Margin;
        var y = height - Margin;

        if (chart.IncludeBranding)
        {
            // Lowers y to the baseline of the 9-point line, then leaves 8 points of space below
            // it.
            y -= 9;
            pdf.DrawText(Margin, y, 9, string.IsNullOrWhiteSpace(instanceName) ? "NetMon" : $"NetMon - {instanceName}", bold: true, gray: 0.45);
            y -= 8;
        }

        y -= 16;
        pdf.DrawText(Margin, y, 16, chart.EffectiveTitle, bold: true);
        if (!string.IsNullOrWhiteSpace(chart.Subtitle))
        {
            y -= 14;
            pdf.DrawText(Margin, y, 10, chart.Subtitle!, gray: 0.35);
        }

        // The range is the one the data was built over, else the one the page showed.
        var from = data?.FromUtc ?? request.FromUtc;
        var to = data?.ToUtc ?? request.ToUtc;
        var facts = new List<string>();
        if (from is not null && to is not null)
        {
            facts.Add($"Range: {from:yyyy-MM-dd HH:mm} to {to:yyyy-MM-dd HH:mm} UTC");
        }

        if (!string.IsNullOrWhiteSpace(request.RequestedBy))
        {
            facts.Add($"Requested by {request.RequestedBy}");
        }

        if (chart.IncludeTimestamp)
        {
            facts.Add($"Exported {nowUtc:yyyy-MM-dd HH:mm:ss} UTC");
        }

        y -= 4;
        // The facts are joined with three spaces and wrapped to the content width. With no facts
        // the joined text is empty, WrapText gives no lines, and only the 4-point gap remains.
        foreach (var line in PdfDocumentWriter.WrapText(string.Join("   ", facts), 8.5, contentWidth, bold: false))
        {
            y -= 11;
            pdf.DrawText(Margin, y, 8.5, line, gray: 0.35);
        }

        y -= 6;
        // The rule sits 6 points under the last text line, with a 10-point gap before the image.
        pdf.DrawRule(Margin, width - Margin, y, lineWidth: 0.75, gray: 0.6);
        y -= 10;

        var note = string.IsNullOrWhiteSpace(request.Note)
            ? []
            : PdfDocumentWriter.WrapText(request.Note, 9, contentWidth, bold: false).ToList();
        // An 8-point gap plus 12 per line, the same steps the note loop below uses.
        var noteHeight = note.Count == 0 ? 0 : 8 + note.Count * 12;

        var statistics = chart.IncludeStatisticsTable && data is { Series.Count: > 0 } ? data.Series : [];
        // 14 points for the gap and header baseline, plus 13 per row for the header and each
        // series. Three series give 14 + 4 × 13 = 66.
        var statisticsHeight = statistics.Count == 0 ? 0 : 14 + (statistics.Count + 1) * StatisticsRowHeight;

        // The statistics table shares the page when the chart still gets at least half of what is
        // left; otherwise it goes on a page of its own.
        var room = y - Margin - noteHeight;
        // The table stays when it takes at most half the room. With room 500 and 3 series (66),
        // 434 ≥ 250, so it stays. With 20 series (14 + 21 × 13 = 287), 213 < 250, so it moves to a
        // new page.
        var tableOnPage = statistics.Count > 0 && room - statisticsHeight >= room / 2;
        var imageRoom = room - (tableOnPage ? statisticsHeight : 0);

        // Fits the image to the width and the image room, keeping its aspect ratio; a small image
        // is enlarged. A 1200 × 600 px image with width 523.28 and room 400 gets min(0.436,
        // 0.667), so it is drawn 523.28 × 261.64.
        var scale = Math.Min(contentWidth / image.PixelWidth, imageRoom / image.PixelHeight);
        var imageWidth = image.PixelWidth * scale;
        var imageHeight = image.PixelHeight * scale;
        y -= imageHeight;
        // DrawImage places the image by its bottom-left corner. x centres it when the height, not
        // the width, limits the scale.
        pdf.DrawImage(image, Margin + (contentWidth - imageWidth) / 2, y, imageWidth, imageHeight);

        if (note.Count > 0)
        {
            y -= 8;
            foreach (var line in note)
            {
                y -= 12;
                pdf.DrawText(Margin, y, 9, line, gray: 0.2);
            }
        }

        if (statistics.Count > 0)
        {
            if (!tableOnPage)
            {
                // A table on a fresh page starts at the top margin. DrawStatistics always receives
                // y − 14 as its header baseline.
                pdf.AddPage();
                y = height - Margin;
            }

            DrawStatistics(pdf, statistics, y - 14, width, height);
        }

        return Result<byte[]>.Success(pdf.Build());
    }

    private const double StatisticsRowHeight = 13;

    /// <summary>One row per series: its unit and the minimum, maximum, average, last value and
    /// 95th percentile over the range, as the chart shows them.</summary>
    private static void DrawStatistics(PdfDocumentWriter pdf, IReadOnlyList<ChartSeriesData> series, double top, double width, double height)
    {
        string[] headers = ["Series", "Unit", "Minimum", "Maximum", "Average", "Last", "95th percentile"];
        var contentWidth = width - 2 * Margin;
        // The label column takes what the six figure columns leave.
        var figureWidth = Math.Min(70, contentWidth / 9);
        var columns = new double[headers.Length];
        columns[0] = Margin;
        columns[1] = Margin + contentWidth - 6 * figureWidth;
        for (var c = 2; c < columns.Length; c++)
        {
            columns[c] = columns[c - 1] + figureWidth;
        }

        var y = top;
        // Header reads the captured y, so when it is called after a page break it draws at the new
        // top.
        void Header()
        {
            for (var c = 0; c < headers.Length; c++)
            {
                pdf.DrawText(columns[c], y, 8, headers[c], bold: true);
            }

            pdf.DrawRule(Margin, width - Margin, y - 4, lineWidth: 0.75, gray: 0.6);
        }

        Header();
        foreach (var s in series)
        {
            y -= StatisticsRowHeight;
            // y moves down one row before each row. A row that would fall below the bottom margin
            // starts a new page, with the header redrawn 14 points under the top margin.
            if (y < Margin)
            {
                pdf.AddPage();
                y = height - Margin - 14;
                Header();
                y -= StatisticsRowHeight;
            }

            var label = s.Label;
            var labelWidth = columns[1] - columns[0] - 6;
            // Drops one character at a time until the label fits with 6 points to spare. It always
            // keeps at least one character, even if that is still too wide.
            while (label.Length > 1 && PdfDocumentWriter.MeasureText(label, 8, bold: false) > labelWidth)
            {
                label = label[..^1];
            }

            string[] cells = [label, s.Unit == MetricUnit.None ? string.Empty : s.Unit.ToString(),
                Figure(s.Minimum), Figure(s.Maximum), Figure(s.Average), Figure(s.Last), Figure(s.Percentile95)];
            for (var c = 0; c < cells.Length; c++)
            {
                pdf.DrawText(columns[c], y, 8, cells[c]);
            }

            pdf.DrawRule(Margin, width - Margin, y - 4, lineWidth: 0.4, gray: 0.87);
        }

        // A missing figure prints as "-"; others get up to two decimals.
        static string Figure(double? value) => value?.ToString("0.##", CultureInfo.InvariantCulture) ?? "-";
    }

    /// <summary>Page size in points, the long side upright for portrait.</summary>
    private static (double Width, double Height) PageSize(PaperSize paper, PageOrientation orientation)
    {
        // Sizes are in points, short side first. Any paper size not listed gets the last pair.
        var (shortSide, longSide) = paper switch
        {
            PaperSize.Letter => (612.0, 792.0),
            PaperSize.A3 => (841.89, 1190.55),
            PaperSize.Legal => (612.0, 1008.0),
            _ => (595.28, 841.89)
        };
        // Landscape swaps the sides, so the long side becomes the width.
        return orientation == PageOrientation.Portrait ? (shortSide, longSide) : (longSide, shortSide);
    }

    // ---------------------------------------------------------------- PNG

    /// <summary>
    /// Registers the PNG with the writer. An 8-bit grey, RGB or palette image without
    /// transparency keeps its compressed IDAT data, which PDF reads with the PNG predictors.
    /// Anything else is decoded here: samples become 8-bit grey or RGB, and transparency (an
    /// alpha channel or tRNS) becomes a mask, a 1-bit one when every pixel is either fully
    /// opaque or fully transparent, a soft mask otherwise. Interlaced images are refused.
    /// </summary>
    private static PdfImage? ReadPng(PdfDocumentWriter pdf, byte[] png, out string? error)
    {
        error = null;
        if (!png.AsSpan().StartsWith(PngSignature))
        {
            error = "The rendered chart is not a PNG image.";
            return null;
        }

        // The starting values fail the checks after the loop, so a file without a usable IHDR is
        // refused. colorType −1 maps to zero channels.
        int width = 0, height = 0, bitDepth = 0, colorType = -1, interlace = 0;
        byte[] palette = [];
        byte[]? transparency = null;
        var idat = new MemoryStream();
        var position = PngSignature.Length;
        // A chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, hence the 12. The
        // loop stops when fewer than 12 bytes remain, on a negative or overlong length, or after
        // IEND. CRCs are not checked.
        while (position + 12 <= png.Length)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(position));
            var type = Encoding.ASCII.GetString(png, position + 4, 4);
            if (length < 0 || position + 12 + length > png.Length)
            {
                break;
            }

            var chunk = png.AsSpan(position + 8, length);
            switch (type)
            {
                // An IHDR shorter than 13 bytes is skipped, and a later IHDR overwrites an earlier
                // one. Width and height are big-endian; depth, colour type and interlace are
                // single bytes at offsets 8, 9 and 12.
                case "IHDR" when length >= 13:
                    width = BinaryPrimitives.ReadInt32BigEndian(chunk);
                    height = BinaryPrimitives.ReadInt32BigEndian(chunk[4..]);
                    bitDepth = chunk[8];
                    colorType = chunk[9];
                    interlace = chunk[12];
                    break;
                case "PLTE":
                    palette = chunk.ToArray();
                    break;
                case "tRNS":
                    transparency = chunk.ToArray();
                    break;
                case "IDAT":
                    // The IDAT chunks are appended in order; together they form one zlib stream.
                    idat.Write(chunk);
                    break;
            }

            position += 12 + length;
            if (type == "IEND")
            {
                break;
            }
        }

        // Samples per pixel for each colour type: grey 1, RGB 3, palette index 1, grey with alpha
        // 2, RGBA 4. Any other type gives 0 and is refused below.
        var channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
        if (width <= 0 || height <= 0 || channels == 0 || bitDepth is not (1 or 2 or 4 or 8 or 16) || idat.Length == 0
            || (colorType == 3 && palette.Length < 3))
        {
            error = "The rendered chart is not a PNG image this export can read.";
            return null;
        }

        if (interlace != 0)
        {
            error = "Interlaced PNG images cannot be exported as PDF.";
            return null;
        }

        // In this case the compressed rows go straight into the PDF, and FlateDecode with
        // Predictor 15 undoes the PNG row filters. The palette is cut to whole triples: a 48-byte
        // palette gives 16 entries and a highest index of 15.
        if (bitDepth == 8 && colorType is 0 or 2 or 3 && transparency is null)
        {
            var colorSpace = colorType switch
            {
                0 => "/DeviceGray",
                2 => "/DeviceRGB",
                _ => $"[/Indexed /DeviceRGB {palette.Length / 3 - 1} <{Convert.ToHexString(palette, 0, palette.Length / 3 * 3)}>]"
            };
            return pdf.AddImage(width, height, idat.ToArray(), colorSpace,
                $"<< /Predictor 15 /Colors {(colorType == 2 ? 3 : 1)} /BitsPerComponent 8 /Columns {width} >>");
        }

        byte[] raw;
        try
        {
            // Only damaged-data errors from Unfilter turn into an error result; other exceptions
            // propagate.
            raw = Unfilter(idat.ToArray(), width, height, channels, bitDepth);
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException)
        {
            error = $"The rendered chart's image data is damaged: {ex.Message}";
            return null;
        }

        // Grey and grey-with-alpha images produce one output channel. RGB, RGBA and palette images
        // produce three.
        var gray = colorType is 0 or 4;
        var outChannels = gray ? 1 : 3;
        var color = new byte[width * height * outChannels];
        var alpha = new byte[width * height];
        // Bytes per row without the filter byte, rounded up. A 100-pixel row of 2-bit grey is 200
        // bits, so 25 bytes.
        var stride = (width * channels * bitDepth + 7) / 8;
        var max = (1 << bitDepth) - 1;

        for (var row = 0; row < height; row++)
        {
            for (var column = 0; column < width; column++)
            {
                var pixel = row * width + column;
                // Below 8 bits, samples are packed from the high bit. For 2-bit index 5 the bit
                // offset is 10, so the code reads byte 1, shifts right by 8 − 2 − 2 = 4 and masks
                // with 3.
                int Sample(int channel)
                {
                    var index = column * channels + channel;
                    var line = row * stride;
                    return bitDepth switch
                    {
                        16 => raw[line + 2 * index] << 8 | raw[line + 2 * index + 1],
                        8 => raw[line + index],
                        _ => raw[line + index * bitDepth / 8] >> (8 - bitDepth - index * bitDepth % 8) & max
                    };
                }

                // 16-bit samples keep their high byte. Lower depths are stretched to 0–255: at 4
                // bits, 15 becomes 255 and 7 becomes 119.
                byte Scale(int value) => bitDepth == 16 ? (byte)(value >> 8) : (byte)(value * 255 / max);

                var opacity = 255;
                switch (colorType)
                {
                    case 0:
                        var level = Sample(0);
                        color[pixel] = Scale(level);
                        // For grey, tRNS holds one 16-bit level. Pixels whose unscaled sample
                        // equals it become fully transparent.
                        if (transparency is { Length: >= 2 } && level == (transparency[0] << 8 | transparency[1]))
                        {
                            opacity = 0;
                        }

                        break;
                    case 2:
                        int r = Sample(0), g = Sample(1), b = Sample(2);
                        color[pixel * 3] = Scale(r);
                        color[pixel * 3 + 1] = Scale(g);
                        color[pixel * 3 + 2] = Scale(b);
                        if (transparency is { Length: >= 6 }
                            && r == (transparency[0] << 8 | transparency[1])
                            && g == (transparency[2] << 8 | transparency[3])
                            && b == (transparency[4] << 8 | transparency[5]))
                        {
                            opacity = 0;
                        }

                        break;
                    case 3:
                        var entry = Sample(0);
                        // An index past the end of the palette leaves the pixel's colour bytes at
                        // zero.
                        if (entry * 3 + 2 < palette.Length)
                        {
                            color[pixel * 3] = palette[entry * 3];
                            color[pixel * 3 + 1] = palette[entry * 3 + 1];
                            color[pixel * 3 + 2] = palette[entry * 3 + 2];
                        }

                        // For palette images, tRNS gives an alpha per entry. Entries beyond its
                        // length stay opaque.
                        if (transparency is not null && entry < transparency.Length)
                        {
                            opacity = transparency[entry];
                        }

                        break;
                    case 4:
                        color[pixel] = Scale(Sample(0));
                        opacity = Scale(Sample(1));
                        break;
                    default:
                        color[pixel * 3] = Scale(Sample(0));
                        color[pixel * 3 + 1] = Scale(Sample(1));
                        color[pixel * 3 + 2] = Scale(Sample(2));
                        opacity = Scale(Sample(3));
                        break;
                }

                alpha[pixel] = (byte)opacity;
            }
        }

        PdfImage? mask = null;
        // A mask is built only when at least one pixel is not fully opaque.
        if (alpha.Any(a => a != 255))
        {
            if (alpha.All(a => a is 0 or 255))
            {
                // Stencil mask: one bit per pixel, rows padded to whole bytes, 1 where the pixel
                // is transparent.
                var rowBytes = (width + 7) / 8;
                var bits = new byte[rowBytes * height];
                for (var row = 0; row < height; row++)
                {
                    for (var column = 0; column < width; column++)
                    {
                        if (alpha[row * width + column] == 0)
                        {
                            // The most significant bit comes first: column 0 sets 0x80 in byte 0,
                            // and column 9 sets 0x40 in byte 1.
                            bits[row * rowBytes + column / 8] |= (byte)(0x80 >> (column % 8));
                        }
                    }
                }

                // The empty colour space tells the writer this is a 1-bit stencil mask.
                mask = pdf.AddImage(width, height, Deflate(bits), string.Empty, string.Empty);
            }
            else
            {
                // Partial transparency becomes an 8-bit grey soft mask built from the alpha bytes.
                mask = pdf.AddImage(width, height, Deflate(alpha), "/DeviceGray", string.Empty);
            }
        }

        // The decoded colour is recompressed without a predictor and linked to its mask, if any.
        return pdf.AddImage(width, height, Deflate(color), gray ? "/DeviceGray" : "/DeviceRGB", string.Empty, mask);
    }

    /// <summary>Inflates the IDAT stream and undoes the per-row PNG filters.</summary>
    private static byte[] Unfilter(byte[] compressed, int width, int height, int channels, int bitDepth)
    {
        // step is the byte distance to the same sample in the pixel to the left, at least 1: 4 for
        // 8-bit RGBA, 6 for 16-bit RGB, 1 for any depth below 8.
        var stride = (width * channels * bitDepth + 7) / 8;
        var step = Math.Max(1, channels * bitDepth / 8);
        // Each filtered row starts with one filter-type byte. ReadExactly throws
        // EndOfStreamException when the stream is short, which the caller catches; extra data is
        // ignored.
        var filtered = new byte[(stride + 1) * height];
        using (var zlib = new ZLibStream(new MemoryStream(compressed), CompressionMode.Decompress))
        {
            zlib.ReadExactly(filtered);
        }

        var raw = new byte[stride * height];
        for (var row = 0; row < height; row++)
        {
            var filter = filtered[row * (stride + 1)];
            var source = row * (stride + 1) + 1;
            var line = row * stride;
            for (var i = 0; i < stride; i++)
            {
                int left = i >= step ? raw[line + i - step] : 0;
                int up = row > 0 ? raw[line - stride + i] : 0;
                int upLeft = row > 0 && i >= step ? raw[line - stride + i - step] : 0;
                var predicted = filter switch
                {
                    0 => 0,
                    1 => left,
                    2 => up,
                    3 => (left + up) / 2,
                    4 => Paeth(left, up, upLeft),
                    _ => throw new InvalidDataException($"unknown row filter {filter}")
                };
                // The byte cast wraps the sum modulo 256, as PNG filters require. Filter 3
                // averages with integer division.
                raw[line + i] = (byte)(filtered[source + i] + predicted);
            }
        }

        return raw;
    }

    private static int Paeth(int a, int b, int c)
    {
        // Returns the neighbour closest to a + b − c, with ties going to left, then up. For a =
        // 10, b = 20, c = 15, p is 15 and the distances are 5, 5 and 0, so c wins.
        var p = a + b - c;
        int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    private static byte[] Deflate(byte[] data)
    {
        // ZLibStream writes the zlib wrapper that FlateDecode expects. leaveOpen lets the buffer
        // be read after the compressor is disposed, since disposing is what flushes the last
        // block.
        using var buffer = new MemoryStream();
        using (var zlib = new ZLibStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(data);
        }

        return buffer.ToArray();
    }
}
