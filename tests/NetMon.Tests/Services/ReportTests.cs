/*
 * Tests the reporting services against a seeded test database and reads their output back with
 * external tools. ReportHost builds on ServiceHost, adds the settings provider, notification
 * dispatcher, report service and chart service, and points the report folder into its temporary
 * folder. PdfTools writes each PDF to a temporary file and runs the poppler tools on it, and it
 * also hand-builds small PNGs to feed the chart export. Each test starts its own host, seeds rows
 * through scoped repositories, runs a report or export, and disposes the host so the temporary
 * folder goes away.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Infrastructure.Data;
using NetMon.Infrastructure.Security;
using NetMon.Services.Hosting;
using NetMon.Services.Instances;
using NetMon.Services.Notifications;
using NetMon.Services.Reporting;
using NetMon.Tests.Infrastructure;

namespace NetMon.Tests.Services;

/// <summary>
/// The reporting services over a seeded test database: the infrastructure as
/// AddNetMonInfrastructure registers it (the secret key file and the report folder in a temporary
/// folder), the settings provider, audit, the notification dispatcher without senders, the report
/// service and the chart service.
/// </summary>
internal sealed class ReportHost() : ServiceHost("report")
{
    /// <summary>The temporary folder; reports are written to its "reports" folder.</summary>
    public string Directory => TempDirectory;

    /// <summary>
    /// Builds the services first and only then stores the report folder setting, because the
    /// settings provider exists only once the provider is built. The caller owns the returned host
    /// and must dispose it.
    /// </summary>
    public static async Task<ReportHost> StartAsync(TestDatabase database)
    {
        var host = new ReportHost();
        // ServiceHost adds these after its common registrations; the system user and audit service
        // come with its default systemAudit.
        await host.BuildAsync(database, "Report-test-1!", services =>
        {
            services.AddSingleton<ISettingsProvider, SettingsProvider>();
            services.AddSingleton<INotificationDispatcher, NotificationDispatcher>();
            services.AddSingleton<ReportService>();
            // The chart service is scoped, so it is resolved only inside InScopeAsync, while the
            // tests take the singleton ReportService straight from the root provider.
            services.AddScoped<InstanceChartService>();
        });
        // An absolute folder wins over the platform's report folder; ReportService creates it.
        await host.Services.GetRequiredService<ISettingsProvider>().SetAsync("Reports.Directory", Path.Combine(host.Directory, "reports"));
        return host;
    }

    /// <summary>
    /// Attaches the device to the default monitoring instance and saves it in a scope of its own.
    /// The `!` relies on seeding having created that instance. Callers read Id and InstanceId from
    /// the returned object.
    /// </summary>
    public Task<Device> AddDeviceAsync(Device device) => InScopeAsync(async sp =>
    {
        device.InstanceId = (await sp.GetRequiredService<IMonitoringInstanceRepository>().GetDefaultAsync())!.Id;
        await sp.GetRequiredService<IDeviceRepository>().AddAsync(device);
        await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        return device;
    });
}

/// <summary>Runs the poppler tools (Debian poppler-utils) on a PDF and writes small PNGs.</summary>
internal static class PdfTools
{
    /// <summary>
    /// The "{0}" placeholder becomes the temporary file path in Run, and "-" sends the text to
    /// standard output; -layout keeps table columns aligned so a row reads as one line.
    /// </summary>
    public static string Text(byte[] pdf, bool layout = false) => Run(pdf, "pdftotext", layout ? "-layout {0} -" : "{0} -");

    /// <summary>
    /// The tests parse Title, Page size and Pages out of this output.
    /// </summary>
    public static string Info(byte[] pdf) => Run(pdf, "pdfinfo", "{0}");

    /// <summary>The first page at 72 dpi as RGB rows of the PPM that pdftoppm writes.</summary>
    public static (int Width, int Height, byte[] Rgb) Render(byte[] pdf)
    {
        // The tools read a path, not a stream; the finally block deletes the file even when an
        // assertion throws.
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(file, pdf);
            // With no output root, pdftoppm writes the PPM to standard output. At 72 dpi one pixel
            // is one PDF point, so a 792 x 612 pt page renders as 792 x 612 pixels.
            using var process = Process.Start(new ProcessStartInfo("pdftoppm", $"-r 72 -f 1 -l 1 {file}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            using var output = new MemoryStream();
            // Standard output is drained before WaitForExit so the tool is not left waiting on a
            // full pipe.
            process.StandardOutput.BaseStream.CopyTo(output);
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            // P6 header: magic, width, height, maximum value, each followed by one whitespace.
            var bytes = output.ToArray();
            var fields = new List<string>();
            var position = 0;
            // Reads the four header tokens, then steps over the single whitespace byte after each
            // one. For "P6\n792 612\n255\n" this gives P6, 792, 612, 255, and position ends at the
            // first pixel byte.
            while (fields.Count < 4)
            {
                var start = position;
                while (!char.IsWhiteSpace((char)bytes[position])) position++;
                fields.Add(Encoding.ASCII.GetString(bytes, start, position - start));
                position++;
            }

            Assert.Equal("P6", fields[0]);
            // What follows the header is raw RGB, three bytes per pixel, rows from the top.
            return (int.Parse(fields[1]), int.Parse(fields[2]), bytes[position..]);
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <summary>
    /// Besides a zero exit code, the assertion demands empty standard error, so a warning from the
    /// tool also fails the test.
    /// </summary>
    private static string Run(byte[] pdf, string tool, string arguments)
    {
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(file, pdf);
            using var process = Process.Start(new ProcessStartInfo(tool, string.Format(arguments, file))
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            })!;
            var text = process.StandardOutput.ReadToEnd();
            var errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0 && errors.Length == 0, $"{tool}: {errors}");
            return text;
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <summary>
    /// An 8-bit PNG of the given colour type (2 RGB, 6 RGBA) whose left half has the first colour
    /// and right half the second; a colour is RGB, or RGBA for type 6. Rows use filter Sub, so the
    /// reader's unfiltering is exercised.
    /// </summary>
    public static byte[] Png(int width, int height, int colorType, byte[] left, byte[] right)
    {
        // Colour type 6 has an alpha byte; any other type is treated as three-channel RGB.
        var channels = colorType == 6 ? 4 : 3;
        var rows = new MemoryStream();
        for (var y = 0; y < height; y++)
        {
            // Each scanline starts with its filter type byte; 1 is Sub, where each byte is stored
            // as its difference from the same channel of the pixel to the left.
            rows.WriteByte(1);
            // Reset per row: the first pixel has no left neighbour, so it is compared with zeros
            // and written unchanged.
            var previous = new byte[channels];
            for (var x = 0; x < width; x++)
            {
                var pixel = x < width / 2 ? left : right;
                for (var c = 0; c < channels; c++)
                {
                    // The byte cast wraps modulo 256 as Sub requires. With left [255,0,0], right
                    // [0,160,0] and width 40, pixel 0 writes 255,0,0, pixels 1–19 write zeros,
                    // pixel 20 writes 1,160,0 (0−255 wraps to 1), and the rest are zeros.
                    rows.WriteByte((byte)(pixel[c] - previous[c]));
                }

                previous = pixel;
            }
        }

        // IDAT data must be a zlib stream (header and Adler-32), not raw deflate. Disposing the
        // ZLibStream flushes the last block, and leaveOpen keeps `compressed` readable afterwards.
        var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(rows.ToArray());
        }

        // IHDR is 13 bytes: big-endian width and height, bit depth 8, colour type. The last three
        // bytes stay 0, meaning deflate, standard filtering and no interlace.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = (byte)colorType;

        var png = new MemoryStream();
        // The fixed eight-byte PNG signature, which must come first.
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", compressed.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>
    /// A chunk is the data length (not counting the type), then the type and data, then a CRC over
    /// the type and data only.
    /// </summary>
    private static void Chunk(Stream png, string type, byte[] data)
    {
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        png.Write(length);
        png.Write(body);
        var crc = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32(body));
        png.Write(crc);
    }

    /// <summary>
    /// Bitwise CRC-32 with the reflected polynomial PNG uses: start from all ones, shift out eight
    /// bits per byte, and invert at the end.
    /// </summary>
    private static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }

        return ~crc;
    }
}

/// <summary>The tabular PDF that reports and the log pages download, read back with pdftotext.</summary>
public sealed class ReportPdfTests
{
    /// <summary>
    /// The exporter class is not reachable by type name here, so it is looked up by its full name
    /// in ReportService's assembly and built with its parameterless constructor. A renamed class
    /// makes GetType return null and the `!` throws.
    /// </summary>
    private static ITabularPdfExporter Exporter() =>
        (ITabularPdfExporter)Activator.CreateInstance(typeof(ReportService).Assembly.GetType("NetMon.Services.Reporting.TabularPdfExporter")!)!;

    [Fact]
    public void The_pdf_carries_its_title_and_every_row_over_pages_with_repeated_headers()
    {
        // 150 rows to force several pages. Row 7 carries a long message with parentheses, a
        // backslash and non-ASCII characters to test escaping and wrapping; the bool column
        // renders as Yes or No.
        var rows = Enumerable.Range(1, 150)
            .Select(i => new object?[] { $"router-{i:000}", i == 7 ? @"Link (Gi0/1) down \ Zürich – “core” path, restored after a flap of the upstream interface" : "ok", i * 1.5, i % 2 == 0 })
            .ToList();
        var document = new TabularDocument("Monitor log (all devices)", "Range 2026-07-01 to 2026-07-02 UTC",
            ["Device", "Message", "Value", "Up"], rows, new DateTime(2026, 7, 2, 8, 30, 0, DateTimeKind.Utc));

        var pdf = Exporter().Render(document);

        var info = PdfTools.Info(pdf);
        Assert.Matches(@"Title:\s+Monitor log \(all devices\)", info);
        // 595.28 x 841.89 pt is A4 portrait.
        Assert.Matches(@"Page size:\s+595.28 x 841.89 pts", info);
        var pages = int.Parse(System.Text.RegularExpressions.Regex.Match(info, @"Pages:\s+(\d+)").Groups[1].Value);
        // At least three pages are expected for 150 rows, and the page count from pdfinfo drives
        // the later checks.
        Assert.True(pages >= 3, info);

        var text = PdfTools.Text(pdf, layout: true);
        Assert.Contains("Monitor log (all devices)", text);
        Assert.Contains("Range 2026-07-01 to 2026-07-02 UTC", text);
        // Headers repeat on every page, so the Device header is there once per page.
        Assert.Equal(pages, System.Text.RegularExpressions.Regex.Matches(text, @"\bDevice\s+Message\b").Count);
        // Samples the first, middle and last rows. Through "0.##", i=1 gives 1.5 and No, i=75
        // gives 112.5 and No, and i=150 gives 225 and Yes.
        foreach (var i in new[] { 1, 75, 150 })
        {
            Assert.Matches($@"router-{i:000}\s+ok\s+{i * 1.5:0.##}\s+{(i % 2 == 0 ? "Yes" : "No")}", text);
        }

        // WinAnsi text with escaped parentheses and backslash survives, wrapped inside its column.
        var flat = System.Text.RegularExpressions.Regex.Replace(PdfTools.Text(pdf), @"\s+", " ");
        Assert.Contains(@"Link (Gi0/1) down \ Zürich – “core” path", flat);
        Assert.Contains($"Page {pages} of {pages}", flat);
        // The footer timestamp comes from the document's fixed generation time, not from the
        // clock.
        Assert.Contains("NetMon - generated 2026-07-02 08:30:00 UTC", flat);
    }

    [Fact]
    public void More_than_five_columns_turn_the_page_and_an_empty_table_says_so()
    {
        // Six columns, no rows and no subtitle.
        var document = new TabularDocument("Inventory", null, ["A", "B", "C", "D", "E", "F"], [], DateTime.UtcNow);

        var pdf = Exporter().Render(document);

        // Landscape swaps the A4 dimensions.
        Assert.Matches(@"Page size:\s+841.89 x 595.28 pts", PdfTools.Info(pdf));
        var text = PdfTools.Text(pdf);
        Assert.Contains("Inventory", text);
        Assert.Contains("No rows matched.", text);
        Assert.Contains("Page 1 of 1", text);
    }
}

/// <summary>A report run through ReportService into a file, read back through the service.</summary>
public sealed class ReportServiceTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task An_inventory_report_runs_into_a_csv_and_a_pdf_file_in_the_report_folder()
    {
        // The class fixture shares one database across these tests; each test still builds a host
        // of its own over it.
        await using var host = await ReportHost.StartAsync(database);
        await host.AddDeviceAsync(new Device { Name = "core-sw1", IpAddress = "127.0.0.2", Site = "Zürich" });
        // The comma in the name and the quotes in the notes exercise CSV quoting, which the
        // assertions below expect as a quoted field and doubled inner quotes.
        await host.AddDeviceAsync(new Device { Name = "edge, router", IpAddress = "127.0.0.3", Notes = "says \"hi\"" });
        var report = await host.InScopeAsync(async sp =>
        {
            var entity = new Report { Name = "Inventory weekly", Type = ReportType.DeviceInventory, Format = ReportFormat.Csv };
            await sp.GetRequiredService<IRepository<Report>>().AddAsync(entity);
            await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
            return entity;
        });
        var reports = host.Services.GetRequiredService<ReportService>();

        // With no format argument the run uses the report's own format, CSV here; the second run
        // overrides it with PDF.
        var csvRun = await reports.RunAsync(report.Id);

        Assert.True(csvRun.IsSuccess, csvRun.Error);
        Assert.Equal(ReportRunStatus.Completed, csvRun.Value.Status);
        Assert.Equal(2, csvRun.Value.RowCount);
        // OutputPath is relative to the report folder set in StartAsync.
        Assert.True(File.Exists(Path.Combine(host.Directory, "reports", csvRun.Value.OutputPath!)));
        var csv = (await reports.ReadOutputAsync(csvRun.Value.Id))!;
        Assert.Equal("text/csv", csv.ContentType);
        // The UTF-8 byte order mark is stripped before the lines are split.
        var lines = Encoding.UTF8.GetString(csv.Content).TrimStart('\uFEFF').Split(Environment.NewLine);
        Assert.StartsWith("Name,IP,Hostname,Vendor,Model,Category,Serial,", lines[0]);
        Assert.Contains(lines, l => l.StartsWith("core-sw1,127.0.0.2,") && l.Contains(",Zürich,"));
        // The notes field ends the line, so it is the last column of the inventory CSV.
        Assert.Contains(lines, l => l.StartsWith("\"edge, router\",127.0.0.3,") && l.EndsWith(",\"says \"\"hi\"\"\""));

        var pdfRun = await reports.RunAsync(report.Id, format: ReportFormat.Pdf);

        Assert.True(pdfRun.IsSuccess, pdfRun.Error);
        Assert.EndsWith(".pdf", pdfRun.Value.OutputPath);
        var pdf = (await reports.ReadOutputAsync(pdfRun.Value.Id))!;
        Assert.Equal("application/pdf", pdf.ContentType);
        var text = PdfTools.Text(pdf.Content);
        Assert.Contains("Inventory weekly", text);
        Assert.Contains("Device Inventory - All monitoring instances", text);
        Assert.Contains("core-sw1", text);
        Assert.Contains("Zürich", text);
        Assert.Contains("127.0.0.3", text);
    }

    /// <summary>A host that talks to two peers is one talker, with the bytes of both conversations.</summary>
    [Fact]
    public async Task The_top_talkers_report_ranks_each_source_once_with_all_its_bytes()
    {
        await using var host = await ReportHost.StartAsync(database);
        var report = await host.InScopeAsync(async sp =>
        {
            await sp.GetRequiredService<IFlowRepository>().AppendAsync([
                new NetFlowRecord { ExporterIp = "127.0.0.1", SourceIp = "127.0.0.1", DestinationIp = "127.0.0.2", Bytes = 1000, Packets = 10 },
                new NetFlowRecord { ExporterIp = "127.0.0.1", SourceIp = "127.0.0.1", DestinationIp = "127.0.0.3", Bytes = 2000, Packets = 20 },
                new NetFlowRecord { ExporterIp = "127.0.0.1", SourceIp = "127.0.0.4", DestinationIp = "127.0.0.1", Bytes = 2500, Packets = 25 },
            ]);
            var entity = new Report { Name = "Talkers", Type = ReportType.TopTalkers, Format = ReportFormat.Csv };
            await sp.GetRequiredService<IRepository<Report>>().AddAsync(entity);
            await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
            return entity;
        });
        var reports = host.Services.GetRequiredService<ReportService>();

        var run = await reports.RunAsync(report.Id);

        Assert.True(run.IsSuccess, run.Error);
        var csv = Encoding.UTF8.GetString((await reports.ReadOutputAsync(run.Value.Id))!.Content).TrimStart('\uFEFF');
        // Skip(1) drops the header row.
        var rows = csv.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
        Assert.Equal(2, rows.Length);
        Assert.StartsWith("1,127.0.0.1,3000,", rows[0]);
        Assert.StartsWith("2,127.0.0.4,2500,", rows[1]);
    }

    /// <summary>02:30 does not exist in Berlin on 28 March 2027; the run falls just after the gap.</summary>
    [Fact]
    public void A_daily_report_at_a_time_the_spring_forward_skips_runs_just_after_the_gap()
    {
        var report = new Report { Schedule = ReportSchedule.Daily, ScheduleTime = new TimeSpan(2, 30, 0), TimeZoneId = "Europe/Berlin" };
        // ComputeNextRun is private and static, so it is invoked by reflection with the report and
        // the current UTC time.
        var nextRun = typeof(ReportService).GetMethod("ComputeNextRun", BindingFlags.NonPublic | BindingFlags.Static)!;

        // Berlin jumps from 02:00 to 03:00 local (01:00 UTC) that morning. 02:30 is shifted by the
        // one-hour gap to 03:30 CEST, which is 01:30 UTC.
        var next = (DateTime)nextRun.Invoke(null, [report, new DateTime(2027, 3, 27, 12, 0, 0, DateTimeKind.Utc)])!;

        Assert.Equal(new DateTime(2027, 3, 28, 1, 30, 0, DateTimeKind.Utc), next);
    }
}

/// <summary>Chart exports through InstanceChartService: a PDF page around the browser's PNG, and
/// the chart's points as CSV.</summary>
public sealed class ReportChartExportTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    /// <summary>
    /// The three samples sit 1, 2 and 3 minutes after this time, inside the one-hour export range.
    /// </summary>
    private static readonly DateTime From = new(2026, 7, 1, 10, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The caller owns the returned host and must dispose it. The samples 1.25, 2.5 and 4 give min
    /// 1.25, max 4, average 7.75 / 3 ≈ 2.58 and last 4, which the statistics assertion expects.
    /// </summary>
    private static async Task<(ReportHost Host, InstanceChart Chart)> ChartAsync(TestDatabase database)
    {
        var host = await ReportHost.StartAsync(database);
        var device = await host.AddDeviceAsync(new Device { Name = "chart-dev", IpAddress = "127.0.0.4" });
        await host.InScopeAsync(async sp =>
        {
            await sp.GetRequiredService<IMetricRepository>().AppendAsync(
            [
                new MetricSample { DeviceId = device.Id, Kind = MetricKind.IcmpRoundTripMs, Value = 1.25, TimestampUtc = From.AddMinutes(1) },
                new MetricSample { DeviceId = device.Id, Kind = MetricKind.IcmpRoundTripMs, Value = 2.5, TimestampUtc = From.AddMinutes(2) },
                new MetricSample { DeviceId = device.Id, Kind = MetricKind.IcmpRoundTripMs, Value = 4, TimestampUtc = From.AddMinutes(3) },
            ]);
            // InScopeAsync takes only a function with a result, so this one returns 0.
            return 0;
        });
        var chart = await host.InScopeAsync(async sp =>
        {
            var created = await sp.GetRequiredService<InstanceChartService>().CreateAsync(new InstanceChart
            {
                InstanceId = device.InstanceId,
                Name = "WAN latency",
                Subtitle = "Round trip to the edge",
                ExportFileName = "wan-latency",
                Series = { new InstanceChartSeries { DeviceId = device.Id, MetricKind = MetricKind.IcmpRoundTripMs, Label = "RTT, edge" } }
            });
            return created.Value;
        });
        return (host, chart);
    }

    /// <summary>
    /// Each export resolves the scoped chart service in a fresh scope.
    /// </summary>
    private static Task<NetMon.Core.Common.Result<ChartExport>> ExportAsync(ReportHost host, InstanceChart chart, ChartExportRequest request) =>
        host.InScopeAsync(sp => sp.GetRequiredService<InstanceChartService>().ExportAsync(chart.Id, request));

    /// <summary>
    /// Columns: PNG colour type, left and right half colours, colours that must appear on the
    /// rendered page, and colours that must not. Half-transparent blue (alpha 128) over white gives
    /// 255 − 128 = 127 for red and green and 255 for blue.
    /// </summary>
    public static TheoryData<int, byte[], byte[], byte[][], byte[][]> Images => new()
    {
        // Opaque RGB keeps its IDAT data behind PNG predictors.
        { 2, [255, 0, 0], [0, 160, 0], [[255, 0, 0], [0, 160, 0]], [] },
        // Alpha that is only 0 or 255 becomes a stencil mask: the transparent half shows the page.
        { 6, [255, 0, 0, 255], [0, 0, 255, 0], [[255, 0, 0]], [[0, 0, 255]] },
        // Partial alpha becomes a soft mask: half-transparent blue over white is light blue.
        { 6, [255, 0, 0, 255], [0, 0, 255, 128], [[255, 0, 0], [127, 127, 255]], [[0, 0, 255]] },
    };

    [Theory]
    [MemberData(nameof(Images))]
    public async Task A_pdf_export_puts_the_png_on_a_page_with_title_range_note_and_requester(
        int colorType, byte[] left, byte[] right, byte[][] shown, byte[][] hidden)
    {
        var (host, chart) = await ChartAsync(database);
        await using var _ = host;

        // A 40 x 16 image; Letter landscape is 792 x 612 pt, which the page size check expects.
        var result = await ExportAsync(host, chart, new ChartExportRequest
        {
            Format = ChartExportFormat.Pdf,
            RenderedImage = PdfTools.Png(40, 16, colorType, left, right),
            FromUtc = From,
            ToUtc = From.AddHours(1),
            PaperSize = PaperSize.Letter,
            Orientation = PageOrientation.Landscape,
            Note = "Maintenance (planned) on 1 July",
            RequestedBy = "alice",
        });

        Assert.True(result.IsSuccess, result.Error);
        Assert.Equal("wan-latency.pdf", result.Value.FileName);
        Assert.Equal("application/pdf", result.Value.ContentType);
        Assert.Matches(@"Page size:\s+792 x 612 pts", PdfTools.Info(result.Value.Content));
        var text = System.Text.RegularExpressions.Regex.Replace(PdfTools.Text(result.Value.Content), @"\s+", " ");
        Assert.Contains("WAN latency", text);
        Assert.Contains("Round trip to the edge", text);
        Assert.Contains("Range: 2026-07-01 10:00 to 2026-07-01 11:00 UTC", text);
        Assert.Contains("Requested by alice", text);
        Assert.Contains("Maintenance (planned) on 1 July", text);
        // The statistics table is on by default: min, max, average and last of the three points.
        Assert.Matches(@"RTT, edge Milliseconds 1.25 4 2.58 4", text);

        var (width, height, rgb) = PdfTools.Render(result.Value.Content);
        // Scans every pixel and allows ±3 per channel for rounding in rendering and blending.
        bool Present(byte[] colour) => Enumerable.Range(0, width * height).Any(p =>
            Math.Abs(rgb[3 * p] - colour[0]) <= 3 && Math.Abs(rgb[3 * p + 1] - colour[1]) <= 3 && Math.Abs(rgb[3 * p + 2] - colour[2]) <= 3);
        foreach (var colour in shown) Assert.True(Present(colour), $"colour {string.Join(',', colour)} is not on the page");
        foreach (var colour in hidden) Assert.False(Present(colour), $"colour {string.Join(',', colour)} is on the page");
    }

    [Fact]
    public async Task A_csv_export_holds_the_charts_points_and_a_png_or_svg_passes_through()
    {
        var (host, chart) = await ChartAsync(database);
        await using var _ = host;

        var csv = await ExportAsync(host, chart, new ChartExportRequest { Format = ChartExportFormat.Csv, FromUtc = From, ToUtc = From.AddHours(1) });

        Assert.True(csv.IsSuccess, csv.Error);
        Assert.Equal("wan-latency.csv", csv.Value.FileName);
        Assert.Equal("text/csv", csv.Value.ContentType);
        var lines = Encoding.UTF8.GetString(csv.Value.Content).TrimStart('\uFEFF').Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        // The series header combines the label and unit, and is quoted because the label holds a
        // comma. Values keep their short form: 2.5 and 4, not 2.50 and 4.00.
        Assert.Equal(
            ["Timestamp (UTC),\"RTT, edge (Milliseconds)\"", "2026-07-01 10:01:00,1.25", "2026-07-01 10:02:00,2.5", "2026-07-01 10:03:00,4"],
            lines);

        // A 4 x 2 RGB PNG; the PNG export must return these exact bytes.
        var png = PdfTools.Png(4, 2, 2, [1, 2, 3], [4, 5, 6]);
        var image = await ExportAsync(host, chart, new ChartExportRequest { Format = ChartExportFormat.Png, RenderedImage = png });
        Assert.Equal(png, image.Value.Content);
        Assert.Equal("image/png", image.Value.ContentType);

        // The SVG export prepends an XML declaration and adds the SVG namespace to the root
        // element.
        var svg = await ExportAsync(host, chart, new ChartExportRequest { Format = ChartExportFormat.Svg, Svg = "<svg width=\"10\"><g/></svg>" });
        Assert.Equal("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"10\"><g/></svg>",
            Encoding.UTF8.GetString(svg.Value.Content));

        // A PDF export with no rendered image fails with a validation error instead of producing a
        // file.
        var missing = await ExportAsync(host, chart, new ChartExportRequest { Format = ChartExportFormat.Pdf });
        Assert.Equal(NetMon.Core.Common.ResultErrorKind.Validation, missing.ErrorKind);
    }
}
