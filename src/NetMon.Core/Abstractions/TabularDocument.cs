namespace NetMon.Core.Abstractions;

/// <summary>
/// Reporting payload: a titled table of columns and rows.
/// </summary>
public sealed record TabularDocument(
    string Title,
    string? Subtitle,
    IReadOnlyList<string> Columns,
    IReadOnlyList<object?[]> Rows,
    DateTime GeneratedUtc);
