using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace NetMon.Web.Components.Shared;

// A data table with sorting and paging. Only the rows of the current page are rendered,
// and pressing the same column button twice reverses the order.
//
// The caller owns the data: on every change of page, size or sort it needs only
// re-read the page of rows from the database.
public class PagedTable<TItem> : ComponentBase
{
    // Hard ceiling on how many rows can be asked for at once, even through the page
    // size URL, so a hand-edited link cannot pull an unbounded number of rows.
    private const int MaxRowsPerPage = 500;

    /// <summary>
    /// Cards replace the table only when a card template was given; with Cards set but no Card the
    /// table is still drawn, so the flag alone never leaves the page blank.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (ShowingCards)
        {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "nm-grid-cards");

            foreach (TItem card in Rows)
        {
                __builder.AddContent(2, Card(card));
            }
        

        __builder.CloseElement();
        }
        else
        {
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "nm-table-wrap");

        __builder.OpenElement(5, "table");
        // Concatenating null adds nothing, so a non-compact table carries "nm-table " with only a
        // trailing space.
        __builder.AddAttribute(6, "class", "nm-table " + ((Compact) ? "nm-table-compact" : null));
        __builder.OpenElement(7, "thead");

        __builder.OpenElement(8, "tr");
        __builder.AddContent(9, Header);

        __builder.CloseElement();

        __builder.CloseElement();
        __builder.AddMarkupContent(10, "\n            ");

        __builder.OpenElement(11, "tbody");
            // Without a row template the body stays empty while the header, pager and empty
            // message still render.
            if (Row is not null)
        {
                foreach (TItem item in Rows)
        {
                __builder.AddContent(12, Row(item));
            }
        }
        

        __builder.CloseElement();

        __builder.CloseElement();


        __builder.CloseElement();
        }

        // The empty message sits outside both branches, so it shows under an empty table or an
        // empty card grid alike.
        if (Rows.Count == 0)
        {
        __builder.OpenComponent<EmptyState>(13);
        __builder.AddComponentParameter(14, "Title", string.IsNullOrWhiteSpace(Empty) ? "Nothing to show" : Empty);
        __builder.CloseComponent();
        }

        // EffectiveTotal falls back to the row count, so the pager is hidden only when there is no
        // total and no rows on this page.
        if (EffectiveTotal > 0)
        {
        __builder.OpenElement(15, "div");
        __builder.AddAttribute(16, "class", "nm-pager");

        __builder.OpenElement(17, "span");
        __builder.AddContent(18, RangeText);

        __builder.CloseElement();

            // The size picker appears only when a caller listens for size changes; otherwise a
            // pick could not take effect.
            if (OnPageSizeChanged.HasDelegate)
        {
        __builder.OpenElement(19, "label");
        __builder.AddAttribute(20, "class", "nm-pager-size");
        __builder.AddMarkupContent(21, "<span class=\"nm-small nm-muted nm-nowrap\">Rows</span>\n                ");

        __builder.OpenElement(22, "select");
        __builder.AddAttribute(23, "class", "nm-input nm-input-sm");
        __builder.AddAttribute(24, "aria-label", "Rows per page");
        // The select shows the clamped size, not the raw parameter, so a size of 0 reads as 50 and
        // 900 reads as 500.
        __builder.AddAttribute(25, "value", SafePageSize);
        __builder.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSizeSelectedAsync));
                // The listed options always include the size in use, so the select value always
                // matches one of them.
                foreach (int option in EffectiveSizeOptions)
        {
                __builder.OpenElement(27, "option");
                __builder.AddAttribute(28, "value", option);
                __builder.AddContent(29, Invariant(option));
                __builder.CloseElement();
            }
        

        __builder.CloseElement();

        __builder.CloseElement();
            }
        __builder.AddMarkupContent(30, "<span class=\"nm-spacer\"></span>\n        ");

        __builder.OpenElement(31, "span");
        __builder.AddAttribute(32, "class", "nm-small nm-muted nm-nowrap");
        __builder.AddContent(33, "Page ");
        __builder.AddContent(34, Invariant(CurrentPage));
        __builder.AddContent(35, " of ");
        __builder.AddContent(36, Invariant(TotalPages));
        __builder.CloseElement();
        __builder.AddMarkupContent(37, "\n        ");

        __builder.OpenElement(38, "span");
        __builder.AddAttribute(39, "class", "nm-btn-group");

        __builder.OpenElement(40, "button");
        __builder.AddAttribute(41, "type", "button");
        __builder.AddAttribute(42, "class", "nm-btn nm-btn-sm");
        __builder.AddAttribute(43, "title", "First page");
        // First and Previous share one disabled rule, as do Next and Last, so each pair turns off
        // together at the edge.
        __builder.AddAttribute(44, "disabled", IsFirstPage);
        __builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToAsync(1)));
        __builder.AddContent(46, "First");
        __builder.CloseElement();
        __builder.AddMarkupContent(47, "\n            ");

        __builder.OpenElement(48, "button");
        __builder.AddAttribute(49, "type", "button");
        __builder.AddAttribute(50, "class", "nm-btn nm-btn-sm");
        __builder.AddAttribute(51, "title", "Previous page");
        __builder.AddAttribute(52, "disabled", IsFirstPage);
        __builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToAsync(CurrentPage - 1)));
        __builder.AddContent(54, "Previous");
        __builder.CloseElement();
        __builder.AddMarkupContent(55, "\n            ");

        __builder.OpenElement(56, "button");
        __builder.AddAttribute(57, "type", "button");
        __builder.AddAttribute(58, "class", "nm-btn nm-btn-sm");
        __builder.AddAttribute(59, "title", "Next page");
        __builder.AddAttribute(60, "disabled", IsLastPage);
        __builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToAsync(CurrentPage + 1)));
        __builder.AddContent(62, "Next");
        __builder.CloseElement();
        __builder.AddMarkupContent(63, "\n            ");

        __builder.OpenElement(64, "button");
        __builder.AddAttribute(65, "type", "button");
        __builder.AddAttribute(66, "class", "nm-btn nm-btn-sm");
        __builder.AddAttribute(67, "title", "Last page");
        __builder.AddAttribute(68, "disabled", IsLastPage);
        __builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToAsync(TotalPages)));
        __builder.AddContent(70, "Last");
        __builder.CloseElement();

        __builder.CloseElement();

        __builder.CloseElement();
        }
    }

    /// <summary>Total rows across every page - drives the pager.</summary>
    [Parameter]
    public int TotalCount { get; set; }

    /// <summary>The rows on the current page. The caller reads exactly this page from the database.</summary>
    [Parameter]
    public IReadOnlyList<TItem> Items { get; set; } = Array.Empty<TItem>();

    /// <summary>The <c><th></c> cells.</summary>
    [Parameter]
    public RenderFragment? Header { get; set; }

    /// <summary>One <c><tr></c> per row, given that row.</summary>
    [Parameter]
    public RenderFragment<TItem>? Row { get; set; }

    /// <summary>One card per row - the mobile-first alternative to <see cref="Row"/>.</summary>
    [Parameter]
    public RenderFragment<TItem>? Card { get; set; }

    /// <summary>Render <see cref="Card"/> instead of <see cref="Row"/>.</summary>
    [Parameter]
    public bool Cards { get; set; }
    /// <summary>
    /// Page is one-based; values below 1 or beyond the last page are clamped before use and never
    /// rejected.
    /// </summary>
    [Parameter] public int Page { get; set; } = 1;
    /// <summary>
    /// Any value is accepted here; SafePageSize alone decides the rows per page the pager reckons
    /// with.
    /// </summary>
    [Parameter] public int PageSize { get; set; } = 50;

    // The sizes a user may pick; none goes beyond the ceiling of rows per page.
    [Parameter]
    public IReadOnlyList<int> PageSizeOptions { get; set; } = [25, 50, 100, 200, 500];

    /// <summary>
    /// Raised when the page is changed by the pager. The caller reads the new page and
    /// writes <see cref="Page"/> back.
    /// </summary>
    [Parameter]
    public EventCallback<int> OnPageChanged { get; set; }

    /// <summary>Raised when the rows per page is changed.</summary>
    [Parameter]
    public EventCallback<int> OnPageSizeChanged { get; set; }

    /// <summary>
    /// Raised when a sortable column header is clicked. The caller re-reads the page in
    /// that order; this component keeps its own arrow indicator in step.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnSortChanged { get; set; }

    /// <summary>Message when there are no rows at all.</summary>
    [Parameter]
    public string? Empty { get; set; }

    /// <summary>Tighter rows, for a busy device page.</summary>
    [Parameter]
    public bool Compact { get; set; }

    /// <summary>The column the rows are currently sorted by, as the caller asked.</summary>
    public string? SortColumn { get; private set; }

    /// <summary>Whether the current sort is descending - drives the column arrow only.</summary>
    public bool SortDescending { get; private set; }

    /// <summary>
    /// A caller that sets Items to null is treated as having no rows rather than failing during
    /// rendering.
    /// </summary>
    private IReadOnlyList<TItem> Rows => Items ?? Array.Empty<TItem>();

    private bool ShowingCards => Cards && Card is not null;

    // The size in use. A size of zero or less falls back to 50; any other value is held
    // to the same ceiling a picked size would be.
    private int SafePageSize => PageSize <= 0 ? 50 : Math.Min(PageSize, MaxRowsPerPage);

    // The rows on the page stand in for the total when the caller supplied none.
    private int EffectiveTotal => TotalCount <= 0 ? Rows.Count : TotalCount;

    /// <summary>
    /// Never below 1, so "Page 1 of 1" shows even with no rows. For example, 1,201 rows at 50 per
    /// page give ceil(24.02) = 25 pages.
    /// </summary>
    private int TotalPages => EffectiveTotal <= 0
        ? 1
        : (int)Math.Ceiling((double)EffectiveTotal / SafePageSize);

    /// <summary>
    /// Clamped to the real page count, so a stale Page of 40 after a filter leaves 3 pages shows as
    /// page 3.
    /// </summary>
    private int CurrentPage => Math.Clamp(Page < 1 ? 1 : Page, 1, TotalPages);

    private bool IsFirstPage => CurrentPage <= 1;

    private bool IsLastPage => CurrentPage >= TotalPages;

    /// <summary>
    /// With page 3 of 50 rows and 120 in total this reads "101 to 120 of 120"; the end is capped at
    /// the total.
    /// </summary>
    private string RangeText => EffectiveTotal == 0
        ? "No rows"
        : $"{Invariant((CurrentPage - 1) * SafePageSize + 1)} to {Invariant(Math.Min(CurrentPage * SafePageSize, EffectiveTotal))} of {Invariant(EffectiveTotal)}";

    /// <summary>
    /// Sorts by the given column; asking for the same column again reverses the order.
    /// The caller re-reads the page in that order.
    /// </summary>
    public async Task SortAsync(string column)
    {
        // A blank column name is ignored, and neither the sort state nor the caller changes.
        if (string.IsNullOrWhiteSpace(column)) return;

        // Columns match without regard to case, so "Name" then "name" counts as a second click and
        // flips the order.
        if (string.Equals(SortColumn, column, StringComparison.OrdinalIgnoreCase))
        {
            SortDescending = !SortDescending;
        }
        else
        {
            SortColumn = column;
            SortDescending = false;
        }

        // The raw column text is passed on, not SortColumn, so after a case-only match the caller
        // gets the new spelling.
        await OnSortChanged.InvokeAsync(column);
    }

    // The configured options plus the size actually in use, so the control never lies about
    // how many rows are on the page (e.g. after a hand-edited link or stale settings).
    private IReadOnlyList<int> EffectiveSizeOptions => PageSizeOptions.Contains(SafePageSize)
        ? PageSizeOptions
        : PageSizeOptions.Append(SafePageSize).OrderBy(size => size).ToArray();

    private async Task OnSizeSelectedAsync(ChangeEventArgs args)
    {
        // A value that does not parse as an integer is dropped silently and the size stays as it
        // is.
        if (!int.TryParse(args.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int size))
        {
            return;
        }

        // Clamped to 1 through 500 before the caller sees it, so a hand-edited option cannot ask
        // for more.
        size = Math.Clamp(size, 1, MaxRowsPerPage);
        // Choosing the size already in use raises nothing, so the caller does not reload for no
        // change.
        if (size == SafePageSize) return;

        await OnPageSizeChanged.InvokeAsync(size);
    }

    private async Task GoToAsync(int page)
    {
        // Out-of-range targets are pulled into range, and a target equal to the current page
        // raises nothing.
        int target = Math.Clamp(page, 1, TotalPages);
        if (target == CurrentPage) return;

        await OnPageChanged.InvokeAsync(target);
    }

    /// <summary>
    /// Digits are grouped with commas whatever the server culture, so 12345 prints as "12,345".
    /// </summary>
    private static string Invariant(int value) => value.ToString("N0", CultureInfo.InvariantCulture);
}
