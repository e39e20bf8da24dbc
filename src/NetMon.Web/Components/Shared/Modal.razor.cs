/*
 * Renders a backdrop and dialog only while Visible is true. The close button and the Escape key
 * never hide it themselves; they raise OnClose, and the parent must set Visible to false.
 * OnParametersSet turns a change of Visible from false to true into a pending focus request.
 * OnAfterRenderAsync then calls a JavaScript function with the backdrop's id once that markup
 * exists. Focus failures are logged and not rethrown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace NetMon.Web.Components.Shared;

/// <summary>
/// A minimal dialog used across the Configuration section. Closes on Escape or the
/// close button via the <see cref="OnClose"/> callback so the parent controls visibility.
/// </summary>
public class Modal : ComponentBase
{
    [Inject] private ILogger<Modal> Logger { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Parameter] public bool Visible { get; set; }
    [Parameter] public string Title { get; set; } = string.Empty;
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public RenderFragment? Footer { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>"" (default), "wide" or "xwide" - for dialogs that need more room.</summary>
    [Parameter] public string Size { get; set; } = string.Empty;

    /// <summary>
    /// Size is trimmed and lower-cased, so " Wide " gives "wide". Null or any other value adds no
    /// extra class.
    /// </summary>
    private string SizeClass => Size?.Trim().ToLowerInvariant() switch
    {
        "wide" => "wide",
        "xwide" => "xwide",
        _ => string.Empty,
    };

    /// <summary>
    /// Holds Visible from the previous parameter set, so only a change from hidden to visible
    /// queues focus. Re-renders while the dialog is already open leave focus where the user put it.
    /// </summary>
    private bool _wasVisible;
    private bool _focusPending;
    /// <summary>
    /// A new id for each component instance lets the focus call find this dialog's backdrop even
    /// when several modals share a page.
    /// </summary>
    private readonly string _elementId = $"nm-modal-{Guid.NewGuid():N}";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Visible)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nm-modal-backdrop");
        builder.AddAttribute(2, "id", _elementId);
        // A tabindex of -1 lets script focus the backdrop without adding it to the tab order. The
        // backdrop can then receive the keydown events handled below.
        builder.AddAttribute(3, "tabindex", "-1");
        builder.AddAttribute(4, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "nm-modal " + SizeClass);
        builder.AddAttribute(7, "role", "dialog");
        builder.AddAttribute(8, "aria-modal", "true");
        builder.AddAttribute(9, "aria-label", Title);

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "nm-modal-head");
        builder.OpenElement(12, "span");
        builder.AddContent(13, Title);
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n                <span class=\"nm-spacer\"></span>\n                ");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "class", "nm-btn nm-btn-ghost nm-btn-sm");
        builder.AddAttribute(18, "title", "Close");
        builder.AddAttribute(19, "aria-label", "Close");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddContent(21, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n\n            ");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "nm-modal-body");
        builder.AddContent(25, ChildContent);
        builder.CloseElement();

        // The footer section is emitted only when a Footer fragment is supplied. Otherwise the
        // dialog ends after the body.
        if (Footer != null)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "nm-modal-foot");
            builder.AddContent(28, Footer);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        if (Visible && !_wasVisible)
        {
            _focusPending = true;
        }

        _wasVisible = Visible;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // If the parent hid the dialog before this render, no backdrop element exists to focus, so
        // the request is dropped.
        if (!_focusPending || !Visible)
        {
            return;
        }

        // Clearing the flag before the call means a failed focus attempt is not retried on later
        // renders.
        _focusPending = false;

        try
        {
            await JS.InvokeVoidAsync("netmon.focusElement", _elementId);
        }
        catch (JSDisconnectedException)
        {
            Logger.LogTrace("The browser disconnected before the modal could take focus.");
        }
        catch (JSException ex)
        {
            // The dialog still works without focus, so this is a warning rather than an error.
            Logger.LogWarning(ex, "Could not move focus to the modal.");
        }
    }

    private async Task CloseAsync()
    {
        await OnClose.InvokeAsync();
    }

    private async Task OnKeyDownAsync(KeyboardEventArgs args)
    {
        // Every other key is ignored.
        if (args.Key == "Escape")
        {
            await CloseAsync();
        }
    }
}
