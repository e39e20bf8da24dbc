/*
 * Renders the current toast list from the `ToastService` into an `aria-live` region. It subscribes
 * to the service's `Changed` event on initialisation and unsubscribes on dispose. Clicking a toast
 * asks the service to dismiss it by Id; the component itself never changes the list.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace NetMon.Web.Components.Shared;

/// <summary>
/// The toast display. It lives once in the app root.
/// </summary>
[InteractiveServerRenderMode]
public class Toasts : ComponentBase, IDisposable
{
    /// <summary>
    /// Starts as an empty list, so the loop in `BuildRenderTree` is safe before `OnInitialized` has
    /// copied the service's list.
    /// </summary>
    private IReadOnlyList<ToastMessage> _messages = Array.Empty<ToastMessage>();

    [Inject]
    private ToastService Toaster { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The live region is rendered even while the list is empty, so it already exists when the
        // first toast is added to it.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nm-toasts");
        builder.AddAttribute(2, "aria-live", "polite");
        builder.AddAttribute(3, "aria-atomic", "false");

        foreach (var message in _messages)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "nm-toast " + message.Level);
            builder.AddAttribute(6, "role", "status");
            builder.AddAttribute(7, "title", "Dismiss");
            // Dismissal goes through the service by message Id. The list then changes through the
            // `Changed` event, like any other update.
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toaster.Dismiss(message.Id)));
            builder.AddContent(9, message.Message);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        Toaster.Changed += OnToastsChanged;
        _messages = Toaster.Messages;
    }

    /// <summary>
    /// Unsubscribing keeps the service from holding on to, and calling into, a component whose
    /// circuit has gone.
    /// </summary>
    public void Dispose() => Toaster.Changed -= OnToastsChanged;

    /// <summary>
    /// `Changed` can be raised from any caller's thread, so the list refresh and the render are
    /// marshalled onto this component's dispatcher with `InvokeAsync`.
    /// </summary>
    private void OnToastsChanged() =>
        InvokeAsync(() =>
        {
            _messages = Toaster.Messages;
            StateHasChanged();
        });

    /// <summary>
    /// A private attribute that applies the InteractiveServer render mode, so the toast list is
    /// interactive wherever it is placed.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
