/*
 * Immutable records that bundle a map's nodes, edges and unmanaged neighbors into one value.
 */
namespace NetMon.Services.Topology;

public sealed record NetworkMap(
    IReadOnlyList<MapNode> Nodes,
    IReadOnlyList<MapEdge> Edges,
    IReadOnlyList<UnmanagedNeighbor> Unmanaged);

/// <summary>
/// Only the reporting device id is required; every other field may be null.
/// </summary>
public sealed record UnmanagedNeighbor(
    int SeenFromDeviceId,
    string? SystemName,
    string? ChassisId,
    string? ManagementAddress,
    string? Platform,
    string? LocalPort,
    string? RemotePort);
