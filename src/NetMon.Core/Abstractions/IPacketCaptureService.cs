/*
 * Service contract for the packet capture lifecycle: start, stop, live progress, lookup and
 * search, pinning, renaming, deletion, file download, retention and filter validation.
 */
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Core.Abstractions;

public interface IPacketCaptureService
{
    /// <summary>Starts a packet capture.</summary>
    Task<Result<PacketCapture>> StartAsync(CaptureRequest request, CancellationToken ct = default);

    /// <summary>Stops an active capture.</summary>
    Task<Result<PacketCapture>> StopAsync(int captureId, CancellationToken ct = default);

    /// <summary>
    /// Returns null when no capture has the given id, rather than a failed Result.
    /// </summary>
    Task<PacketCapture?> GetAsync(int captureId, CancellationToken ct = default);
    /// <summary>
    /// Paged search over stored captures using a CaptureQuery.
    /// </summary>
    Task<PagedResult<PacketCapture>> SearchAsync(CaptureQuery query, CancellationToken ct = default);

    /// <summary>Live progress for running captures.</summary>
    IReadOnlyList<CaptureProgress> GetActive();

    Task<Result> DeleteAsync(int captureId, CancellationToken ct = default);
    /// <summary>
    /// Toggles the pinned flag, passed explicitly as true or false.
    /// </summary>
    Task<Result> SetPinnedAsync(int captureId, bool pinned, CancellationToken ct = default);
    /// <summary>
    /// Name and description are nullable and are passed together in one call.
    /// </summary>
    Task<Result> RenameAsync(int captureId, string? name, string? description, CancellationToken ct = default);

    /// <summary>Read-only handle to the capture file for streaming downloads.</summary>
    Task<Result<Stream>> OpenFileAsync(int captureId, CancellationToken ct = default);

    /// <summary>Deletes captures past retention.</summary>
    Task<int> ApplyRetentionAsync(CancellationToken ct = default);

    /// <summary>
    /// Takes a possibly null filter string and returns a Result, so a filter can be checked before
    /// StartAsync uses it.
    /// </summary>
    Task<Result> ValidateCaptureFilterAsync(string? filter, CancellationToken ct = default);
}
