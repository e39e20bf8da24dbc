/*
 * Packet capture persistence on IRepository<PacketCapture>, with paged search, active and expired
 * listings, and total disk usage.
 */
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;

namespace NetMon.Core.Abstractions;

public interface IPacketCaptureRepository : IRepository<PacketCapture>
{
    Task<PagedResult<PacketCapture>> SearchAsync(CaptureQuery query, CancellationToken ct = default);
    Task<IReadOnlyList<PacketCapture>> ListActiveAsync(CancellationToken ct = default);

    /// <summary>Captures past the retention cutoff.</summary>
    Task<IReadOnlyList<PacketCapture>> ListExpiredAsync(DateTime olderThanUtc, CancellationToken ct = default);

    /// <summary>
    /// Returns a long, since summed capture file sizes can exceed the int range.
    /// </summary>
    Task<long> TotalBytesOnDiskAsync(CancellationToken ct = default);
}
