namespace NetMon.Core.Abstractions;

/// <summary>One row of a per-group traffic aggregation.</summary>
public sealed record FlowAggregate(
    string Key,
    string? SecondaryKey,
    long Bytes,
    long Packets,
    int Flows,
    double Percent);
