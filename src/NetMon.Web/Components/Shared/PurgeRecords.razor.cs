using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;

namespace NetMon.Web.Components.Shared;

// "Clear old..." for a kind of stored record, such as alerts or scans.
//
// Three jobs:
//   1. Offer a plain-English age, rather than asking for a retention in days or a
//      specific date.
//   2. Count both the removable rows AND the still-open ones, so the button can say
//      exactly what it will and will not do - and so a choice that removes nothing
//      says "nothing" rather than implying it had worked.
//   3. Confirm before deleting, through the same dialog everything else uses.
//
// The data work is all in <see cref="IRecordPurgeService" />; this component holds
// no SQL and wraps nothing around a destructive query.
public class PurgeRecords : ComponentBase
{
    /// <summary>
    /// Each count and purge resolves the service from its own new scope rather than from the
    /// circuit's, so every operation gets fresh scoped services.
    /// </summary>
    [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = default!;
    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private ILogger<PurgeRecords> Logger { get; set; } = default!;

    // What is being cleared, always in the plural.
    [Parameter, EditorRequired] public string Noun { get; set; } = "records";

    /// <summary>
    /// Alerts change the wording here: only closed alerts count as removable, and open ones are
    /// reported as kept.
    /// </summary>
    [Parameter, EditorRequired] public PurgeScope Scope { get; set; }

    // Raised once the rows are gone, so the caller can reload its own page.
    [Parameter] public EventCallback OnPurged { get; set; }

    // One id of our own, so a page holding more than one of these keeps its labels apart
    // without a fight over DOM ids - the same way the form controls do.
    private readonly string _id = Guid.NewGuid().ToString("N")[..8];

    // Where the dropdown starts: 30 days.
    private int _minutes = 30 * 24 * 60;

    private bool _open;
    private bool _busy;
    private bool _counting;

    // Bumped for each count, so only the latest one may set the preview.
    private int _countVersion;

    // Null means the count is not known yet - which renders as "..." rather than as 0,
    // and keeps the purge button off until there is a real number to base it on.
    private PurgePreview? _preview;

    // Longest age first, down to an hour; removing everything is the last option.
    private static readonly (int Minutes, string Label)[] Choices = new[]
    {
        (90 * 24 * 60, "90 days"),
        (30 * 24 * 60, "30 days"),
        (14 * 24 * 60, "14 days"),
        (7 * 24 * 60, "7 days"),
        (24 * 60, "1 day"),
        (6 * 60, "6 hours"),
        (60, "1 hour"),
        (0, "Everything - remove them all"),
    };

    /// <summary>
    /// The opening button shows only under the SettingsEdit policy, but the dialog itself renders
    /// regardless and is shown only while _open is set.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<AuthorizeView>(0);
        __builder.AddComponentParameter(1, "Policy", "SettingsEdit");
        __builder.AddAttribute(2, "ChildContent", (RenderFragment<AuthenticationState>)(context => __builder2 =>
        {
            __builder2.OpenElement(3, "button");
            __builder2.AddAttribute(4, "type", "button");
            __builder2.AddAttribute(5, "class", "nm-btn nm-btn-sm nm-btn-danger");
            __builder2.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAsync));
            __builder2.AddMarkupContent(7, "\n        Clear old records\n    ");
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(8, "\n\n");

        __builder.OpenComponent<Modal>(9);
        __builder.AddComponentParameter(10, "Visible", _open);
        __builder.AddComponentParameter(11, "Title", "Clear old " + Noun + "?");
        __builder.AddComponentParameter(12, "OnClose", EventCallback.Factory.Create(this, Close));
        __builder.AddAttribute(13, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(14, "p");
            __builder2.AddMarkupContent(15, "\n        This permanently removes ");
            __builder2.AddContent(16, Noun);
            __builder2.AddMarkupContent(17, " older than the age you choose. It cannot be undone.\n    ");
            __builder2.CloseElement();

            if (Scope == PurgeScope.Alerts)
            {
                __builder2.AddMarkupContent(18, "<p class=\"nm-small nm-muted\">\n            Only alerts that have been resolved or closed are removed. An alert that is still\n            open is a live problem and is always kept.\n        </p>");
            }

            __builder2.OpenElement(19, "div");
            __builder2.AddAttribute(20, "class", "nm-field");

            __builder2.OpenElement(21, "label");
            __builder2.AddAttribute(22, "class", "nm-label");
            __builder2.AddAttribute(23, "for", "purge-age-" + _id);
            __builder2.AddContent(24, "Remove records older than");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(25, "\n        ");

            __builder2.OpenElement(26, "select");
            __builder2.AddAttribute(27, "id", "purge-age-" + _id);
            __builder2.AddAttribute(28, "class", "nm-input");
            __builder2.AddAttribute(29, "value", _minutes);
            __builder2.AddAttribute(30, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnAgeChangedAsync));
            foreach (var choice in Choices)
            {
                __builder2.OpenElement(31, "option");
                __builder2.AddAttribute(32, "value", choice.Minutes.ToString(CultureInfo.InvariantCulture));
                __builder2.AddContent(33, choice.Label);
                __builder2.CloseElement();
            }
            __builder2.CloseElement();

            __builder2.CloseElement();
            __builder2.AddMarkupContent(34, "\n\n    ");

            __builder2.OpenElement(35, "div");
            __builder2.AddAttribute(36, "class", "nm-alert " + PreviewClass);
            __builder2.AddAttribute(37, "role", "status");
            // The order of checks matters: counting first, then no preview (a failure), then an
            // empty store, then nothing old enough, then the real count.
            if (_counting)
            {
                __builder2.AddMarkupContent(38, "<span>Counting…</span>");
            }
            else if (_preview is not PurgePreview preview)
            {
                __builder2.OpenElement(39, "span");
                __builder2.AddContent(40, "The number of ");
                __builder2.AddContent(41, Noun);
                __builder2.AddContent(42, " could not be counted.");
                __builder2.CloseElement();
            }
            else if (preview.Total == 0)
            {
                __builder2.OpenElement(43, "span");
                __builder2.AddContent(44, "There are no ");
                __builder2.AddContent(45, Noun);
                __builder2.AddContent(46, " held at all.");
                __builder2.CloseElement();
            }
            else if (preview.Matching == 0)
            {
                __builder2.OpenElement(47, "span");
                __builder2.AddMarkupContent(48, "<strong>Nothing would be removed.</strong>\n                None of the ");
                __builder2.AddContent(49, Invariant(preview.Total));
                __builder2.AddContent(50, " ");
                __builder2.AddContent(51, Noun);
                __builder2.AddMarkupContent(52, " held\n                ");
                __builder2.AddContent(53, Scope == PurgeScope.Alerts ? "are closed and older than that" : "are older than that");
                __builder2.AddMarkupContent(54, ".\n");
                // Open rows that are kept are named only when there are any, with "is" or "are" to
                // match the number.
                if (preview.Protected > 0)
                {
                    __builder2.AddContent(55, Invariant(preview.Protected));
                    __builder2.AddMarkupContent(56, " of them\n                        ");
                    __builder2.AddContent(57, preview.Protected == 1 ? "is" : "are");
                    __builder2.AddMarkupContent(58, " still open and will always be kept.\n                    ");
                }
                __builder2.AddMarkupContent(59, "                Choose a shorter age to remove more.\n            ");
                __builder2.CloseElement();
            }
            else
            {
                __builder2.OpenElement(60, "span");
                __builder2.OpenElement(61, "strong");
                __builder2.AddContent(62, Invariant(preview.Matching));
                __builder2.AddContent(63, " of ");
                __builder2.AddContent(64, Invariant(preview.Total));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(65, "\n                ");
                __builder2.AddContent(66, Noun);
                __builder2.AddMarkupContent(67, " would be removed.\n");
                if (preview.Protected > 0)
                {
                    __builder2.AddContent(68, Invariant(preview.Protected));
                    __builder2.AddMarkupContent(69, "\n                        ");
                    __builder2.AddContent(70, preview.Protected == 1 ? "is" : "are");
                    __builder2.AddMarkupContent(71, " still open and will be kept.\n                    ");
                }
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.AddMarkupContent(72, "\n\n    ");

            __builder2.OpenElement(73, "div");
            __builder2.AddAttribute(74, "class", "nm-modal-foot");
            __builder2.AddMarkupContent(75, "<span class=\"nm-spacer\"></span>\n        ");

            __builder2.OpenElement(76, "button");
            __builder2.AddAttribute(77, "type", "button");
            __builder2.AddAttribute(78, "class", "nm-btn");
            __builder2.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            __builder2.AddContent(80, "Cancel");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(81, "\n        ");

            __builder2.OpenElement(82, "button");
            __builder2.AddAttribute(83, "type", "button");
            __builder2.AddAttribute(84, "class", "nm-btn nm-btn-danger");
            __builder2.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PurgeAsync));
            // The button stays off until a count shows at least one removable row, so it never
            // acts on unknown numbers.
            __builder2.AddAttribute(86, "disabled", CannotPurge);
            __builder2.AddContent(87, _busy ? "Clearing" : "Clear them");
            __builder2.CloseElement();

            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// An age of zero minutes is the "Everything" choice and gives TimeSpan.Zero.
    /// </summary>
    private TimeSpan Age => TimeSpan.FromMinutes(_minutes);

    // There is nothing to do: the count is still running, or it failed, or there is nothing
    // old enough in the first place. Gating the button on the count means it can never be
    // pressed while the numbers it is acting on are still unknown.
    private bool CannotPurge => _busy || _counting || _preview is not { Matching: > 0 };

    // "Danger" only when something is about to go for good. A count that came back empty or
    // could not come back at all is informational, not a warning.
    private string PreviewClass => _preview is { Matching: > 0 }
        ? _minutes == 0 ? "danger" : "warning"
        : "info";

    private void Close() => _open = false;

    private async Task OpenAsync()
    {
        _open = true;
        await RefreshPreviewAsync();
    }

    private async Task OnAgeChangedAsync(ChangeEventArgs args)
    {
        // A value that does not parse resets to the 30-day default rather than keeping the last
        // choice.
        _minutes = int.TryParse(args.Value?.ToString(), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int minutes) ? minutes : 30 * 24 * 60;

        await RefreshPreviewAsync();
    }

    /// <summary>
    /// The preview is cleared and a render is forced before the count, so an old figure is never
    /// shown against a newly chosen age.
    /// </summary>
    private async Task RefreshPreviewAsync()
    {
        int version = ++_countVersion;
        _counting = true;
        _preview = null;
        StateHasChanged();

        try
        {
            await using var scope = ScopeFactory.CreateAsyncScope();
            var purge = scope.ServiceProvider.GetRequiredService<IRecordPurgeService>();
            var preview = await purge.CountAsync(Scope, Age);
            if (version == _countVersion) _preview = preview;
        }
        catch (Exception error)
        {
            Logger.LogError(error, "Could not count {Scope} records to clear.", Scope);
            if (version == _countVersion) _preview = null;
        }
        finally
        {
            if (version == _countVersion) _counting = false;
        }
    }

    private async Task PurgeAsync()
    {
        // _busy disables the button for the whole call, so a second click cannot start another
        // purge.
        _busy = true;

        try
        {
            await using var scope = ScopeFactory.CreateAsyncScope();
            var purge = scope.ServiceProvider.GetRequiredService<IRecordPurgeService>();

            Result<int> result = await purge.PurgeAsync(Scope, Age);
            // A failure keeps the dialog open with its preview so the user can try again; the
            // toast shows the service's message or a default.
            if (result.IsFailure)
            {
                Toast.Error(result.Error ?? "The records could not be cleared.");
                return;
            }

            // The dialog closes before OnPurged runs, so the caller's reload does not take place
            // under an open dialog.
            _open = false;
            Toast.Success(result.Value == 0
                ? $"There were no {Noun} that old to remove."
                : $"{Invariant(result.Value)} {Noun} were removed.");

            // Called only after a successful purge, including one that removed zero rows.
            await OnPurged.InvokeAsync();
        }
        catch (Exception error)
        {
            Logger.LogError(error, "Could not clear {Scope}.", Scope);
            Toast.Error(error.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    private static string Invariant(int value)
        => value.ToString("N0", CultureInfo.InvariantCulture);
}
