namespace NetMon.Core.Domain.ValueObjects;

/// <summary>
/// One ARP cache entry.
/// </summary>
public sealed record ArpSnapshot(int? IfIndex, string? IpAddress, string? MacAddress, int EntryType);
