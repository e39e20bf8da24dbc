/*
 * Builds the access-denied block directly into the render tree: a fixed title, then an
 * AuthorizeView that picks one of two explanatory sentences by sign-in state, then a link to the
 * site root. Only the signed-in branch uses the authentication state, passing it to Signature to
 * phrase the sentence's subject.
 */
#pragma warning disable 1591
namespace NetMon.Web.Components.Shared
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Rendering;

    /// <summary>
    /// What the shell shows instead of a page's content when a user reaches it without
    /// the permission it needs: a signed-in user is told which role fell short, and every user
    /// gets the way back to the dashboard.
    /// </summary>
    public class AccessDenied : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "nm-empty");
            builder.AddMarkupContent(2, "<div class=\"nm-empty-title\">Access denied</div>");
            builder.OpenComponent<AuthorizeView>(3);
            builder.AddAttribute(4, "Authorized", (RenderFragment<AuthenticationState>)(context => authorized =>
            {
                authorized.OpenElement(5, "p");
                authorized.AddAttribute(6, "class", "nm-muted");
                // AddContent HTML-encodes the claim-derived subject, while the fixed text that
                // follows is emitted as raw markup.
                authorized.AddContent(7, Signature(context));
                authorized.AddMarkupContent(8, " does not include the permission this page needs. Ask a NetMon administrator to grant it, or use a page your role covers.");
                authorized.CloseElement();
            }));
            builder.AddAttribute(9, "NotAuthorized", (RenderFragment<AuthenticationState>)(_ => denied =>
            {
                denied.AddMarkupContent(10, "<p class=\"nm-muted\">Your account does not include the permission this page needs. Ask a NetMon administrator to grant it.</p>");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(12, "<div class=\"nm-mt\"><a class=\"nm-btn nm-btn-primary\" href=\"/\">Back to the dashboard</a></div>");
            builder.CloseElement();
        }

        /// <summary>
        /// Example: role "Viewer" and name "ops1" give "The Viewer role held by ops1". A name with
        /// no role claim falls through to "Your role", because the name is never shown alone.
        /// </summary>
        private static string Signature(AuthenticationState state)
        {
            var username = state.User.Identity?.Name;
            // FindFirst takes only the first role claim, so a user with several roles is described
            // by just one.
            var role = state.User.FindFirst(System.Security.Claims.ClaimTypes.Role)?.Value;
            if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(role))
            {
                return $"The {role} role held by {username}";
            }
            if (!string.IsNullOrWhiteSpace(role))
            {
                return $"The {role} role";
            }
            return "Your role";
        }
    }
}
#pragma warning restore 1591
