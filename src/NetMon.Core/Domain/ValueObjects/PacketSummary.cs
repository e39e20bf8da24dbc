/*
 * Immutable records for one packet: a one-row summary and a detail view, each carrying the packet
 * Number.
 */
namespace NetMon.Core.Domain.ValueObjects;

/// <summary>
/// TimestampUtc may be null, while RelativeTimeSeconds is a non-nullable double.
/// </summary>
public sealed record PacketSummary(
    long Number,
    double RelativeTimeSeconds,
    DateTime? TimestampUtc,
    string Source,
    string Destination,
    string Protocol,
    int Length,
    string Info);

public sealed record PacketDetail(
    long Number,
    string ProtocolTreeText,
    string HexDump,
    IReadOnlyList<string> Layers);
