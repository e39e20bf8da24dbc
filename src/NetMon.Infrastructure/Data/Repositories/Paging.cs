using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using NetMon.Core.Common;

namespace NetMon.Infrastructure.Data;

/// <summary>
/// Sorting, paging and "contains" search shared by the repositories' searches, all run in SQL. The
/// log-style repositories (monitor log, syslog, traps, flows, alerts, audit) sort by a fixed set
/// of columns (<see cref="OrderByColumn"/>), the device, interface, packet capture and config
/// backup lists by any mapped property (<see cref="SortByProperty"/>).
/// </summary>
internal static class Paging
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
    /// Orders as <see cref="Order"/> does by the one of <paramref name="columns"/> (property names)
    /// that SortBy names, compared lower-cased, in the requested direction; when it names none,
    /// by <paramref name="fallback"/> descending (newest first).
    /// </summary>
    public static IQueryable<T> OrderByColumn<T>(IQueryable<T> rows, PagedRequest request, string[] columns,
        string fallback, Expression<Func<T, long>> id) where T : class
    {
        var sortBy = request.SortBy?.ToLowerInvariant();
        var column = columns.FirstOrDefault(c => c.ToLowerInvariant() == sortBy);
        return column is null
            ? Order(rows, r => EF.Property<object>(r, fallback), true, id)
            : Order(rows, r => EF.Property<object>(r, column), request.SortDescending, id);
    }

    /// <summary>
    /// Orders by the mapped property of <typeparamref name="T"/> that SortBy names (any case,
    /// surrounding spaces ignored), in the requested direction with empty values last either way,
    /// then by <paramref name="id"/> ascending (descending with <paramref name="idDescending"/>) so
    /// pages do not overlap. Null when SortBy names no mapped property, for the caller's default.
    /// </summary>
    public static IQueryable<T>? SortByProperty<T, TId>(IQueryable<T> rows, PagedRequest request, IModel model,
        Expression<Func<T, TId>> id, bool idDescending = false) where T : class
    {
        var property = model.FindEntityType(typeof(T))!.GetProperties()
            .FirstOrDefault(p => string.Equals(p.Name, request.SortBy?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (property is null) return null;

        var name = property.Name;
        IOrderedQueryable<T> ordered;
        if (property.IsNullable)
        {
            var nullsLast = rows.OrderBy(r => EF.Property<object>(r, name) == null);
            ordered = request.SortDescending
                ? nullsLast.ThenByDescending(r => EF.Property<object>(r, name))
                : nullsLast.ThenBy(r => EF.Property<object>(r, name));
        }
        else
        {
            ordered = request.SortDescending
                ? rows.OrderByDescending(r => EF.Property<object>(r, name))
                : rows.OrderBy(r => EF.Property<object>(r, name));
        }

        return idDescending ? ordered.ThenByDescending(id) : ordered.ThenBy(id);
    }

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
