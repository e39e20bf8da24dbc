namespace NetMon.Core.Abstractions;

/// <summary>
/// How a CLI line differs between two backups of the same device.
/// </summary>
public enum ConfigDiffKind
{
    /// <summary>
    /// Explicit values keep each kind stable if it is persisted or compared as a number.
    /// </summary>
    Unchanged = 0,
    Added = 1,
    Removed = 2,
}

public sealed record ConfigDiffLine(ConfigDiffKind Kind, int? LeftLineNumber, int? RightLineNumber, string Text);

/// <summary>
/// Record equality compares Content by array reference, not by its bytes.
/// </summary>
public sealed record ReportOutput(string FileName, string ContentType, byte[] Content, int RowCount);
