using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using NetMon.Core.Common;

namespace NetMon.Infrastructure.Data;

/// <summary>
/// Sorting and paging shared by the log-style repositories (monitor log, syslog, traps, flows,
/// alerts, audit). Both run in SQL.
/// </summary>
internal static class LogPaging
{
    /// <summary>
    /// Orders by <paramref name="key"/> and then by <paramref name="id"/> in the same direction,
    /// so rows with equal keys keep one order from page to page.
    /// </summary>
    public static IQueryable<T> Order<T, TKey>(IQueryable<T> query, Expression<Func<T, TKey>> key,
        bool descending, Expression<Func<T, long>> id) =>
        descending
            ? query.OrderByDescending(key).ThenByDescending(id)
            : query.OrderBy(key).ThenBy(id);

    /// <summary>
    /// Counts the matching rows and reads one page of them. A page below 1 is read as page 1 and
    /// a page size below 1 as 1.
    /// </summary>
    public static async Task<PagedResult<T>> PageAsync<T>(IQueryable<T> ordered, PagedRequest request, CancellationToken ct)
    {
        var page = Math.Max(1, request.Page);
        var size = Math.Max(1, request.PageSize);
        var total = await ordered.CountAsync(ct);
        var items = await ordered.Skip((page - 1) * size).Take(size).ToListAsync(ct);
        return new PagedResult<T>(items, total, page, size);
    }

    /// <summary>
    /// The escape character of <see cref="ContainsPattern"/>; it must be passed to ILIKE, which
    /// Npgsql otherwise sends with an empty ESCAPE.
    /// </summary>
    public const string Escape = @"\";

    /// <summary>
    /// A "contains" pattern for ILIKE (case-insensitive), with the wildcard characters of the text
    /// escaped by <see cref="Escape"/>.
    /// </summary>
    public static string ContainsPattern(string text) =>
        "%" + text.Replace(Escape, Escape + Escape).Replace("%", Escape + "%").Replace("_", Escape + "_") + "%";
}
