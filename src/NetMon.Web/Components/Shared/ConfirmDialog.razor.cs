#pragma warning disable 1591
namespace NetMon.Web.Components.Shared
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.Extensions.Logging;
    using Microsoft.JSInterop;
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// A consistent replacement for the browser's <c>window.confirm()</c> popup.
    ///
    /// Renders a NetMon-styled modal over a dim backdrop, moves keyboard focus onto the dialog container
    /// when it opens, closes on Escape, and exposes explicit Confirm / Cancel <see cref="EventCallback"/>
    /// handlers so the calling page decides what happens next (delete, sign out, etc.).
    /// Cancel sits first in the button row, and no button carries initial focus, so a stray
    /// Enter never triggers the destructive action.
    ///
    /// Place one instance on the page (or in a shared ancestor) and toggle <see cref="Visible"/>:
    /// the component renders nothing while hidden. A parent-supplied <see cref="ChildContent"/> is shown
    /// under the message, above the Cancel / Confirm row, so richer prompts (e.g. which records will be removed)
    /// can still use the shared chrome.
    /// </summary>
    public class ConfirmDialog : ComponentBase
    {
        [Inject] private ILogger<ConfirmDialog> Logger { get; set; } = default!;
        [Inject] private IJSRuntime JS { get; set; } = default!;

        /// <summary>Rich, site-specific body content; rendered under the message above the action buttons.</summary>
        [Parameter] public RenderFragment? ChildContent { get; set; }

        /// <summary>
        /// Renders the dialog only while true. On by default, so a parent that renders the tag
        /// unconditionally binds it (<c>&lt;ConfirmDialog Visible="@_x" ... /&gt;</c>).
        /// </summary>
        [Parameter] public bool Visible { get; set; } = true;

        [Parameter] public string Title { get; set; } = "Please confirm";
        [Parameter] public string Message { get; set; } = "Are you sure you want to continue?";
        [Parameter] public string ConfirmText { get; set; } = "Confirm";
        [Parameter] public string CancelText { get; set; } = "Cancel";

        /// <summary>Styles the confirm button as destructive (red) when true.</summary>
        [Parameter] public bool Danger { get; set; }

        /// <summary>Raised after the user presses Confirm — also the hook for performing the action.</summary>
        [Parameter] public EventCallback OnConfirm { get; set; }

        /// <summary>
        /// Raised when the user dismisses (Cancel button or Escape). The parent should hide the dialog here,
        /// since <see cref="Visible"/> is a one-way binding on this component.
        /// </summary>
        [Parameter] public EventCallback OnCancel { get; set; }

        // Stable, markup-safe id referenced by the JS helper below.
        private readonly string _elementId = $"nm-confirm-{Guid.NewGuid():N}";

        /// <summary>
        /// _wasVisible holds the previous Visible value, so the hidden-to-shown edge can be
        /// detected. _focusPending carries that edge from OnParametersSet to the next
        /// OnAfterRenderAsync.
        /// </summary>
        private bool _wasVisible;
        private bool _focusPending;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // While hidden, nothing is rendered: no backdrop, no key handler, and no element
            // carrying _elementId.
            if (!Visible)
            {
                return;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "nm-modal-backdrop");
            builder.AddAttribute(2, "id", _elementId);
            // tabindex -1 lets netmon.focusElement focus the backdrop by script without adding it
            // to the Tab order.
            builder.AddAttribute(3, "tabindex", "-1");
            // The handler sits on the backdrop, so Escape pressed on any focused element inside
            // the dialog bubbles up to it.
            builder.AddAttribute(4, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "nm-modal");
            builder.AddAttribute(7, "role", "alertdialog");
            builder.AddAttribute(8, "aria-modal", "true");
            // aria-label repeats Title so assistive technology announces the dialog by its
            // heading.
            builder.AddAttribute(9, "aria-label", Title);

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "nm-modal-head");
            builder.AddContent(12, Title);
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "nm-modal-body");
            builder.OpenElement(16, "p");
            builder.AddContent(17, Message);
            builder.CloseElement();
            builder.AddContent(19, ChildContent);
            builder.CloseElement();

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "nm-modal-foot");
            // The spacer pushes the buttons to the end of the row, with Cancel rendered before
            // Confirm.
            builder.AddMarkupContent(23, "<span class=\"nm-spacer\"></span>");

            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "type", "button");
            builder.AddAttribute(26, "class", "nm-btn");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
            builder.AddContent(28, CancelText);
            builder.CloseElement();

            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "type", "button");
            // Danger only swaps the CSS class. The behaviour of Confirm is the same either way.
            builder.AddAttribute(32, "class", "nm-btn " + (Danger ? "nm-btn-danger" : "nm-btn-primary"));
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
            builder.AddContent(34, ConfirmText);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnParametersSet()
        {
            // Arm a single focus move on the hidden -> shown transition rather than on every parameter
            // change, so re-renders while the dialog is open don't keep yanking focus back from it.
            if (Visible && !_wasVisible)
            {
                _focusPending = true;
            }

            _wasVisible = Visible;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // If the dialog was hidden again before this render, focus is skipped. The next show
            // re-arms the flag anyway.
            if (!_focusPending || !Visible)
            {
                return;
            }

            // The flag is cleared before awaiting, so a render that completes during the JS call
            // does not start a second focus move.
            _focusPending = false;

            // The element is in the DOM by now. Focus the container (never an action button): a button
            // would activate on Space/Enter, which could fire the destructive action from a stray key.
            try
            {
                await JS.InvokeVoidAsync("netmon.focusElement", _elementId);
            }
            catch (JSDisconnectedException)
            {
                // A disconnect here only means the user left. The dialog has nothing to focus any
                // more, so this is logged at trace level.
                Logger.LogTrace("The browser disconnected before the confirmation dialog could take focus.");
            }
            catch (JSException ex)
            {
                // A JS failure is logged and the dialog stays usable, just without focus on the
                // container.
                Logger.LogWarning(ex, "Could not move focus to the confirmation dialog.");
            }
        }

        private async Task ConfirmAsync()
        {
            // This component never changes Visible itself. The parent must hide the dialog in
            // OnConfirm just as in OnCancel.
            await OnConfirm.InvokeAsync();
        }

        private async Task CancelAsync()
        {
            await OnCancel.InvokeAsync();
        }

        private async Task OnKeyDownAsync(KeyboardEventArgs args)
        {
            // Only Escape is handled here. Enter and other keys do nothing at the dialog level.
            if (args.Key == "Escape")
            {
                await CancelAsync();
            }
        }
    }
}
#pragma warning restore 1591
