/*
 * Immutable records that summarise a packet capture: totals and timestamps are set at
 * construction, while duration, average size and throughput are computed from them on every read.
 * Per-protocol, per-host, conversation, port, finding and note lists default to empty arrays.
 */
namespace NetMon.Core.Domain.ValueObjects;

public sealed record CaptureAnalysis
{
    public long PacketCount { get; init; }

    public long TotalBytes { get; init; }

    public DateTime? FirstPacketUtc { get; init; }

    public DateTime? LastPacketUtc { get; init; }

    /// <summary>
    /// Null unless both timestamps are set.
    /// </summary>
    public TimeSpan? Duration => FirstPacketUtc is not null && LastPacketUtc is not null
        ? LastPacketUtc.Value - FirstPacketUtc.Value
        : null;

    /// <summary>
    /// Rounded to one decimal place, so 1500 bytes over 4 packets gives 375.0; with zero packets it
    /// returns 0 instead of dividing.
    /// </summary>
    public double AveragePacketSize => PacketCount == 0 ? 0 : Math.Round((double)TotalBytes / PacketCount, 1);

    public double AverageBitsPerSecond
    {
        get
        {
            var seconds = Duration?.TotalSeconds ?? 0;
            // Bytes times 8 over seconds, rounded to whole bits, so 1000 bytes over 2 seconds
            // gives 4000; a missing or non-positive duration yields 0.
            return seconds <= 0 ? 0 : Math.Round(TotalBytes * 8d / seconds, 0);
        }
    }

    public IReadOnlyList<ProtocolBreakdown> Protocols { get; init; } = Array.Empty<ProtocolBreakdown>();

    public IReadOnlyList<CaptureTalker> TopTalkers { get; init; } = Array.Empty<CaptureTalker>();

    public IReadOnlyList<CaptureConversation> Conversations { get; init; } = Array.Empty<CaptureConversation>();

    public IReadOnlyList<CaptureServicePort> TopPorts { get; init; } = Array.Empty<CaptureServicePort>();

    public IReadOnlyList<ExpertFinding> ExpertFindings { get; init; } = Array.Empty<ExpertFinding>();

    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

public sealed record ProtocolBreakdown(
    string Protocol,
    long Packets,
    long Bytes,
    double PercentPackets,
    double PercentBytes);

public sealed record CaptureTalker(
    string Address,
    string? Hostname,
    long PacketsSent,
    long PacketsReceived,
    long BytesSent,
    long BytesReceived)
{
    /// <summary>
    /// Both totals add the sent and received directions.
    /// </summary>
    public long TotalPackets => PacketsSent + PacketsReceived;
    public long TotalBytes => BytesSent + BytesReceived;
}

public sealed record CaptureConversation(
    string SourceAddress,
    string DestinationAddress,
    int? SourcePort,
    int? DestinationPort,
    string Protocol,
    long Packets,
    long Bytes,
    double DurationSeconds)
{
    /// <summary>
    /// Returns 0 for a zero or negative duration; otherwise bytes times 8 over seconds, rounded to
    /// a whole number.
    /// </summary>
    public double BitsPerSecond => DurationSeconds <= 0 ? 0 : Math.Round(Bytes * 8d / DurationSeconds, 0);
}
