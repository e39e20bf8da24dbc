namespace NetMon.Core.Abstractions;

/// <summary>
/// Renders a <see cref="TabularDocument"/> to a standalone PDF byte buffer. Returns bytes,
/// never opens or writes a file; the caller owns persistence.
/// </summary>
public interface ITabularPdfExporter
{
    /// <summary>
    /// The caller owns persistence of the returned buffer; nothing is written to disk here.
    /// </summary>
    byte[] Render(TabularDocument document);
}
