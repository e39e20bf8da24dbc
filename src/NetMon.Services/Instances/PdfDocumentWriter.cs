using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace NetMon.Services.Instances;

/// <summary>
/// A small PDF 1.4 writer: pages of one size, text in the standard-14 Helvetica and
/// Helvetica-Bold (WinAnsi encoding, so no font is embedded), horizontal rules and raster images.
/// Coordinates are PDF points with the origin at the bottom left of the page; a text position is
/// its baseline. The writer starts with one page; <see cref="AddPage"/> starts the next one.
/// </summary>
internal sealed class PdfDocumentWriter
{
    /// <summary>
    /// Advance widths of WinAnsi codes 32 to 255 in Helvetica, in thousandths of the font size,
    /// from Adobe's Helvetica AFM. The codes WinAnsi leaves unassigned carry the bullet's width.
    /// </summary>
    private static readonly short[] RegularWidths =
    [
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
        1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
        333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
        556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584, 350,
        556, 350, 222, 556, 333, 1000, 556, 556, 333, 1000, 667, 333, 1000, 350, 611, 350,
        350, 222, 222, 333, 333, 350, 556, 1000, 333, 1000, 500, 333, 944, 350, 500, 667,
        278, 333, 556, 556, 556, 556, 260, 556, 333, 737, 370, 556, 584, 333, 737, 333,
        400, 584, 333, 333, 333, 556, 537, 278, 333, 333, 365, 556, 834, 834, 834, 611,
        667, 667, 667, 667, 667, 667, 1000, 722, 667, 667, 667, 667, 278, 278, 278, 278,
        722, 722, 778, 778, 778, 778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611,
        556, 556, 556, 556, 556, 556, 889, 500, 556, 556, 556, 556, 278, 278, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 584, 611, 556, 556, 556, 556, 500, 556, 500
    ];

    /// <summary>The same for Helvetica-Bold, from Adobe's Helvetica-Bold AFM.</summary>
    private static readonly short[] BoldWidths =
    [
        278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611,
        975, 722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 333, 278, 333, 584, 556,
        333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611,
        611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500, 389, 280, 389, 584, 350,
        556, 350, 278, 556, 500, 1000, 556, 556, 333, 1000, 667, 333, 1000, 350, 611, 350,
        350, 278, 278, 500, 500, 350, 556, 1000, 333, 1000, 556, 333, 944, 350, 500, 667,
        278, 333, 556, 556, 556, 556, 280, 556, 333, 737, 370, 556, 584, 333, 737, 333,
        400, 584, 333, 333, 333, 611, 556, 278, 333, 333, 365, 556, 834, 834, 834, 611,
        722, 722, 722, 722, 722, 722, 1000, 722, 667, 667, 667, 667, 278, 278, 278, 278,
        722, 722, 778, 778, 778, 778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611,
        556, 556, 556, 556, 556, 556, 889, 556, 556, 556, 556, 556, 278, 278, 278, 278,
        611, 611, 611, 611, 611, 611, 611, 584, 611, 611, 611, 611, 611, 556, 611, 556
    ];

    /// <summary>
    /// The WinAnsi codes 0x80 to 0x9F, the range where Windows-1252 differs from Latin-1; zero
    /// marks a code WinAnsi leaves unassigned.
    /// </summary>
    private static readonly char[] WinAnsiHigh =
    [
        '\u20AC', '\0', '\u201A', '\u0192', '\u201E', '\u2026', '\u2020', '\u2021',
        '\u02C6', '\u2030', '\u0160', '\u2039', '\u0152', '\0', '\u017D', '\0',
        '\0', '\u2018', '\u2019', '\u201C', '\u201D', '\u2022', '\u2013', '\u2014',
        '\u02DC', '\u2122', '\u0161', '\u203A', '\u0153', '\0', '\u017E', '\u0178'
    ];

    private readonly double _width;
    private readonly double _height;
    private readonly List<StringBuilder> _pages = [new StringBuilder()];
    private readonly List<(PdfImage Image, PdfImage? Mask)> _images = [];

    public PdfDocumentWriter(double width, double height)
    {
        _width = width;
        _height = height;
    }

    /// <summary>Document title in the file's information dictionary.</summary>
    public string? Title { get; set; }

    public string? Subject { get; set; }

    /// <summary>Creation date in the information dictionary; now unless set.</summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Starts a new page; everything drawn afterwards goes on it.</summary>
    public void AddPage() => _pages.Add(new StringBuilder());

    /// <summary>
    /// Writes one line of text with its baseline at <paramref name="y"/>. Line breaks and tabs
    /// print as spaces; characters WinAnsi cannot encode print as '?'. Gray 0 is black, 1 white.
    /// </summary>
    public void DrawText(double x, double y, double size, string text, bool bold = false, double gray = 0)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        var page = _pages[^1];
        page.Append(Number(gray)).Append(" g BT /").Append(bold ? "F2 " : "F1 ").Append(Number(size)).Append(" Tf ")
            .Append(Number(x)).Append(' ').Append(Number(y)).Append(" Td (");
        foreach (var code in Encode(text))
        {
            switch (code)
            {
                case (byte)'(' or (byte)')' or (byte)'\\':
                    page.Append('\\').Append((char)code);
                    break;
                case >= 32 and < 127:
                    page.Append((char)code);
                    break;
                default:
                    // Codes outside printable ASCII go as octal escapes, which keeps the content
                    // stream plain ASCII.
                    page.Append('\\').Append(Convert.ToString(code, 8).PadLeft(3, '0'));
                    break;
            }
        }

        page.Append(") Tj ET\n");
    }

    /// <summary>A horizontal line from x1 to x2 at height y.</summary>
    public void DrawRule(double x1, double x2, double y, double lineWidth, double gray)
    {
        _pages[^1].Append(Number(gray)).Append(" G ").Append(Number(lineWidth)).Append(" w ")
            .Append(Number(x1)).Append(' ').Append(Number(y)).Append(" m ")
            .Append(Number(x2)).Append(' ').Append(Number(y)).Append(" l S\n");
    }

    /// <summary>
    /// Registers a raster image. <paramref name="data"/> is a zlib (FlateDecode) stream of 8-bit
    /// samples in <paramref name="colorSpace"/>, or of 1-bit samples for an image mask (empty
    /// colour space, sample 1 masks the pixel out). A mask with a colour space is an 8-bit
    /// /DeviceGray soft mask. The image is written once however often it is drawn.
    /// </summary>
    public PdfImage AddImage(int pixelWidth, int pixelHeight, byte[] data, string colorSpace, string decodeParms, PdfImage? mask = null)
    {
        var image = new PdfImage(_images.Count + 1, pixelWidth, pixelHeight, data, colorSpace, decodeParms);
        _images.Add((image, mask));
        return image;
    }

    /// <summary>Draws an image scaled to the box whose bottom-left corner is (x, y).</summary>
    public void DrawImage(PdfImage image, double x, double y, double width, double height)
    {
        _pages[^1].Append("q ").Append(Number(width)).Append(" 0 0 ").Append(Number(height)).Append(' ')
            .Append(Number(x)).Append(' ').Append(Number(y)).Append(" cm /Im").Append(image.Index).Append(" Do Q\n");
    }

    /// <summary>The document as a PDF file.</summary>
    public byte[] Build()
    {
        var output = new MemoryStream();
        var offsets = new List<long>();

        // Objects 1 to 4 are fixed: catalog, page tree, the two fonts. Then one resource
        // dictionary shared by every page, the information dictionary, the images, and a page
        // object and content stream per page.
        const int catalog = 1, pageTree = 2, regular = 3, bold = 4, resources = 5, info = 6;
        var firstImage = info + 1;
        var firstPage = firstImage + _images.Count;
        int PageObject(int page) => firstPage + 2 * page;

        Write(output, "%PDF-1.4\n%\u00E2\u00E3\u00CF\u00D3\n");

        void Begin(int number)
        {
            while (offsets.Count < number)
            {
                offsets.Add(0);
            }

            offsets[number - 1] = output.Position;
            Write(output, $"{number} 0 obj\n");
        }

        Begin(catalog);
        Write(output, $"<< /Type /Catalog /Pages {pageTree} 0 R >>\nendobj\n");

        Begin(pageTree);
        var kids = string.Join(' ', Enumerable.Range(0, _pages.Count).Select(p => $"{PageObject(p)} 0 R"));
        Write(output, $"<< /Type /Pages /Kids [{kids}] /Count {_pages.Count} >>\nendobj\n");

        Begin(regular);
        Write(output, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>\nendobj\n");
        Begin(bold);
        Write(output, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>\nendobj\n");

        Begin(resources);
        var xObjects = string.Join(' ', _images.Select((entry, i) => $"/Im{entry.Image.Index} {firstImage + i} 0 R"));
        Write(output, $"<< /ProcSet [/PDF /Text /ImageB /ImageC /ImageI] /Font << /F1 {regular} 0 R /F2 {bold} 0 R >> /XObject << {xObjects} >> >>\nendobj\n");

        Begin(info);
        var created = CreatedUtc.ToUniversalTime().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        var infoText = new StringBuilder("<< /Producer (NetMon)");
        if (!string.IsNullOrEmpty(Title))
        {
            infoText.Append(" /Title ").Append(TextString(Title));
        }

        if (!string.IsNullOrEmpty(Subject))
        {
            infoText.Append(" /Subject ").Append(TextString(Subject));
        }

        infoText.Append(" /CreationDate (D:").Append(created).Append("Z) >>\nendobj\n");
        Write(output, infoText.ToString());

        for (var i = 0; i < _images.Count; i++)
        {
            var (image, mask) = _images[i];
            Begin(firstImage + i);
            var dictionary = new StringBuilder("<< /Type /XObject /Subtype /Image")
                .Append(" /Width ").Append(image.PixelWidth).Append(" /Height ").Append(image.PixelHeight);
            // An empty colour space marks a 1-bit stencil mask.
            if (image.ColorSpace.Length == 0)
            {
                dictionary.Append(" /ImageMask true /BitsPerComponent 1");
            }
            else
            {
                dictionary.Append(" /ColorSpace ").Append(image.ColorSpace).Append(" /BitsPerComponent 8");
            }

            if (mask is not null)
            {
                // A mask is one of the registered images; its object number follows from its index.
                dictionary.Append(mask.ColorSpace.Length == 0 ? " /Mask " : " /SMask ").Append(firstImage + mask.Index - 1).Append(" 0 R");
            }

            dictionary.Append(" /Filter /FlateDecode");
            if (image.DecodeParms.Length > 0)
            {
                dictionary.Append(" /DecodeParms ").Append(image.DecodeParms);
            }

            dictionary.Append(" /Length ").Append(image.Data.Length).Append(" >>\nstream\n");
            Write(output, dictionary.ToString());
            output.Write(image.Data);
            Write(output, "\nendstream\nendobj\n");
        }

        for (var p = 0; p < _pages.Count; p++)
        {
            Begin(PageObject(p));
            Write(output, $"<< /Type /Page /Parent {pageTree} 0 R /MediaBox [0 0 {Number(_width)} {Number(_height)}] /Resources {resources} 0 R /Contents {PageObject(p) + 1} 0 R >>\nendobj\n");

            Begin(PageObject(p) + 1);
            var content = Deflate(Encoding.ASCII.GetBytes(_pages[p].ToString()));
            Write(output, $"<< /Filter /FlateDecode /Length {content.Length} >>\nstream\n");
            output.Write(content);
            Write(output, "\nendstream\nendobj\n");
        }

        var xref = output.Position;
        var table = new StringBuilder();
        table.Append("xref\n0 ").Append(offsets.Count + 1).Append('\n').Append("0000000000 65535 f \n");
        foreach (var offset in offsets)
        {
            table.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        }

        table.Append("trailer\n<< /Size ").Append(offsets.Count + 1)
            .Append(" /Root ").Append(catalog).Append(" 0 R /Info ").Append(info).Append(" 0 R >>\nstartxref\n")
            .Append(xref).Append("\n%%EOF\n");
        Write(output, table.ToString());
        return output.ToArray();
    }

    /// <summary>Width of <paramref name="text"/> in points when set in the given size.</summary>
    public static double MeasureText(string text, double size, bool bold)
    {
        var widths = bold ? BoldWidths : RegularWidths;
        var total = 0;
        foreach (var code in Encode(text))
        {
            total += widths[code - 32];
        }

        return total * size / 1000.0;
    }

    /// <summary>
    /// Breaks <paramref name="text"/> at spaces into lines no wider than <paramref name="width"/>;
    /// line breaks in the text are kept. A word wider than the width on its own is returned as a
    /// line of its own, still too wide, for the caller to deal with. Text with nothing but spaces
    /// gives no lines.
    /// </summary>
    public static IEnumerable<string> WrapText(string text, double size, double width, bool bold)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        foreach (var paragraph in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var words = paragraph.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                yield return string.Empty;
                continue;
            }

            var line = words[0];
            foreach (var word in words.Skip(1))
            {
                var candidate = line + " " + word;
                if (MeasureText(candidate, size, bold) <= width)
                {
                    line = candidate;
                    continue;
                }

                yield return line;
                line = word;
            }

            yield return line;
        }
    }

    /// <summary>
    /// Text as WinAnsi codes, every one 32 or above: line breaks and tabs become spaces, other
    /// control characters and anything WinAnsi lacks become '?'.
    /// </summary>
    private static IEnumerable<byte> Encode(string text)
    {
        foreach (var c in text)
        {
            if (c is '\n' or '\r' or '\t')
            {
                yield return (byte)' ';
            }
            else if (c is >= ' ' and < '\u007F' or >= '\u00A0' and <= '\u00FF')
            {
                yield return (byte)c;
            }
            else
            {
                var index = c == '\0' ? -1 : Array.IndexOf(WinAnsiHigh, c);
                yield return index < 0 ? (byte)'?' : (byte)(0x80 + index);
            }
        }
    }

    /// <summary>
    /// A string for the information dictionary: a literal string when it is plain ASCII,
    /// otherwise UTF-16BE with its byte-order mark, written in hex.
    /// </summary>
    private static string TextString(string text)
    {
        if (text.All(c => c is >= ' ' and < '\u007F'))
        {
            return "(" + text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")";
        }

        return "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(text)) + ">";
    }

    private static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private static byte[] Deflate(byte[] data)
    {
        using var buffer = new MemoryStream();
        using (var zlib = new ZLibStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(data);
        }

        return buffer.ToArray();
    }

    private static void Write(Stream output, string text) => output.Write(Encoding.Latin1.GetBytes(text));
}
