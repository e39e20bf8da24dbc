/*
 * Declares async operations on a capture file named by path: whole-file analysis, paged packet
 * listing, single-packet detail, display-filter validation and filtered export, each wrapped in a
 * Result.
 */
using NetMon.Core.Common;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Core.Abstractions;

public interface ICaptureAnalyzer
{
    Task<Result<CaptureAnalysis>> AnalyzeAsync(string capturePath, string? displayFilter = null, bool resolveNames = false, CancellationToken ct = default);
    /// <summary>
    /// skip and take select one page of packets, and the display filter is required here, unlike in
    /// AnalyzeAsync.
    /// </summary>
    Task<Result<IReadOnlyList<PacketSummary>>> ListPacketsAsync(string capturePath, string displayFilter, int skip, int take, bool resolveNames = false, CancellationToken ct = default);
    Task<Result<PacketDetail>> GetPacketAsync(string capturePath, long packetNumber, bool resolveNames = false, CancellationToken ct = default);
    Task<Result> ValidateDisplayFilterAsync(string filter, CancellationToken ct = default);
    Task<Result<string>> ExportFilteredAsync(string capturePath, string displayFilter, string destinationPath, CancellationToken ct = default);
}
