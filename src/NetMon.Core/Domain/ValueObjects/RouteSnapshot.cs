namespace NetMon.Core.Domain.ValueObjects;

/// <summary>
/// One route table entry. Destination is the network portion only (no prefix in string).
/// </summary>
public sealed record RouteSnapshot(
    string? Destination,
    int PrefixLength,
    string? NextHop,
    int? IfIndex,
    string? Protocol,
    int? Metric,
    string? RoutingTable);
