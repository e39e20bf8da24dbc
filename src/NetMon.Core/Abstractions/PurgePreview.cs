namespace NetMon.Core.Abstractions;

/// <summary>Counts a pending purge would delete, without changing anything.</summary>
/// <param name="Matching">Rows that fall inside the retention window — what a purge would remove.</param>
/// <param name="Total">All rows of the type in the table.</param>
/// <param name="Protected">Of the matching rows, how many are protected from the purge.</param>
public readonly record struct PurgePreview(int Matching, int Total, int Protected);
