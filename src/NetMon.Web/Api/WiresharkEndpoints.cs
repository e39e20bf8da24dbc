/*
 * Maps six HTTP routes under the wireshark group onto IWiresharkIntegration, each handled by a
 * small static method that awaits the integration and returns its value. Status reads the cached
 * Current value unless a forced rescan is asked for, which is what the detect POST always does.
 * Starting an update and opening a capture get back Result values, and ToHttpResult turns these
 * into success or problem responses. Opening first loads the capture through
 * IPacketCaptureService, then hands its file path and a display filter to the integration. Most
 * routes need the ToolsRun policy, and starting an update needs SettingsEdit.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Web.Api;

/// <summary>Capture interfaces, the Wireshark GUI and the installer.</summary>
public sealed class WiresharkEndpoints : IApiEndpointGroup
{
    public string GroupName => "wireshark";

    public void Map(RouteGroupBuilder group)
    {
        group.MapGet("/status", GetStatusAsync)
            .RequireAuthorization("ToolsRun")
            .WithName("WiresharkStatus")
            .WithSummary("What Wireshark tooling is installed on the NetMon host.")
            .Produces<WiresharkInstallation>();

        group.MapPost("/detect", DetectAsync)
            .RequireAuthorization("ToolsRun")
            .WithName("DetectWireshark")
            .WithSummary("Re-scans for Wireshark and the packet driver, refreshing the cached result.")
            .Produces<WiresharkInstallation>();

        group.MapGet("/interfaces", ListInterfacesAsync)
            .RequireAuthorization("ToolsRun")
            .WithName("ListCaptureInterfaces")
            .WithSummary("Capture interfaces the installed dumpcap can see.")
            .Produces<IReadOnlyList<CaptureInterface>>();

        group.MapGet("/update", CheckForUpdateAsync)
            .RequireAuthorization("ToolsRun")
            .WithName("CheckWiresharkUpdate")
            .WithSummary("Asks the Wireshark project whether a newer release is published.")
            .Produces<WiresharkUpdateInfo>();

        // Shares the /update path with the GET check above; the POST verb selects this handler,
        // and it requires SettingsEdit rather than ToolsRun.
        group.MapPost("/update", StartUpdateAsync)
            .RequireAuthorization("SettingsEdit")
            .WithName("StartWiresharkUpdate")
            .WithSummary("Starts the installer for a newer Wireshark release.")
            .Produces<WiresharkUpdateStartedResponse>()
            .ProducesProblem(400);

        group.MapPost("/open", OpenAsync)
            .RequireAuthorization("ToolsRun")
            .WithName("OpenCaptureInWireshark")
            .WithSummary("Opens a capture in the Wireshark GUI on the NetMon host.")
            .Produces(204)
            .ProducesProblem(400)
            .ProducesProblem(404);
    }

    private static async Task<IResult> GetStatusAsync(IWiresharkIntegration wireshark, bool? force, CancellationToken ct)
    {
        // force is nullable: null or false returns the cached Current without scanning, and only
        // true rescans, so ?force=true makes this GET act like POST /detect.
        var status = force == true ? await wireshark.DetectAsync(force: true, ct) : wireshark.Current;
        return Results.Ok(status);
    }

    private static async Task<IResult> DetectAsync(IWiresharkIntegration wireshark, CancellationToken ct)
    {
        var status = await wireshark.DetectAsync(force: true, ct);
        return Results.Ok(status);
    }

    private static async Task<IResult> ListInterfacesAsync(IWiresharkIntegration wireshark, CancellationToken ct)
    {
        var interfaces = await wireshark.ListInterfacesAsync(ct);
        return Results.Ok(interfaces);
    }

    private static async Task<IResult> CheckForUpdateAsync(IWiresharkIntegration wireshark, CancellationToken ct)
    {
        var info = await wireshark.CheckForUpdateAsync(ct);
        return Results.Ok(info);
    }

    private static async Task<IResult> StartUpdateAsync(IWiresharkIntegration wireshark, CancellationToken ct)
    {
        var result = await wireshark.StartUpdateAsync(ct);
        // On success Map wraps the message in WiresharkUpdateStartedResponse; ToHttpResult then
        // turns the Result, success or failure, into the HTTP response.
        return result.Map(message => new WiresharkUpdateStartedResponse(message)).ToHttpResult();
    }

    private static async Task<IResult> OpenAsync(WiresharkOpenRequest request, IWiresharkIntegration wireshark, IPacketCaptureService captures, CancellationToken ct)
    {
        var capture = await captures.GetAsync(request.CaptureId, ct);
        if (capture is null) return Result.NotFound("Capture").ToHttpResult();

        if (string.IsNullOrWhiteSpace(capture.FilePath))
            // 404 rather than 400: the request was fine, the data is missing.
            return Result.NotFound("Capture file").ToHttpResult();

        // A null, empty or whitespace request filter falls back to the filter stored with the
        // capture, so "  " uses capture.DisplayFilter while "tcp" overrides it.
        var filter = string.IsNullOrWhiteSpace(request.DisplayFilter) ? capture.DisplayFilter : request.DisplayFilter;
        var result = await wireshark.OpenInWiresharkAsync(capture.FilePath, filter, ct);
        return result.ToHttpResult();
    }
}

/// <summary>
/// Body of POST /open; DisplayFilter may be left null or blank to reuse the capture's own filter.
/// </summary>
public sealed record WiresharkOpenRequest(int CaptureId, string? DisplayFilter);

public sealed record WiresharkUpdateStartedResponse(string Message);
