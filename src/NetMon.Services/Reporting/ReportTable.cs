namespace NetMon.Services.Reporting;

/// <summary>
/// The table a report puts together: one title, the column names, one row per
/// entity, and whatever scope applies.
/// </summary>
public sealed class ReportTable
{
    public ReportTable(string title, params string[] columns)
    {
        Title = title;
        Columns = columns;
    }

    public string Title { get; }

    public string[] Columns { get; }

    /// <summary>Rows, each a value per column. Values are printed as passed;
    /// the interesting part is deciding which ones to pass.</summary>
    public List<object[]> Rows { get; } = [];

    /// <summary>
    /// What was actually read, in one phrase. Empty for reports with no
    /// meaningful range.
    /// </summary>
    public string? Scope { get; set; }

    public void Add(params object[] values)
    {
        // A row must carry exactly one value per column, so a short or long row is rejected here
        // rather than shifting cells under the wrong header later.
        if (values.Length != Columns.Length)
        {
            throw new ArgumentException($"Row has {values.Length} values but the table has {Columns.Length} columns.");
        }

        Rows.Add(values);
    }
}
