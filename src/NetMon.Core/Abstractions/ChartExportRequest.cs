using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// What the UI hands over to produce a printable report: its own already-built
/// chart render, the suggested page setup, optional explicit dimensions,
/// and the time window being reported on.
/// </summary>
public sealed record ChartExportRequest
{
    /// <summary>
    /// Format is the only member an object initializer must set. Every other property may be left
    /// null, so whatever consumes the request must handle each absence.
    /// </summary>
    public required ChartExportFormat Format { get; init; }

    public byte[]? RenderedImage { get; init; }

    public string? Svg { get; init; }

    public int? WidthPx { get; init; }

    public int? HeightPx { get; init; }

    public DateTime? FromUtc { get; init; }

    public DateTime? ToUtc { get; init; }

    public PaperSize? PaperSize { get; init; }

    public PageOrientation? Orientation { get; init; }

    public string? Note { get; init; }

    public string? RequestedBy { get; init; }
}
