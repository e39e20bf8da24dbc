/*
 * Registers GET endpoints under the "logs" group that read syslog messages and SNMP traps through
 * repository interfaces and return DTOs. The search endpoints bind a query model from the request,
 * call the repository and re-project the page through MapPage. The list and summary endpoints
 * clamp counts to 1..500 and default their time window to the last 24 hours. The export endpoint
 * pages through the repository 1000 rows at a time, up to 50000 rows, then builds a UTF-8 CSV with
 * a byte order mark. All helpers are static and share only the constants, so no state carries over
 * between requests.
 */
using System.Globalization;
using System.Text;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;

namespace NetMon.Web.Api;

/// <summary>
///     JSON API endpoints for syslog and SNMP trap diagnostics: search, recent
///     reads, severity summaries, top sources and bounded CSV export.
/// </summary>
public sealed class SyslogEndpoints : IApiEndpointGroup
{
    /// <summary>
    /// Caps the rows in one export; with 1000-row pages that allows at most 50 repository calls.
    /// </summary>
    private const int MaxExportRows = 50000;
    private const int ExportPageSize = 1000;
    /// <summary>
    /// Upper bound passed to Clamp for the recent and top-sources counts, so a count of 0 becomes 1
    /// and a count of 9999 becomes 500.
    /// </summary>
    private const int MaxListCount = 500;

    /// <summary>
    /// Used by NormaliseSince only when the caller omits sinceUtc.
    /// </summary>
    private static readonly TimeSpan DefaultSummaryWindow = TimeSpan.FromHours(24);

    public string GroupName => "logs";

    public void Map(RouteGroupBuilder group)
    {
        MapSyslog(group);
        MapTraps(group);
    }

    private static void MapSyslog(RouteGroupBuilder group)
    {
        group.MapGet("/syslog", async (HttpContext http, ISyslogRepository syslog,
                CancellationToken ct) =>
            {
                var query = QueryModelBinding.Bind<SyslogQuery>(http);
                var result = await syslog.SearchAsync(query, ct);
                return Results.Ok(MapPage(result, SyslogEntryDto.From));
            })
            .WithQueryModel<SyslogQuery>()
            .WithName("SearchSyslog")
            .WithSummary(
                "Searches received syslog messages with paging, severity, facility and text filters.")
            .RequireAuthorization("SyslogView")
            .Produces<PagedResult<SyslogEntryDto>>();

        group.MapGet("/syslog/recent",
                async (int? count, int? deviceId, ISyslogRepository syslog, CancellationToken ct) =>
            {
                // A missing count defaults to 50 before clamping, and a null deviceId is passed
                // through unchanged to the repository.
                var rows = await syslog.RecentAsync(Clamp(count ?? 50, 1, MaxListCount), deviceId, ct);
                return Results.Ok(rows.Select(SyslogEntryDto.From).ToList());
            })
            .WithName("ListRecentSyslog")
            .WithSummary("Lists the newest syslog messages, optionally for one device.")
            .RequireAuthorization("SyslogView")
            .Produces<IReadOnlyList<SyslogEntryDto>>();

        group.MapGet("/syslog/summary",
                async (DateTime? sinceUtc, int? instanceId, ISyslogRepository syslog,
                    CancellationToken ct) =>
                {
                    // A supplied value is converted with ToUniversalTime, which treats a DateTime
                    // of Unspecified kind as local time; a missing value becomes now minus 24
                    // hours.
                    var since = NormaliseSince(sinceUtc);
                    var counts = await syslog.CountBySeverityAsync(since, instanceId, ct);
                    return Results.Ok(SyslogSeveritySummaryDto.From(counts, since));
                })
            .WithName("GetSyslogSummary")
            .WithSummary(
                "Counts syslog messages by severity since a timestamp, defaulting to the last 24 hours and optionally within one monitoring instance.")
            .RequireAuthorization("SyslogView")
            .Produces<SyslogSeveritySummaryDto>();

        group.MapGet("/syslog/top-sources",
                async (DateTime? sinceUtc, int? count, int? instanceId, ISyslogRepository syslog,
                    CancellationToken ct) =>
                {
                    var since = NormaliseSince(sinceUtc);
                    // A missing count defaults to 10 before clamping to 1..500.
                    var sources = await syslog.TopSourcesAsync(since, Clamp(count ?? 10, 1, MaxListCount),
                        instanceId, ct: ct);
                    return Results.Ok(sources.Select(s => new SyslogSourceDto(s.DeviceId, s.SourceIp, s.Count))
                        .ToList());
                })
            .WithName("ListTopSyslogSources")
            .WithSummary(
                "Lists the noisiest syslog sources since a timestamp, optionally within one monitoring instance.")
            .RequireAuthorization("SyslogView")
            .Produces<IReadOnlyList<SyslogSourceDto>>();

        // Returns a UTF-8 CSV attachment of the filtered syslog messages
        group.MapGet("/syslog/export", async (HttpContext http, ISyslogRepository syslog,
                    CancellationToken ct) =>
                {
                    var query = QueryModelBinding.Bind<SyslogQuery>(http);
                    // The whole capped result set is read into memory and turned into one byte
                    // array before the response is returned.
                    var rows = await ReadForExportAsync(syslog, query, ct);
                    var csv = BuildCsv(rows);
                    var fileName =
                        $"netmon-syslog-{DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}.csv";
                    return Results.File(csv, "text/csv; charset=utf-8", fileName);
                })
            .WithQueryModel<SyslogQuery>()
            .WithName("ExportSyslog")
            .WithSummary("Downloads the current syslog filter as a UTF-8 CSV file.")
            .RequireAuthorization("SyslogView", "ReportView")
            .Produces(StatusCodes.Status200OK, null, "text/csv");
    }

    private static void MapTraps(RouteGroupBuilder group)
    {
        group.MapGet("/traps", async (HttpContext http, ITrapRepository traps, CancellationToken ct) =>
            {
                var query = QueryModelBinding.Bind<TrapQuery>(http);
                var result = await traps.SearchAsync(query, ct);
                return Results.Ok(MapPage(result, TrapEntryDto.From));
            })
            .WithQueryModel<TrapQuery>()
            .WithName("SearchTraps")
            .WithSummary("Searches received SNMP traps and informs with paging and device filters.")
            .RequireAuthorization("SyslogView")
            .Produces<PagedResult<TrapEntryDto>>();
    }

    /// <summary>
    ///     Reads the filtered syslog rows for an export, capped at
    ///     <see cref="MaxExportRows" />, paging through the repository.
    /// </summary>
    private static async Task<List<SyslogEntry>> ReadForExportAsync(ISyslogRepository syslog,
        SyslogQuery query, CancellationToken ct)
    {
        // Initial capacity is Math.Min(50000, 1000) = 1000, and the list grows as further pages
        // are added.
        var rows = new List<SyslogEntry>(Math.Min(MaxExportRows, ExportPageSize));
        // Copies every filter and sort setting but replaces paging with fixed 1000-row pages from
        // page 1. The caller's Page and PageSize therefore have no effect, and the bound query
        // object is never modified as Page advances.
        var page = new SyslogQuery
        {
            InstanceId = query.InstanceId,
            DeviceId = query.DeviceId,
            SourceIp = query.SourceIp,
            MaxSeverity = query.MaxSeverity,
            Facility = query.Facility,
            FromUtc = query.FromUtc,
            ToUtc = query.ToUtc,
            Mnemonic = query.Mnemonic,
            Category = query.Category,
            UseRegex = query.UseRegex,
            Search = query.Search,
            SortBy = query.SortBy,
            SortDescending = query.SortDescending,
            PageSize = ExportPageSize,
            Page = 1
        };

        // The loop ends at the row cap, on an empty page, or when the repository reports no
        // further page.
        while (rows.Count < MaxExportRows)
        {
            var result = await syslog.SearchAsync(page, ct);
            if (result.Items.Count == 0)
            {
                break;
            }

            // Example: with 49500 rows already read and a full 1000-row page, room is 500, so only
            // the first 500 items are taken. The loop then exits because the count equals the cap.
            var room = MaxExportRows - rows.Count;
            rows.AddRange(result.Items.Count > room
                ? result.Items.Take(room)
                : result.Items);
            if (!result.HasNext)
            {
                break;
            }

            // Requests the next page of the same filter and sort.
            page.Page += 1;
        }

        return rows;
    }

    private static byte[] BuildCsv(IReadOnlyList<SyslogEntry> rows)
    {
        // Pre-sizes the buffer at about 160 characters per row plus the header to limit regrowth.
        var csv = new StringBuilder(rows.Count * 160 + 128);
        csv.AppendLine(
            "ReceivedUtc,DeviceTimestampUtc,DeviceId,DeviceName,SourceIp,Facility,Severity,Hostname,AppName,ProcessId,Mnemonic,Category,InterfaceName,Message");
        foreach (var row in rows)
        {
            csv.Append(row.ReceivedUtc.ToString("O", CultureInfo.InvariantCulture)).Append(',');
            // A null nullable value appends nothing, which leaves an empty field between the
            // commas.
            csv.Append(row.DeviceTimestampUtc?.ToString("O", CultureInfo.InvariantCulture)).Append(',');
            csv.Append(row.DeviceId?.ToString(CultureInfo.InvariantCulture)).Append(',');
            csv.Append(Csv(row.DeviceName)).Append(',');
            csv.Append(Csv(row.SourceIp)).Append(',');
            // Facility and Severity are appended without going through Csv, so they are never
            // quoted.
            csv.Append(row.Facility).Append(',');
            csv.Append(row.Severity).Append(',');
            csv.Append(Csv(row.Hostname)).Append(',');
            csv.Append(Csv(row.AppName)).Append(',');
            csv.Append(Csv(row.ProcessId)).Append(',');
            csv.Append(Csv(row.Mnemonic)).Append(',');
            csv.Append(Csv(row.Category)).Append(',');
            csv.Append(Csv(row.InterfaceName)).Append(',');
            csv.Append(Csv(row.Message));
            csv.Append('\n');
        }

        var text = csv.ToString();
        // The UTF-8 preamble is the three-byte byte order mark, copied in front of the encoded
        // body so the file starts with it.
        var preamble = Encoding.UTF8.GetPreamble();
        var body = Encoding.UTF8.GetBytes(text);
        var bytes = new byte[preamble.Length + body.Length];
        preamble.CopyTo(bytes, 0);
        body.CopyTo(bytes, preamble.Length);
        return bytes;
    }

    /// <summary>
    /// Null or empty input yields an empty, unquoted field. Otherwise CR and LF become spaces so
    /// each record stays on one line. A leading =, +, - or @ gets an apostrophe prefix so
    /// spreadsheets read the value as text rather than a formula. Quotes are doubled and the result
    /// is wrapped in quotes, so -a "b" becomes "'-a ""b""".
    /// </summary>
    private static string Csv(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var sanitized = value.Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal);
        if (sanitized.Length > 0 && sanitized[0] is '=' or '+' or '-' or '@')
        {
            sanitized = "'" + sanitized;
        }

        return "\"" + sanitized.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    private static DateTime NormaliseSince(DateTime? sinceUtc)
    {
        return sinceUtc?.ToUniversalTime() ?? DateTime.UtcNow - DefaultSummaryWindow;
    }

    /// <summary>
    /// Only the items are converted; TotalCount, Page and PageSize are carried over unchanged into
    /// the new page.
    /// </summary>
    private static PagedResult<TOut> MapPage<TIn, TOut>(PagedResult<TIn> source, Func<TIn, TOut> map)
    {
        return new PagedResult<TOut>(source.Items.Select(map).ToList(),
            source.TotalCount,
            source.Page, source.PageSize);
    }

    /// <summary>
    /// Math.Clamp throws when min exceeds max, which the constant bounds used here (1 and 500)
    /// never do.
    /// </summary>
    private static int Clamp(int value, int min, int max)
    {
        return Math.Clamp(value, min, max);
    }
}
