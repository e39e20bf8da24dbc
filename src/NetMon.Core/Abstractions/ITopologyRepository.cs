using NetMon.Core.Domain.Entities;

namespace NetMon.Core.Abstractions;

/// <summary>Persistence for the unified topology model and map node positions.</summary>
public interface ITopologyRepository
{
    /// <summary>
    /// With activeOnly, links cleared by DeactivateStaleAsync are left out.
    /// </summary>
    Task<IReadOnlyList<TopologyLink>> ListAsync(bool activeOnly = true, CancellationToken ct = default);
    /// <summary>
    /// Returns the links in which the given device takes part.
    /// </summary>
    Task<IReadOnlyList<TopologyLink>> ListByDeviceAsync(int deviceId, CancellationToken ct = default);

    /// <summary>Upserts discovered neighbor links for the given local device.</summary>
    Task UpsertLinksAsync(int localDeviceId, IReadOnlyList<TopologyLink> links, DateTime seenUtc, CancellationToken ct = default);

    /// <summary>Loads a link by id.</summary>
    Task<TopologyLink?> GetLinkAsync(int linkId, CancellationToken ct = default);

    /// <summary>Persists a new custom/manual link.</summary>
    Task AddLinkAsync(TopologyLink link, CancellationToken ct = default);

    /// <summary>SaveChanges for a link already returned by <see cref="GetLinkAsync"/> whose
    /// editable fields the caller mutated in place.</summary>
    Task UpdateLinkAsync(CancellationToken ct = default);

    /// <summary>Permanently deletes a link row. False when the id doesn't exist.</summary>
    Task<bool> DeleteLinkAsync(int linkId, CancellationToken ct = default);

    /// <summary>Clears IsActive on links not seen since the cutoff.</summary>
    Task<int> DeactivateStaleAsync(DateTime olderThanUtc, CancellationToken ct = default);

    /// <summary>
    /// Positions are kept separately per layout name, so each layout has its own arrangement.
    /// </summary>
    Task<IReadOnlyList<MapNodePosition>> ListPositionsAsync(string layout, CancellationToken ct = default);
    /// <summary>
    /// Stores node positions under the given layout name.
    /// </summary>
    Task SavePositionsAsync(string layout, IReadOnlyList<MapNodePosition> positions, CancellationToken ct = default);
}
