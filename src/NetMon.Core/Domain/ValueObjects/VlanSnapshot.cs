namespace NetMon.Core.Domain.ValueObjects;

/// <summary>
/// Dot1q VLAN row.
/// </summary>
public sealed record VlanSnapshot(
    int VlanId,
    string? Name,
    int Status,
    string? TaggedPorts,
    string? UntaggedPorts);
