namespace NetMon.Core.Common;

/// <summary>
/// Paging, free-text search and sorting shared by the list queries. Page is 1-based.
/// </summary>
public class PagedRequest
{
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 50;
    public string? Search { get; set; }
    public string? SortBy { get; set; }
    public bool SortDescending { get; set; }
}

/// <summary>One page of a query's rows together with the total count of matching rows.</summary>
public sealed class PagedResult<T>
{
    public PagedResult(IReadOnlyList<T> items, int totalCount, int page, int pageSize)
    {
        Items = items;
        TotalCount = totalCount;
        Page = page;
        PageSize = pageSize;
    }

    public IReadOnlyList<T> Items { get; }
    public int TotalCount { get; }
    public int Page { get; }
    public int PageSize { get; }

    /// <summary>True while rows remain after this page.</summary>
    public bool HasNext => (long)Page * PageSize < TotalCount;
}
