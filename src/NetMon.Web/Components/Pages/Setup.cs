/*
 * Runs a three-step first-run wizard at /setup that ends by creating the administrator account and
 * signing it straight in. One form model, Input, is rebuilt from each posted form, and its Step
 * value travels in a hidden input. Each valid submit either moves Step forward or, on the last
 * step, builds a SetupRequest for the setup service. OnInitializedAsync reads whether setup is
 * already complete before anything renders, and both the render and AdvanceAsync depend on that
 * flag. The markup is built by hand, with region blocks so that each helper can number its own
 * frames from zero.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Web.Auth;
using static Microsoft.AspNetCore.Authentication.AuthenticationHttpContextExtensions;
using AuthenticationProperties = Microsoft.AspNetCore.Authentication.AuthenticationProperties;

namespace NetMon.Web.Components.Pages;

/// <summary>The first-run wizard that confirms authorisation and creates the administrator.</summary>
[Layout(typeof(BlankLayout))]
[Route("/setup")]
public class Setup : ComponentBase
{
    /// <summary>The three steps of the wizard, in order.</summary>
    private static readonly WizardStep[] Steps =
    {
        new(1, "Before you begin"),
        new(2, "Authorisation"),
        new(3, "Administrator"),
    };

    /// <summary>
    /// Pairs a step's position with its caption; the progress list compares Number against
    /// Input.Step.
    /// </summary>
    private sealed record WizardStep(int Number, string Title);

    /// <summary>
    /// The container fills each injected property before OnInitializedAsync runs, which is why they
    /// start as default! instead of being null-checked.
    /// </summary>
    [Inject]
    private ISetupService SetupService { get; set; } = default!;

    [Inject]
    private IAuthenticationService Authentication { get; set; } = default!;

    /// <summary>
    /// Used only by PasswordRules, to list the policy's messages under the password fields.
    /// </summary>
    [Inject]
    private IPasswordHasher PasswordHasher { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private ILogger<Setup> Logger { get; set; } = default!;

    /// <summary>
    /// Supplies the request's abort token, the client address and user agent, and the cookie
    /// sign-in; every use dereferences it with !.
    /// </summary>
    [CascadingParameter]
    private Microsoft.AspNetCore.Http.HttpContext? HttpContext { get; set; }

    /// <summary>
    /// Bound from posted fields named "Input.&lt;Property&gt;"; when nothing is posted it keeps the
    /// initializer's model at step 1 with user name "admin".
    /// </summary>
    [SupplyParameterFromForm]
    private SetupInput Input { get; set; } = new();

    /// <summary>
    /// Text for the red alert; null means no alert is rendered.
    /// </summary>
    private string? _error;
    /// <summary>
    /// When true, the render shows a notice instead of the form, and AdvanceAsync ignores any
    /// submit.
    /// </summary>
    private bool _alreadyComplete;

    /// <summary>Password-rule descriptions, derived once from the hasher's policy.</summary>
    private IReadOnlyList<string>? _passwordRules;

    /// <summary>
    /// Runs the policy against two one-letter samples, one lower-case and one upper-case, and keeps
    /// the union of their messages with ordinal duplicates removed. A rule that only one casing
    /// breaks still appears because the other sample triggers it, and a message both produce
    /// appears once. The ??= computes the list at most once per component instance.
    /// </summary>
    private IReadOnlyList<string> PasswordRules => _passwordRules ??=
        PasswordHasher.ValidatePolicy("a")
            .Concat(PasswordHasher.ValidatePolicy("A"))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    protected override async Task OnInitializedAsync()
    {
        // Read during initialisation so that it is set before the first render; the abort token
        // cancels the lookup if the client goes away.
        _alreadyComplete = await SetupService.IsSetupCompleteAsync(HttpContext!.RequestAborted);

        // A posted Step of 0 or below is raised to 1. Values above 3 are not clamped: RenderForm
        // shows the administrator step for them, and AdvanceAsync completes.
        if (Input.Step < 1)
        {
            Input.Step = 1;
        }
    }

    /// <summary>
    ///     Advances the wizard. Steps one and two are consent screens with nothing to
    ///     persist until the final step, which creates the administrator.
    /// </summary>
    private async Task AdvanceAsync()
    {
        // Cleared first, so only a failure from this submission is shown.
        _error = null;

        if (_alreadyComplete)
        {
            return;
        }

        // Example: a valid post with Step 2 becomes Step 3 and re-renders; nothing is saved on the
        // way.
        if (Input.Step < 3)
        {
            Input.Step++;
            return;
        }

        // Reached for Step 3 or any higher value.
        await CompleteAsync();
    }

    /// <summary>
    ///     The final step: records the confirmation and creates the administrator, then
    ///     signs them in so they land on the dashboard rather than at a login prompt.
    /// </summary>
    private async Task CompleteAsync()
    {
        if (!Input.AuthorizationAccepted || string.IsNullOrWhiteSpace(Input.AuthorizedBy))
        {
            // Validate checks this on step two only; the hidden fields carried to the
            // final step could have been altered since.
            _error = "The authorisation confirmation is missing. Please confirm it again.";
            // Returning to step 2 re-renders the consent fields with the posted values so they can
            // be confirmed again; an AuthorizedBy of only spaces counts as missing.
            Input.Step = 2;
            return;
        }

        // User name, display name and the confirming name are trimmed, so "  ops " becomes "ops".
        // Blank e-mail and organisation become null. The password is passed as typed.
        var request = new SetupRequest(
            Input.Username.Trim(),
            Input.DisplayName.Trim(),
            string.IsNullOrWhiteSpace(Input.Email) ? null : Input.Email.Trim(),
            Input.Password,
            Input.AuthorizationAccepted,
            Input.AuthorizedBy.Trim(),
            string.IsNullOrWhiteSpace(Input.AuthorizedOrganisation)
                ? null
                : Input.AuthorizedOrganisation.Trim());

        // Nothing is written before this call; steps one and two only moved Step.
        var result = await SetupService.CompleteAsync(request, HttpContext!.RequestAborted);

        if (result.IsFailure)
        {
            // The error text picks the step. A message containing "authoris" in any casing, for
            // example "Authorisation was not confirmed", returns to step 2. Any other message, or
            // a null one (?. gives null, which is not true), returns to step 3.
            _error = result.Error;

            // Send the operator back to the right step, so the failing field is visible.
            Input.Step = result.Error?.Contains("authoris", StringComparison.OrdinalIgnoreCase) == true ? 2 : 3;
            return;
        }

        // Called once the service reports success and before sign-in, so it has already run even
        // when the automatic sign-in below fails.
        SetupGate.MarkComplete();
        // Only the two names are logged; the password is not.
        Logger.LogInformation(
            "First-run setup completed by {User}, authorised by {AuthorizedBy}.",
            request.Username, request.AuthorizedBy);

        // Sign the new administrator straight in rather than redirecting to login.
        var signIn = await Authentication.SignInAsync(
            request.Username,
            request.Password,
            ipAddress: HttpContext!.Connection.RemoteIpAddress?.ToString(),
            userAgent: HttpContext.Request.Headers.UserAgent.ToString(),
            ct: HttpContext.RequestAborted);

        // The account already exists at this point, so a failed sign-in sends the operator to the
        // normal login page instead of back into the wizard.
        if (signIn.IsFailure)
        {
            Logger.LogWarning(
                "Setup finished but the automatic sign-in failed: {Error}", signIn.Error);
            Navigation.NavigateTo("/login", forceLoad: true);
            return;
        }

        // The scheme name given here must match the one passed to HttpContext.SignInAsync below,
        // and both are "NetMon.Cookie".
        var principal = NetMonAuthentication.BuildPrincipal(
            signIn.Value.User, signIn.Value.SessionToken, "NetMon.Cookie");

        // A non-persistent cookie lasts only for the browser session. Its expiry is taken from the
        // session that sign-in returned, and AllowRefresh lets the cookie handler renew it.
        await HttpContext.SignInAsync("NetMon.Cookie", principal,
            new AuthenticationProperties
            {
                IsPersistent = false,
                ExpiresUtc = signIn.Value.ExpiresUtc,
                AllowRefresh = true,
            });

        // Straight to Devices with an invitation to add the first one.
        Navigation.NavigateTo("/devices?added=setup", forceLoad: true);
    }

    /// <summary>
    /// Sequence numbers are fixed per call site. The step loop reuses 15–20 on every pass, which is
    /// how the renderer expects repeated content to be numbered.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Set up NetMon")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "nm-auth-page");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "nm-auth-card wide");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "nm-auth-brand");
        builder.AddMarkupContent(9, "<img src=\"netmon.ico\" alt width=\"34\" height=\"34\">");
        builder.OpenElement(10, "div");
        builder.AddMarkupContent(11, "<div class=\"nm-brand-name\">Set up NetMon</div>");
        builder.AddMarkupContent(12, "<div class=\"nm-small nm-muted\">Developed by Morgan Ellis</div>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(13, "ol");
        builder.AddAttribute(14, "class", "nm-steps");
        foreach (var s in Steps)
        {
            builder.OpenElement(15, "li");
            // A step is marked done when Input.Step has reached it, so on step 2 the first two
            // items carry "done". Concatenating null leaves the plain "nm-step " class.
            builder.AddAttribute(16, "class", "nm-step " + (Input.Step >= s.Number ? "done" : null));
            builder.AddAttribute(17, "title", s.Title);
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "nm-small");
            builder.AddContent(20, s.Title);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_error is not null)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "nm-alert danger");
            builder.AddAttribute(23, "role", "alert");
            builder.AddContent(24, _error);
            builder.CloseElement();
        }

        // A completed installation gets no form at all, only the notice and a link to sign in.
        if (_alreadyComplete)
        {
            builder.AddMarkupContent(25,
                "<div class=\"nm-alert warning\" role=\"status\">This installation has already been set up. " +
                "Sign in with the administrator account that was created then.</div>");
            builder.AddMarkupContent(26,
                "<a class=\"nm-btn nm-btn-primary nm-btn-block nm-mt\" href=\"/login\">Go to sign in</a>");
        }
        else
        {
            builder.OpenComponent<EditForm>(27);
            builder.AddComponentParameter(28, "Model", Input);
            builder.AddComponentParameter(29, "FormName", "netmon-setup");
            // EditForm calls this only when validation passes, so AdvanceAsync sees a model whose
            // current step passed Validate.
            builder.AddComponentParameter(30, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, AdvanceAsync));
            builder.AddComponentParameter(31, "method", "post");
            // The EditContext argument is ignored; the body always comes from RenderForm.
            builder.AddComponentParameter(32, "ChildContent", (RenderFragment<EditContext>)(_ => RenderForm));
            builder.CloseComponent();
        }

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "nm-auth-foot");
        builder.OpenElement(35, "div");
        builder.AddContent(36, "NetMon ");
        builder.AddContent(37, NetMonInfo.Version);
        builder.CloseElement();
        builder.AddMarkupContent(38, "<div>Developed by Morgan Ellis</div>");
        builder.AddMarkupContent(39, "<div class=\"nm-faint\">Copyright © 2026 Morgan Ellis. All rights reserved.</div>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The body of the wizard's form: the step marker, then the current step.</summary>
    private void RenderForm(RenderTreeBuilder builder)
    {
        // Wires the Email attribute and SetupInput.Validate into the form's EditContext; without
        // it, OnValidSubmit would run with no validation.
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        // Posts the current Step back. Without it, every post would bind a model at step 1 and the
        // wizard could not advance.
        builder.OpenElement(1, "input");
        builder.AddAttribute(2, "type", "hidden");
        builder.AddAttribute(3, "name", "Input.Step");
        builder.AddAttribute(4, "value", Input.Step);
        builder.CloseElement();

        // Each step sits in its own region, so its frames number from 0 independently of the
        // others.
        if (Input.Step == 1)
        {
            builder.OpenRegion(5);
            RenderWelcomeStep(builder);
            builder.CloseRegion();
        }
        else if (Input.Step == 2)
        {
            builder.OpenRegion(6);
            RenderAuthorisationStep(builder);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(7);
            RenderAdministratorStep(builder);
            builder.CloseRegion();
        }
    }

    /// <summary>Step 1 — welcome.</summary>
    private static void RenderWelcomeStep(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h2>Before you begin</h2>");
        builder.AddMarkupContent(1,
            "<p>NetMon polls network devices over ICMP, SNMP, SSH and vendor APIs, receives their syslog, " +
            "traps and flow records, and can capture traffic on this server.</p>");
        builder.AddMarkupContent(2,
            "<p class=\"nm-muted nm-small\">Setup takes three steps: confirm your authorisation, create the " +
            "administrator account, and start monitoring. Nothing is polled and no account exists until you finish.</p>");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "nm-card nm-mt");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "nm-card-body");
        builder.OpenElement(7, "dl");
        builder.AddAttribute(8, "class", "nm-dl");

        builder.AddMarkupContent(9, "<dt>Host</dt>");
        builder.OpenElement(10, "dd");
        // Shows the name of the machine running the server, not the client's.
        builder.AddContent(11, Environment.MachineName);
        builder.CloseElement();

        builder.AddMarkupContent(12, "<dt>Version</dt>");
        builder.OpenElement(13, "dd");
        builder.AddContent(14, NetMonInfo.FullVersion);
        builder.CloseElement();

        builder.AddMarkupContent(15, "<dt>File layout</dt>");
        builder.OpenElement(16, "dd");
        builder.OpenElement(17, "code");
        builder.AddAttribute(18, "class", "nm-small");
        builder.AddContent(19, PlatformPaths.Describe());
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(20,
            "<button type=\"submit\" class=\"nm-btn nm-btn-primary nm-btn-lg nm-btn-block nm-mt\">Continue</button>");
    }

    /// <summary>Step 2 — authorisation consent.</summary>
    private void RenderAuthorisationStep(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h2>Confirm your authorisation</h2>");
        builder.AddMarkupContent(1,
            "<div class=\"nm-consent\">" +
            "<p>Active monitoring sends traffic to equipment you do not necessarily own, and packet capture can " +
            "record the content of communications crossing this server. Both may be unlawful without permission.</p>" +
            "<p class=\"nm-bold\">Only continue if you are authorised to monitor the devices you intend to add to NetMon.</p>" +
            "</div>");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "nm-field nm-mt");
        builder.AddMarkupContent(4, "<label class=\"nm-label\" for=\"setup-authorised-by\">Your name</label>");
        // The helper wraps its component in a region, so it takes a single sequence number here.
        RenderTextInput(builder, 5, "setup-authorised-by", null, "name", "The person accepting responsibility",
            Input.AuthorizedBy, value => Input.AuthorizedBy = value!, () => Input.AuthorizedBy);
        // Uses sequence numbers 6 and 7, which is why the next block starts at 8.
        RenderValidationMessage(builder, 6, () => Input.AuthorizedBy);
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "nm-field");
        builder.AddMarkupContent(10,
            "<label class=\"nm-label\" for=\"setup-organisation\">Organisation <span class=\"nm-muted\">(optional)</span></label>");
        RenderTextInput(builder, 11, "setup-organisation", null, "organization", "Who owns or operates the network",
            Input.AuthorizedOrganisation, value => Input.AuthorizedOrganisation = value, () => Input.AuthorizedOrganisation);
        builder.CloseElement();

        builder.OpenElement(12, "label");
        builder.AddAttribute(13, "class", "nm-check nm-mt");
        // Value, ValueChanged and ValueExpression together make a two-way binding, and
        // ValueExpression also ties the validation message below to AuthorizationAccepted.
        builder.OpenComponent<InputCheckbox>(14);
        builder.AddComponentParameter(15, "Value", Input.AuthorizationAccepted);
        builder.AddComponentParameter(16, "ValueChanged",
            EventCallback.Factory.Create<bool>(this, value => Input.AuthorizationAccepted = value));
        builder.AddComponentParameter(17, "ValueExpression",
            (Expression<Func<bool>>)(() => Input.AuthorizationAccepted));
        builder.CloseComponent();
        builder.AddMarkupContent(18,
            "<span>I confirm that I am authorised to monitor, probe and capture traffic from the network devices " +
            "I will add to NetMon, and that doing so is permitted by the owner of that network.</span>");
        builder.CloseElement();
        // Takes 19 and 20, so the hint continues at 21.
        RenderValidationMessage(builder, 19, () => Input.AuthorizationAccepted);

        builder.AddMarkupContent(21,
            "<p class=\"nm-hint\">This confirmation, your name and the time are written to the audit log " +
            "and shown on the About page.</p>");
        builder.AddMarkupContent(22,
            "<button type=\"submit\" class=\"nm-btn nm-btn-primary nm-btn-lg nm-btn-block nm-mt\">I confirm — continue</button>");
    }

    /// <summary>Step 3 — administrator account.</summary>
    private void RenderAdministratorStep(RenderTreeBuilder builder)
    {
        // carry the confirmed values through to the final submit
        builder.OpenElement(0, "input");
        // The step-2 controls are not rendered on step 3, so these hidden fields resend their
        // values. Without them the final post would bind an empty AuthorizedBy, and CompleteAsync
        // would send the operator back to step 2.
        builder.AddAttribute(1, "type", "hidden");
        builder.AddAttribute(2, "name", "Input.AuthorizedBy");
        builder.AddAttribute(3, "value", Input.AuthorizedBy);
        builder.CloseElement();

        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "hidden");
        builder.AddAttribute(6, "name", "Input.AuthorizedOrganisation");
        builder.AddAttribute(7, "value", Input.AuthorizedOrganisation);
        builder.CloseElement();

        builder.OpenElement(8, "input");
        builder.AddAttribute(9, "type", "hidden");
        builder.AddAttribute(10, "name", "Input.AuthorizationAccepted");
        // Posts a literal "true" or "false", which form binding parses back into the bool.
        builder.AddAttribute(11, "value", Input.AuthorizationAccepted ? "true" : "false");
        builder.CloseElement();

        builder.AddMarkupContent(12, "<h2>Create the administrator</h2>");
        builder.AddMarkupContent(13,
            "<p class=\"nm-muted nm-small\">This account gets every permission, including the right to create other " +
            "users. You can add further accounts and roles afterwards.</p>");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "nm-form-grid nm-mt");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "nm-field");
        builder.AddMarkupContent(18, "<label class=\"nm-label\" for=\"setup-username\">User name</label>");
        // The placeholder matches the model's default user name of "admin".
        RenderTextInput(builder, 19, "setup-username", null, "username", "admin",
            Input.Username, value => Input.Username = value!, () => Input.Username);
        RenderValidationMessage(builder, 20, () => Input.Username);
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "nm-field");
        builder.AddMarkupContent(24, "<label class=\"nm-label\" for=\"setup-display\">Display name</label>");
        RenderTextInput(builder, 25, "setup-display", null, "name", "Shown in the top bar and audit log",
            Input.DisplayName, value => Input.DisplayName = value!, () => Input.DisplayName);
        RenderValidationMessage(builder, 26, () => Input.DisplayName);
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "nm-field");
        builder.AddMarkupContent(30,
            "<label class=\"nm-label\" for=\"setup-email\">E-mail <span class=\"nm-muted\">(optional)</span></label>");
        // The browser's email input type only helps entry; the server still checks the value with
        // the EmailAddress attribute.
        RenderTextInput(builder, 31, "setup-email", "email", "email", "Where alert notifications can reach you",
            Input.Email, value => Input.Email = value, () => Input.Email);
        RenderValidationMessage(builder, 32, () => Input.Email);
        builder.CloseElement();

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "nm-form-grid");

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "nm-field");
        builder.AddMarkupContent(38, "<label class=\"nm-label\" for=\"setup-password\">Password</label>");
        // Neither password is carried in a hidden field, so both must be typed in the same post
        // that finishes setup.
        RenderTextInput(builder, 39, "setup-password", "password", "new-password", null,
            Input.Password, value => Input.Password = value!, () => Input.Password);
        RenderValidationMessage(builder, 40, () => Input.Password);
        builder.CloseElement();

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "nm-field");
        builder.AddMarkupContent(44, "<label class=\"nm-label\" for=\"setup-confirm\">Confirm password</label>");
        RenderTextInput(builder, 45, "setup-confirm", "password", "new-password", null,
            Input.ConfirmPassword, value => Input.ConfirmPassword = value!, () => Input.ConfirmPassword);
        RenderValidationMessage(builder, 46, () => Input.ConfirmPassword);
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(48, "ul");
        builder.AddAttribute(49, "class", "nm-hint");
        // First read of PasswordRules, so the policy is consulted only when step three renders.
        foreach (var rule in PasswordRules)
        {
            builder.OpenElement(50, "li");
            builder.AddContent(51, rule);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(52,
            "<button type=\"submit\" class=\"nm-btn nm-btn-primary nm-btn-lg nm-btn-block nm-mt\">Finish setup and sign in</button>");
    }

    /// <summary>Renders a bound text box with the wizard's input styling.</summary>
    private void RenderTextInput(
        RenderTreeBuilder builder,
        int sequence,
        string id,
        string? type,
        string autocomplete,
        string? placeholder,
        string? value,
        Action<string?> onChange,
        Expression<Func<string?>> valueExpression)
    {
        // The region scopes the inner numbers 0–8 so that every call can reuse them. An omitted
        // type or placeholder simply skips 2 or 5 instead of shifting the numbers after it.
        builder.OpenRegion(sequence);
        builder.OpenComponent<InputText>(0);
        builder.AddComponentParameter(1, "id", id);
        if (type is not null)
        {
            builder.AddComponentParameter(2, "type", type);
        }
        builder.AddComponentParameter(3, "class", "nm-input");
        builder.AddComponentParameter(4, "autocomplete", autocomplete);
        if (placeholder is not null)
        {
            builder.AddComponentParameter(5, "placeholder", placeholder);
        }
        builder.AddComponentParameter(6, "Value", value);
        // The callback is created against this component, so a change re-renders the page after it
        // updates the model.
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string?>(this, onChange));
        builder.AddComponentParameter(8, "ValueExpression", valueExpression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>Renders the validation message for one field of the form model.</summary>
    private static void RenderValidationMessage<TValue>(
        RenderTreeBuilder builder, int sequence, Expression<Func<TValue>> field)
    {
        // Consumes sequence and sequence + 1, which callers must leave free.
        builder.OpenComponent<ValidationMessage<TValue>>(sequence);
        builder.AddComponentParameter(sequence + 1, "For", field);
        builder.CloseComponent();
    }

    /// <summary>The wizard's single form model, carried across every step with hidden inputs.</summary>
    public sealed class SetupInput : IValidatableObject
    {
        /// <summary>
        /// Only 1, 2 and 3 change behaviour; the page treats anything above 3 as the last step.
        /// </summary>
        public int Step { get; set; } = 1;

        public string AuthorizedBy { get; set; } = string.Empty;

        public string? AuthorizedOrganisation { get; set; }

        public bool AuthorizationAccepted { get; set; }

        /// <summary>
        /// Pre-filled, so the administrator step starts with "admin" unless it is changed.
        /// </summary>
        public string Username { get; set; } = "admin";

        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// A blank field posts an empty string, which is kept as null: only null passes this
        /// attribute, and the field is optional.
        /// </summary>
        [EmailAddress(ErrorMessage = "Enter a valid e-mail address, or leave it blank.")]
        public string? Email { get; set => field = string.IsNullOrWhiteSpace(value) ? null : value; }

        public string Password { get; set; } = string.Empty;

        public string ConfirmPassword { get; set; } = string.Empty;

        /// <summary>
        ///     Validates based on which step is being submitted. Only the current step's
        ///     properties are checked, so half-finished fields from a later step do not
        ///     block an earlier one.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // Step 1 yields nothing here, so only the e-mail attribute can block it, and that
            // passes for a null address.
            if (Step == 2)
            {
                if (string.IsNullOrWhiteSpace(AuthorizedBy))
                {
                    yield return new ValidationResult(
                        "Enter the name of the person accepting responsibility.",
                        new[] { nameof(AuthorizedBy) });
                }

                if (!AuthorizationAccepted)
                {
                    yield return new ValidationResult(
                        "NetMon cannot monitor a network until you confirm you are authorised to do so.",
                        new[] { nameof(AuthorizationAccepted) });
                }
            }

            if (Step == 3)
            {
                if (string.IsNullOrWhiteSpace(Username))
                {
                    yield return new ValidationResult(
                        "Enter a user name for the administrator.", new[] { nameof(Username) });
                }

                if (string.IsNullOrWhiteSpace(DisplayName))
                {
                    yield return new ValidationResult(
                        "Enter a display name.", new[] { nameof(DisplayName) });
                }

                // The hasher's policy is not applied here. A password that breaks it fails in
                // SetupService.CompleteAsync, and that error text returns the operator to step 3.
                if (string.IsNullOrEmpty(Password))
                {
                    yield return new ValidationResult(
                        "Choose a password.", new[] { nameof(Password) });
                }
                else if (!string.Equals(Password, ConfirmPassword, StringComparison.Ordinal))
                {
                    // The mismatch is attached to ConfirmPassword, so it shows under the confirm
                    // box. It is checked only when Password is non-empty, so an empty password
                    // produces one message, not two.
                    yield return new ValidationResult(
                        "The two passwords do not match.", new[] { nameof(ConfirmPassword) });
                }
            }
        }
    }
}
