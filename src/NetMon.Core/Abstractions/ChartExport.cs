namespace NetMon.Core.Abstractions;

/// <summary>
/// Downloadable chart artifact.
/// </summary>
public sealed record ChartExport(
    string FileName,
    string ContentType,
    byte[] Content);
