namespace NetMon.Core.Abstractions;

public sealed record ConfigDiffLine(ConfigDiffKind Kind, int? LeftLineNumber, int? RightLineNumber, string Text);

/// <summary>
/// Record equality compares Content by array reference, not by its bytes.
/// </summary>
public sealed record ReportOutput(string FileName, string ContentType, byte[] Content, int RowCount);
