/*
 * Maps the capture HTTP routes onto two services: an IPacketCaptureService that owns capture
 * records, start, stop, pinning and file access, and an ICaptureAnalyzer that reads a capture file
 * to produce analysis, packet pages, single-packet details, filter checks and filtered exports.
 * Each per-capture handler that uses the analyzer or the file first loads the record by id and
 * returns not-found before touching the file, then checks that the record has a file path. Service
 * and analyzer results become HTTP responses through ToHttpResult, with Map converting entities to
 * CaptureResponse where a capture is returned. Options the client leaves out fall back to values
 * stored on the capture, such as its display filter and name-resolution flag.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using NetMon.Core.Common;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;

namespace NetMon.Web.Api;

/// <summary>
/// Packet and Internet captures - the heart of the Wireshark-style features a network engineer
/// expects: filtered live capture, protocol analysis and conversation review, capture files that
/// open in Wireshark itself, and server-side storage with retention.
///
/// Every route here authorizes "ToolsRun", in line with running a scan.
///
/// The query verbs read their query model off the request by name rather
/// than take it as a bound handler parameter, because minimal-API parameter binding collapses a
/// model into one required JSON body and rejects a GET. Structured data the client actually
/// authored - the start request, filter checks, the filtered export - is a JSON body.
/// </summary>
public sealed class CaptureEndpoints : IApiEndpointGroup
{
    /// <summary>
    /// One media type serves both the plain download and the filtered export, whether the file is
    /// pcap or pcapng.
    /// </summary>
    private const string CaptureContentType = "application/vnd.tcpdump.pcap";
    /// <summary>
    /// Upper bound for the packet page size in ListPacketsAsync; a request for 5000 packets is cut
    /// to 1000.
    /// </summary>
    private const int MaxPacketPageSize = 1000;

    public string GroupName => "captures";

    /// <summary>
    /// The {id:int} and {number:long} constraints stop non-numeric segments from matching these
    /// routes, so handlers only ever receive parsed numbers; the ProducesProblem calls describe
    /// documented responses, while the real status comes from each handler's result.
    /// </summary>
    public void Map(RouteGroupBuilder group)
    {
        // WithQueryModel only attaches query metadata for this route; SearchAsync still binds the
        // model itself from the request.
        group.MapGet("/", SearchAsync)
            .WithQueryModel<CaptureQuery>()
            .RequireAuthorization("ToolsRun")
            .WithName("SearchCaptures")
            .WithSummary("Paged, filtered list of capture sessions.")
            .Produces<PagedResult<CaptureResponse>>();

        group.MapGet("/active", GetActive)
            .RequireAuthorization("ToolsRun")
            .WithName("ListActiveCaptures")
            .WithSummary("Live progress for every capture currently running.")
            .Produces<IReadOnlyList<NetMon.Core.Domain.ValueObjects.CaptureProgress>>();

        group.MapGet("/{id:int}", GetAsync)
            .RequireAuthorization("ToolsRun")
            .WithName("GetCapture")
            .WithSummary("One capture session.")
            .Produces<CaptureResponse>()
            .ProducesProblem(StatusCodes.Status404NotFound);

        group.MapPost("/", StartAsync)
            .RequireAuthorization("ToolsRun")
            .WithName("StartCapture")
            .WithSummary("Starts a capture on one of the host's interfaces.")
            .Produces<CaptureResponse>(StatusCodes.Status201Created)
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status409Conflict);

        group.MapPost("/{id:int}/stop", StopAsync)
            .RequireAuthorization("ToolsRun")
            .WithName("StopCapture")
            .WithSummary("Stops a running capture and finalises its file.")
            .Produces<CaptureResponse>()
            .ProducesProblem(StatusCodes.Status404NotFound);

        group.MapDelete("/{id:int}", DeleteAsync)
            .RequireAuthorization("ToolsRun")
            .WithName("DeleteCapture")
            .WithSummary("Deletes a capture record and the file it produced.")
            .Produces(StatusCodes.Status204NoContent)
            .ProducesProblem(StatusCodes.Status404NotFound);

        group.MapPost("/{id:int}/pin", SetPinnedAsync)
            .RequireAuthorization("ToolsRun")
            .WithName("PinCapture")
            .WithSummary("Pins a capture so retention leaves it alone, or unpins it.")
            .Produces(StatusCodes.Status204NoContent)
            .ProducesProblem(StatusCodes.Status404NotFound);

        group.MapGet("/{id:int}/download", DownloadAsync)
            .RequireAuthorization("ToolsRun")
            .WithName("DownloadCapture")
            .WithSummary("Downloads the capture file, which can be opened in Wireshark.")
            .Produces(StatusCodes.Status200OK, contentType: CaptureContentType)
            .ProducesProblem(StatusCodes.Status404NotFound);

        group.MapGet("/{id:int}/analysis", GetAnalysisAsync)
            .RequireAuthorization("ToolsRun")
            .WithName("GetCaptureAnalysis")
            .WithSummary("Protocol, talker and conversation summary for a capture.")
            .Produces<NetMon.Core.Domain.ValueObjects.CaptureAnalysis>()
            .ProducesProblem(StatusCodes.Status404NotFound);

        group.MapGet("/{id:int}/packets", ListPacketsAsync)
            .RequireAuthorization("ToolsRun")
            .WithName("ListCapturePackets")
            .WithSummary("A page of decoded packets for the in-app packet list.")
            .Produces<IReadOnlyList<NetMon.Core.Domain.ValueObjects.PacketSummary>>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status404NotFound);

        group.MapGet("/{id:int}/packets/{number:long}", GetPacketAsync)
            .RequireAuthorization("ToolsRun")
            .WithName("GetCapturePacket")
            .WithSummary("The full protocol tree and hex dump of one packet.")
            .Produces<NetMon.Core.Domain.ValueObjects.PacketDetail>()
            .ProducesProblem(StatusCodes.Status404NotFound);

        group.MapPost("/validate-filter", ValidateCaptureFilterAsync)
            .RequireAuthorization("ToolsRun")
            .WithName("ValidateCaptureFilter")
            .WithSummary("Checks a capture filter without starting a capture.")
            .Produces<CaptureFilterValidationResponse>();

        group.MapPost("/validate-display-filter", ValidateDisplayFilterAsync)
            .RequireAuthorization("ToolsRun")
            .WithName("ValidateDisplayFilter")
            .WithSummary("Checks that a display filter parses before it is used.")
            .Produces<CaptureFilterValidationResponse>();

        group.MapPost("/{id:int}/export-filtered", ExportFilteredAsync)
            .RequireAuthorization("ToolsRun")
            .WithName("ExportFilteredCapture")
            .WithSummary("Downloads just the frames matching a display filter as a capture file.")
            .Produces(StatusCodes.Status200OK, contentType: CaptureContentType)
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status404NotFound);
    }

    /// <summary>
    /// The service page is rewrapped with the same total count, page number and page size, so only
    /// the item type changes from entity to CaptureResponse.
    /// </summary>
    private static async Task<IResult> SearchAsync(HttpContext http, IPacketCaptureService captures, CancellationToken ct)
    {
        var query = QueryModelBinding.Bind<CaptureQuery>(http);
        var page = await captures.SearchAsync(query, ct);
        var items = page.Items.Select(CaptureResponse.From).ToList();
        return Results.Ok(new PagedResult<CaptureResponse>(items, page.TotalCount, page.Page, page.PageSize));
    }

    /// <summary>
    /// Synchronous, with no lookup by id; it returns whatever the service reports as running at
    /// this moment, which may be an empty list.
    /// </summary>
    private static IResult GetActive(IPacketCaptureService captures)
        => Results.Ok(captures.GetActive());

    private static async Task<IResult> GetAsync(int id, IPacketCaptureService captures, CancellationToken ct)
    {
        var capture = await captures.GetAsync(id, ct);
        return capture is null
            ? Result<CaptureResponse>.NotFound("Capture").ToHttpResult()
            : Results.Ok(CaptureResponse.From(capture));
    }

    private static async Task<IResult> StartAsync(
        StartCaptureRequest request,
        IPacketCaptureService captures,
        ICurrentUser currentUser,
        CancellationToken ct)
    {
        // ToCaptureRequest receives the current user so the start request carries who began it;
        // Map converts the entity only on success and passes a failure through unchanged.
        var result = (await captures.StartAsync(request.ToCaptureRequest(currentUser), ct))
            .Map(CaptureResponse.From);
        // The Location path is built from the new record's id, so id 42 gives /api/v1/captures/42.
        return result.IsSuccess
            ? result.ToCreatedResult($"/api/v1/captures/{result.Value.Id}")
            : result.ToHttpResult();
    }

    private static async Task<IResult> StopAsync(int id, IPacketCaptureService captures, CancellationToken ct)
    {
        var result = (await captures.StopAsync(id, ct)).Map(CaptureResponse.From);
        return result.ToHttpResult();
    }

    private static async Task<IResult> DeleteAsync(int id, IPacketCaptureService captures, CancellationToken ct)
    {
        var result = await captures.DeleteAsync(id, ct);
        return result.ToHttpResult();
    }

    private static async Task<IResult> SetPinnedAsync(
        int id, bool? pinned, IPacketCaptureService captures, CancellationToken ct)
    {
        // Leaving out pinned means pin, so a bare POST to /5/pin pins capture 5, and ?pinned=false
        // is the only way to unpin.
        var result = await captures.SetPinnedAsync(id, pinned ?? true, ct);
        return result.ToHttpResult();
    }

    private static async Task<IResult> DownloadAsync(int id, IPacketCaptureService captures, CancellationToken ct)
    {
        // The record is loaded even though OpenFileAsync takes only the id, because
        // DownloadFileName needs the record's file path and id.
        var capture = await captures.GetAsync(id, ct);
        if (capture is null)
            return Result<Stream>.NotFound("Capture").ToHttpResult();

        var opened = await captures.OpenFileAsync(id, ct);
        if (opened.IsFailure) return opened.ToHttpResult();

        // The opened stream is handed to the file result, which writes it to the response; range
        // processing is off, so a client always receives the whole file.
        return Results.File(
            opened.Value,
            contentType: CaptureContentType,
            fileDownloadName: DownloadFileName(capture),
            enableRangeProcessing: false);
    }

    private static async Task<IResult> GetAnalysisAsync(
        int id,
        IPacketCaptureService captures,
        ICaptureAnalyzer analyzer,
        string? displayFilter,
        bool? resolveNames,
        bool? refresh,
        CancellationToken ct)
    {
        var capture = await captures.GetAsync(id, ct);
        if (capture is null)
            return Result<NetMon.Core.Domain.ValueObjects.CaptureAnalysis>.NotFound("Capture").ToHttpResult();

        // Stored analysis JSON is used only when it exists, refresh is not true and no display
        // filter was given; any non-blank displayFilter forces a fresh run.
        var useStored = !string.IsNullOrWhiteSpace(capture.AnalysisJson)
            && !(refresh ?? false)
            && string.IsNullOrWhiteSpace(displayFilter);
        // The stored string is returned as is, without being parsed or serialized again.
        if (useStored)
            return Results.Text(capture.AnalysisJson!, "application/json");

        if (string.IsNullOrWhiteSpace(capture.FilePath))
            return Result<NetMon.Core.Domain.ValueObjects.CaptureAnalysis>.NotFound("Capture file").ToHttpResult();

        // A blank filter falls back to the capture's own DisplayFilter and a missing resolveNames
        // to its ResolveNames; the fresh result is returned but not written back to AnalysisJson
        // here.
        var result = await analyzer.AnalyzeAsync(
            capture.FilePath,
            string.IsNullOrWhiteSpace(displayFilter) ? capture.DisplayFilter : displayFilter,
            resolveNames ?? capture.ResolveNames,
            ct);
        return result.ToHttpResult();
    }

    private static async Task<IResult> ListPacketsAsync(
        int id,
        IPacketCaptureService captures,
        ICaptureAnalyzer analyzer,
        string? filter,
        int? skip,
        int? take,
        bool? resolveNames,
        CancellationToken ct)
    {
        var capture = await captures.GetAsync(id, ct);
        if (capture is null)
            return Result<IReadOnlyList<NetMon.Core.Domain.ValueObjects.PacketSummary>>.NotFound("Capture").ToHttpResult();
        if (string.IsNullOrWhiteSpace(capture.FilePath))
            return Result<IReadOnlyList<NetMon.Core.Domain.ValueObjects.PacketSummary>>.NotFound("Capture file").ToHttpResult();

        // A negative skip becomes 0 and take defaults to 100, clamped to 1..1000; for example
        // take=0 gives 1, and skip=-10 with take=5000 gives skip 0, take 1000.
        var result = await analyzer.ListPacketsAsync(
            capture.FilePath,
            string.IsNullOrWhiteSpace(filter) ? capture.DisplayFilter : filter,
            Math.Max(0, skip ?? 0),
            Math.Clamp(take ?? 100, 1, MaxPacketPageSize),
            resolveNames ?? capture.ResolveNames,
            ct);
        return result.ToHttpResult();
    }

    private static async Task<IResult> GetPacketAsync(
        int id,
        long number,
        IPacketCaptureService captures,
        ICaptureAnalyzer analyzer,
        bool? resolveNames,
        CancellationToken ct)
    {
        var capture = await captures.GetAsync(id, ct);
        if (capture is null)
            return Result<NetMon.Core.Domain.ValueObjects.PacketDetail>.NotFound("Capture").ToHttpResult();
        if (string.IsNullOrWhiteSpace(capture.FilePath))
            return Result<NetMon.Core.Domain.ValueObjects.PacketDetail>.NotFound("Capture file").ToHttpResult();

        // The packet number goes to the analyzer without a range check, so the analyzer's result
        // decides what happens for a number outside the capture.
        var result = await analyzer.GetPacketAsync(
            capture.FilePath, number, resolveNames ?? capture.ResolveNames, ct);
        return result.ToHttpResult();
    }

    private static async Task<IResult> ValidateCaptureFilterAsync(
        CaptureFilterRequest request, IPacketCaptureService captures, CancellationToken ct)
    {
        // A null filter is sent as an empty string, leaving it to the service to judge whether an
        // empty capture filter is valid.
        var result = await captures.ValidateCaptureFilterAsync(request.Filter ?? string.Empty, ct);
        return FilterOutcome(result);
    }

    private static async Task<IResult> ValidateDisplayFilterAsync(
        CaptureFilterRequest request, ICaptureAnalyzer analyzer, CancellationToken ct)
    {
        var result = await analyzer.ValidateDisplayFilterAsync(request.Filter ?? string.Empty, ct);
        return FilterOutcome(result);
    }

    private static async Task<IResult> ExportFilteredAsync(
        int id,
        ExportFilteredCaptureRequest request,
        IPacketCaptureService captures,
        ICaptureAnalyzer analyzer,
        CancellationToken ct)
    {
        var capture = await captures.GetAsync(id, ct);
        if (capture is null)
            return Result<string>.NotFound("Capture").ToHttpResult();
        if (string.IsNullOrWhiteSpace(capture.FilePath))
            return Result<string>.NotFound("Capture file").ToHttpResult();

        // The download name is settled first because it is used both inside the temporary file
        // name and as the name the client sees.
        var fileName = FilteredFileName(capture, request.FileName);
        var exportDirectory = Path.Combine(PlatformPaths.TempDirectory, "capture-exports");
        PlatformPaths.EnsureDirectory(exportDirectory);
        // The GUID prefix keeps concurrent exports with the same file name from writing to the
        // same temporary path, e.g. a 32-hex-digit prefix followed by -trace-filtered.pcapng.
        var destination = Path.Combine(exportDirectory, $"{Guid.NewGuid():n}-{fileName}");

        // A missing display filter is passed as an empty string; what an empty filter exports is
        // decided by the analyzer.
        var exported = await analyzer.ExportFilteredAsync(
            capture.FilePath, request.DisplayFilter ?? string.Empty, destination, ct);
        if (exported.IsFailure) return exported.ToHttpResult();

        try
        {
            // DeleteOnClose removes the export once the response has streamed.
            Stream stream = new FileStream(
                exported.Value,
                FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
                bufferSize: 64 * 1024,
                FileOptions.DeleteOnClose | FileOptions.SequentialScan | FileOptions.Asynchronous);
            // FileShare.Delete lets the file be removed while this handle still reads from it, and
            // the stream is handed to the file result to be written out.
            return Results.File(stream, CaptureContentType, fileDownloadName: fileName, enableRangeProcessing: false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are turned into a PreconditionFailed result carrying the
            // exception message; any other exception propagates out of the handler.
            return Result<string>.Failure(
                $"The filtered capture could not be opened: {exception.Message}",
                ResultErrorKind.PreconditionFailed).ToHttpResult();
        }
    }

    /// <summary>
    /// Apart from the PreconditionFailed case, every outcome is a 200 carrying a validity flag and
    /// the result's error text, so the client tells a bad filter from a good one by the body, not
    /// by the status code.
    /// </summary>
    private static IResult FilterOutcome(Result result)
    {
        // An analyzer that is missing (tshark not installed) is an operator setup problem, not a
        // property of the filter, so it is surfaced as that rather than as an invalid filter.
        if (result.IsFailure && result.ErrorKind == ResultErrorKind.PreconditionFailed)
            return result.ToHttpResult();

        return Results.Ok(new CaptureFilterValidationResponse(result.IsSuccess, result.Error));
    }

    private static string DownloadFileName(PacketCapture capture)
    {
        // Path.GetFileName returns null or an empty string for a missing path, and then the name
        // falls back to capture-{id}.pcapng, e.g. capture-7.pcapng, whatever the capture's actual
        // format.
        var name = Path.GetFileName(capture.FilePath);
        return string.IsNullOrWhiteSpace(name) ? $"capture-{capture.Id}.pcapng" : name;
    }

    private static string FilteredFileName(PacketCapture capture, string? requested)
    {
        // Match the capture's own container so the export opens the same way it was captured.
        var extension = capture.Format == NetMon.Core.Domain.Enums.CaptureFileFormat.Pcap ? ".pcap" : ".pcapng";

        // Any extension on a requested name is dropped and replaced, so "dns.txt" for a pcap
        // capture becomes "dns.pcap"; with no request, "trace.pcapng" becomes "trace-filtered"
        // before the extension is added.
        var baseName = string.IsNullOrWhiteSpace(requested)
            ? (Path.GetFileNameWithoutExtension(capture.FilePath) ?? "capture") + "-filtered"
            : Path.GetFileNameWithoutExtension(requested.Trim());

        var invalid = Path.GetInvalidFileNameChars();
        // GetFileNameWithoutExtension has already removed any directory part, and removing the
        // characters that are invalid in file names also removes separators and control characters
        // before the result is trimmed.
        baseName = new string((baseName ?? string.Empty).Where(c => !invalid.Contains(c)).ToArray()).Trim();

        // If nothing usable is left, such as a name made only of invalid characters, the name
        // falls back to one built from the capture id.
        if (string.IsNullOrWhiteSpace(baseName))
            baseName = $"capture-{capture.Id}-filtered";
        // The base name is cut to 96 characters before the extension is added, so a 120-character
        // name keeps its first 96 and the final name stays at most 96 plus the extension.
        if (baseName.Length > 96)
            baseName = baseName[..96];

        return baseName + extension;
    }
}
