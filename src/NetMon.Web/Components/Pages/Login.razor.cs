/*
 * Renders a sign-in page and handles its form post. On initialization it sends the browser to the
 * setup page until setup is complete. It also redirects an already authenticated user unless the
 * signed-out query flag is set. A valid submit sends the trimmed user name, password, client
 * address and a shortened user agent to the authentication service. On failure it keeps the
 * returned error for display; on success it issues the "NetMon.Cookie" cookie and does a full page
 * load to the password-change tab or a checked return URL.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Web.Auth;

namespace NetMon.Web.Components.Pages;

[Layout(typeof(BlankLayout))]
[Route("/login")]
public class Login : ComponentBase
{
    /// <summary>
    /// Error text from the last failed sign-in. When it is not null, the danger alert is rendered,
    /// and it is cleared at the start of each submit.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Copied from the query flag during initialization. It shows the signed-out notice and stops
    /// the redirect of an authenticated user, and it is cleared on submit so the notice does not
    /// outlive a sign-in attempt.
    /// </summary>
    private bool _signedOut;

    [Inject] private ILogger<Login> Logger { get; set; } = default!;

    [Inject] private NavigationManager Navigation { get; set; } = default!;

    [Inject] private ISetupService Setup { get; set; } = default!;

    [Inject] private NetMon.Core.Abstractions.IAuthenticationService Authentication { get; set; } = default!;

    /// <summary>
    /// The current request. The page reads the user, remote address, User-Agent header and abort
    /// token from it and writes the authentication cookie through it.
    /// </summary>
    [CascadingParameter]
    private HttpContext? HttpContext { get; set; }

    /// <summary>
    /// Filled from posted fields whose form name matches the EditForm's "netmon-login". The new()
    /// initializer gives a plain GET render an empty model.
    /// </summary>
    [SupplyParameterFromForm]
    private LoginInput Input { get; set; } = new();

    [SupplyParameterFromQuery(Name = "returnUrl")]
    private string? ReturnUrl { get; set; }

    /// <summary>
    /// Bound from "?signedOut=true"; when the parameter is absent, the value is false.
    /// </summary>
    [SupplyParameterFromQuery(Name = "signedOut")]
    private bool SignedOutFlag { get; set; }

    /// <summary>
    /// Each call site uses a fixed sequence number so the diff can match frames between renders.
    /// Renumbering or reusing a number within one builder would confuse the diffing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Sign in — ");
            title.AddContent(3, "NetMon");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "nm-auth-page");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "nm-auth-card");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "nm-auth-brand");
        builder.AddMarkupContent(11, "<img src=\"netmon.ico\" alt width=\"34\" height=\"34\">\n            ");
        builder.OpenElement(12, "div");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "nm-brand-name");
        builder.AddContent(15, "NetMon");
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n                ");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "nm-small nm-muted");
        builder.AddContent(19, "Network monitoring platform for Cisco, MikroTik and standards-based network devices.");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (_error is not null)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "nm-alert danger");
            builder.AddAttribute(22, "role", "alert");
            builder.AddContent(23, _error);
            builder.CloseElement();
        }

        if (_signedOut)
        {
            builder.AddMarkupContent(24, "<div class=\"nm-alert success\" role=\"status\">You have been signed out.</div>");
        }

        // The browser posts this form. The framework binds the fields into Input and runs the
        // data-annotations validator, and it calls SignInAsync only when validation passes, so
        // empty fields never reach the authentication service.
        builder.OpenComponent<EditForm>(25);
        builder.AddComponentParameter(26, "Model", Input);
        builder.AddComponentParameter(27, "FormName", "netmon-login");
        builder.AddComponentParameter(28, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SignInAsync));
        builder.AddComponentParameter(29, "method", "post");
        builder.AddAttribute(30, "ChildContent", (RenderFragment<EditContext>)(context => form =>
        {
            form.OpenComponent<DataAnnotationsValidator>(31);
            form.CloseComponent();
            form.AddMarkupContent(32, "\n\n            ");

            form.OpenElement(33, "div");
            form.AddAttribute(34, "class", "nm-field");
            form.AddMarkupContent(35, "<label class=\"nm-label\" for=\"login-username\">User name</label>\n                ");
            form.OpenComponent<InputText>(36);
            form.AddComponentParameter(37, "id", "login-username");
            form.AddComponentParameter(38, "class", "nm-input");
            form.AddComponentParameter(39, "autocomplete", "username");
            form.AddComponentParameter(40, "autofocus", true);
            form.AddComponentParameter(41, "placeholder", "Your NetMon user name");
            form.AddComponentParameter(42, "Value", Input.Username);
            form.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { Input.Username = value; }));
            // Tells the input which model field it edits, so the EditContext tracks this field's
            // validation state and the ValidationMessage below can find its messages.
            form.AddComponentParameter(44, "ValueExpression", (Expression<Func<string>>)(() => Input.Username));
            form.CloseComponent();
            form.AddMarkupContent(45, "\n                ");
            form.OpenComponent<ValidationMessage<string>>(46);
            form.AddComponentParameter(47, "For", (Expression<Func<string>>)(() => Input.Username));
            form.CloseComponent();
            form.CloseElement();
            form.AddMarkupContent(48, "\n\n            ");

            form.OpenElement(49, "div");
            form.AddAttribute(50, "class", "nm-field");
            form.AddMarkupContent(51, "<label class=\"nm-label\" for=\"login-password\">Password</label>\n                ");
            form.OpenComponent<InputText>(52);
            form.AddComponentParameter(53, "id", "login-password");
            form.AddComponentParameter(54, "type", "password");
            form.AddComponentParameter(55, "class", "nm-input");
            form.AddComponentParameter(56, "autocomplete", "current-password");
            form.AddComponentParameter(57, "placeholder", "Your password");
            form.AddComponentParameter(58, "Value", Input.Password);
            form.AddComponentParameter(59, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { Input.Password = value; }));
            form.AddComponentParameter(60, "ValueExpression", (Expression<Func<string>>)(() => Input.Password));
            form.CloseComponent();
            form.AddMarkupContent(61, "\n                ");
            form.OpenComponent<ValidationMessage<string>>(62);
            form.AddComponentParameter(63, "For", (Expression<Func<string>>)(() => Input.Password));
            form.CloseComponent();
            form.CloseElement();
            form.AddMarkupContent(64, "\n\n            ");

            form.OpenElement(65, "label");
            form.AddAttribute(66, "class", "nm-check");
            // Feeds RememberMe, which later decides whether the cookie is persistent.
            form.OpenComponent<InputCheckbox>(67);
            form.AddComponentParameter(68, "Value", Input.RememberMe);
            form.AddComponentParameter(69, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { Input.RememberMe = value; }));
            form.AddComponentParameter(70, "ValueExpression", (Expression<Func<bool>>)(() => Input.RememberMe));
            form.CloseComponent();
            form.AddMarkupContent(71, "\n                ");
            form.AddMarkupContent(72, "<span>Keep me signed in on this computer</span>");
            form.CloseElement();
            form.AddMarkupContent(73, "\n\n            ");

            form.AddMarkupContent(74, "<button type=\"submit\" class=\"nm-btn nm-btn-primary nm-btn-lg nm-btn-block nm-mt\">Sign in</button>");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(75, "\n\n        ");

        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "nm-auth-foot");
        builder.OpenElement(78, "div");
        builder.AddContent(79, "NetMon");
        builder.AddContent(80, " ");
        builder.AddContent(81, NetMonInfo.Version);
        builder.CloseElement();
        builder.AddMarkupContent(82, "\n            ");
        builder.OpenElement(83, "div");
        builder.AddContent(84, "Developed by ");
        builder.AddContent(85, "Jordan Ellis");
        builder.CloseElement();
        builder.AddMarkupContent(86, "\n            ");
        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "nm-faint");
        builder.AddContent(89, "Copyright © 2026 Jordan Ellis. All rights reserved.");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs on every request to the page, both the first GET and the form POST, so the setup and
    /// redirect checks apply before any submit is handled.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _signedOut = SignedOutFlag;

        var setupComplete = await Setup.IsSetupCompleteAsync(HttpContext.RequestAborted);

        if (!setupComplete)
        {
            // forceLoad makes the browser perform a real HTTP navigation instead of client-side
            // routing. The return skips the authenticated-user check below.
            Navigation.NavigateTo("/setup", forceLoad: true);
            return;
        }

        // Example: a signed-in user opening "/login?returnUrl=/devices" is sent to "/devices".
        // Adding "&signedOut=true" keeps them here so the notice can be shown.
        if (HttpContext.User.Identity?.IsAuthenticated == true && !_signedOut)
        {
            Navigation.NavigateTo(SafeReturnUrl(), forceLoad: true);
        }
    }

    private async Task SignInAsync()
    {
        _error = null;
        _signedOut = false;

        // A missing header gives an empty string here, which the call below turns into null.
        var userAgent = HttpContext.Request.Headers.UserAgent.ToString();

        // Only the user name is trimmed; the password is passed exactly as typed. A user agent
        // longer than 512 characters is cut, so a 700-character header sends its first 512.
        var result = await Authentication.SignInAsync(
            Input.Username.Trim(),
            Input.Password,
            HttpContext.Connection.RemoteIpAddress?.ToString(),
            string.IsNullOrWhiteSpace(userAgent) ? null : (userAgent.Length <= 512 ? userAgent : userAgent[..512]),
            HttpContext.RequestAborted);

        if (result.IsFailure)
        {
            // Shows the service's message and leaves the form in place, with the entered values
            // still bound to Input.
            _error = result.Error;

            Logger.LogInformation("Sign-in refused for {Username} from {Address}.", Input.Username, HttpContext.Connection.RemoteIpAddress);

            return;
        }

        var signIn = result.Value;
        // The scheme name must match the one passed to HttpContext.SignInAsync below; otherwise
        // the principal and the cookie would belong to different schemes.
        var principal = NetMonAuthentication.BuildPrincipal(signIn.User, signIn.SessionToken, "NetMon.Cookie");

        // IsPersistent keeps the cookie across browser restarts only when "keep me signed in" was
        // ticked. The expiry comes from the service's session, and AllowRefresh lets the cookie
        // handler renew it.
        await HttpContext.SignInAsync("NetMon.Cookie", principal, new AuthenticationProperties
        {
            IsPersistent = Input.RememberMe,
            ExpiresUtc = signIn.ExpiresUtc,
            AllowRefresh = true
        });

        // A required password change overrides any return URL and sends the user to the account
        // tab.
        var destination = signIn.MustChangePassword ? "/settings?tab=account&mustChange=true" : SafeReturnUrl();

        Navigation.NavigateTo(destination, forceLoad: true);
    }

    /// <summary>
    /// Examples: null, "devices", "//host" and "/\host" all give "/". "/devices?id=3" is returned
    /// unchanged.
    /// </summary>
    private string SafeReturnUrl()
    {
        // Only allow local, absolute-path targets to avoid open-redirect abuse.
        if (string.IsNullOrWhiteSpace(ReturnUrl) || !ReturnUrl.StartsWith('/') || ReturnUrl.StartsWith("//", StringComparison.Ordinal) || ReturnUrl.StartsWith("/\\", StringComparison.Ordinal))
        {
            return "/";
        }

        // Any target under "/login" also gives "/", matched case-insensitively, so "/LOGIN?x" and
        // "/loginpage" do as well. Without this check the user could be sent straight back to the
        // sign-in page after signing in.
        return ReturnUrl.StartsWith("/login", StringComparison.OrdinalIgnoreCase) ? "/" : ReturnUrl;
    }

    /// <summary>
    /// The form model that the posted fields bind into and the validator checks.
    /// </summary>
    public sealed class LoginInput
    {
        /// <summary>
        /// With the default settings, Required rejects null, empty and whitespace-only strings, so
        /// a user name of spaces fails here before it could be trimmed to empty.
        /// </summary>
        [Required(ErrorMessage = "Enter your user name.")]
        public string Username { get; set; } = string.Empty;

        [Required(ErrorMessage = "Enter your password.")]
        public string Password { get; set; } = string.Empty;

        public bool RememberMe { get; set; }
    }
}
