using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;

namespace NetMon.Web.Components.Shared;

/// <summary>
/// Hands a device's SSH session to whatever the operator already uses on
/// that machine, and keeps a copy of the same line for the ones it does
/// not open.
///
/// The commands and the link are rebuilt here on each open and again when
/// <see cref="Device"/> changes, because the dialog costs nothing while it
/// is not visible and a stale port or account behind a copy button would
/// be worse than a computation.
/// </summary>
public class SshSessionDialog : ComponentBase
{
    [Parameter]
    public Device? Device { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// The device's CLI credential, when the caller already holds it.
    /// Leave it unset and the dialog asks the database; a page that has
    /// just read the credential on the operator's behalf can pass it in,
    /// which spares a second read behind every open.
    ///
    /// It is never rendered and is read at most once per device.
    /// </summary>
    [Parameter]
    public DeviceCredential? CliCredential { get; set; }

    [Inject]
    private IServiceScopeFactory ScopeFactory { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private ToastService Toast { get; set; } = default!;

    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationState { get; set; }

    /// <summary>
    /// Null means no usable target: either no device is shown or `SshLaunch.For` gave nothing back,
    /// and `BuildBody` then shows the unavailable warning.
    /// </summary>
    private SshTarget? _target;
    private DeviceCredential? _credential;
    /// <summary>
    /// Cached with the target so that `NoUsernameReason` can explain a missing username without
    /// awaiting the authentication state during render.
    /// </summary>
    private bool _maySeeCredentials;

    /// <summary>
    /// The device the target below was built for, so a transient parameter
    /// reset back to the same device does not flicker the launch area, and
    /// so the credential is read once rather than on every parameter set.
    /// </summary>
    private int _builtFor;

    /// <summary>
    /// The modal's `Visible` flag follows `Device` directly, so the parent opens and closes the
    /// dialog by setting or clearing that parameter. Both the modal's own close and the footer
    /// button go through `CloseAsync`.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Modal>(0);
        builder.AddComponentParameter(1, "Visible", Device != null);
        builder.AddComponentParameter(2, "Title", "SSH to " + Device?.Name);
        builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, CloseAsync));
        // Passing the method group as a `RenderFragment` means the body is rebuilt from the
        // current fields each time the modal renders its child content.
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)BuildBody);
        builder.CloseComponent();
    }

    private void BuildBody(RenderTreeBuilder builder)
    {
        // With no device, only the footer is rendered; the modal is hidden at that point anyway.
        if (Device != null)
        {
            if (_target == null)
            {
                BuildUnavailable(builder, Device);
            }
            else
            {
                BuildLaunchArea(builder, Device, _target);
            }
        }

        // The footer uses sequence numbers 90-97, and the two helpers use 5-9 and 10-89, so every
        // source location keeps its own number whichever branch ran and Blazor's diff can match
        // elements correctly.
        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "nm-modal-foot");
        builder.AddMarkupContent(92, "<span class=\"nm-spacer\"></span>");
        builder.OpenElement(93, "button");
        builder.AddAttribute(94, "type", "button");
        builder.AddAttribute(95, "class", "nm-btn");
        builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddContent(97, "Close");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Chooses between two messages. When both `IpAddress` and `Hostname` are blank, it says the
    /// address is not set. Otherwise it blames the address format or the port range.
    /// </summary>
    private static void BuildUnavailable(RenderTreeBuilder builder, Device device)
    {
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "nm-alert warn");
        builder.AddAttribute(7, "role", "alert");
        builder.AddMarkupContent(8, "NetMon cannot build an SSH session for this device. Its address is ");
        builder.AddContent(9, string.IsNullOrWhiteSpace(device.IpAddress) && string.IsNullOrWhiteSpace(device.Hostname)
            ? "not set."
            : "not one that can go safely into a command line, and the SSH port must be between 1 and 65535.");
        builder.CloseElement();
    }

    private void BuildLaunchArea(RenderTreeBuilder builder, Device device, SshTarget target)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "nm-form-grid");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "nm-field");
        builder.AddMarkupContent(14, "<span class=\"nm-label\">Address</span>");
        builder.OpenElement(15, "p");
        builder.AddAttribute(16, "class", "nm-num");
        builder.AddContent(17, target.Host);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "nm-field");
        builder.AddMarkupContent(21, "<span class=\"nm-label\">Port</span>");
        builder.OpenElement(22, "p");
        builder.AddAttribute(23, "class", "nm-num");
        // Formatted with the invariant culture so the port digits do not depend on the culture of
        // the circuit.
        builder.AddContent(24, Invariant(target.Port));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "nm-field");
        builder.AddMarkupContent(27, "<span class=\"nm-label\">Signing in as</span>");
        // The username is shown only when the target carries one. Otherwise `NoUsernameReason`
        // explains why it is missing instead of just leaving the field blank.
        if (!string.IsNullOrEmpty(target.Username))
        {
            builder.OpenElement(28, "p");
            builder.AddAttribute(29, "class", "nm-num");
            builder.AddContent(30, target.Username);
            builder.CloseElement();
            builder.AddMarkupContent(32,
                "<p class=\"nm-hint\">The account NetMon holds for this device's command line. Your SSH "
                + "client will ask for the password or use your key; NetMon does not "
                + "pass its stored password to it.</p>");
        }
        else
        {
            builder.AddMarkupContent(33, "<p class=\"nm-muted\">Your SSH client will ask.</p>");
            builder.OpenElement(34, "p");
            builder.AddAttribute(35, "class", "nm-hint");
            builder.AddContent(36, NoUsernameReason);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "nm-field");
        builder.OpenElement(39, "a");
        builder.AddAttribute(40, "class", "nm-btn nm-btn-primary");
        // A relative link to the in-app terminal route for this device's Id, so it resolves
        // against the app's base path.
        builder.AddAttribute(41, "href", $"devices/{device.Id}/terminal");
        builder.AddAttribute(42, "title", "Open a terminal on this device in NetMon");
        builder.AddContent(43, "Open a terminal in NetMon");
        builder.CloseElement();
        builder.AddMarkupContent(45,
            "<p class=\"nm-hint\">Runs in this browser. The NetMon server connects to the device, so "
            + "nothing has to be installed on this computer, and it does not matter "
            + "which program here handles ssh:// links.</p>");
        builder.CloseElement();

        builder.AddMarkupContent(46, "<h3>Or use your own SSH client</h3>");

        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "nm-field");
        builder.OpenElement(49, "a");
        builder.AddAttribute(50, "class", "nm-btn");
        builder.AddAttribute(51, "href", target.Url);
        builder.AddAttribute(52, "target", "_blank");
        builder.AddAttribute(53, "rel", "noopener");
        builder.AddContent(54, "Open in my SSH client");
        builder.CloseElement();
        builder.AddMarkupContent(56,
            "<p class=\"nm-hint\">This opens whichever program is registered for ssh:// links on the "
            + "machine you are sitting at - which may be PuTTY, or may be something "
            + "else entirely, such as WinSCP. If nothing happens, no program is "
            + "registered; use one of the commands below.</p>");
        builder.CloseElement();

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "nm-field");
        builder.AddMarkupContent(59, "<label class=\"nm-label\" for=\"ssh-openssh\">OpenSSH, built into Windows, macOS and Linux</label>");
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "nm-input-row");
        builder.OpenElement(62, "input");
        builder.AddAttribute(63, "id", "ssh-openssh");
        builder.AddAttribute(64, "class", "nm-input nm-num");
        builder.AddAttribute(65, "readonly");
        builder.AddAttribute(66, "value", target.OpenSshCommand);
        builder.CloseElement();
        builder.OpenElement(68, "button");
        builder.AddAttribute(69, "type", "button");
        builder.AddAttribute(70, "class", "nm-btn nm-btn-sm");
        // The lambda captures the command string of the target this render was built from, so Copy
        // puts exactly the value shown in the readonly input on the clipboard.
        builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyAsync(target.OpenSshCommand)));
        builder.AddContent(72, "Copy");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "nm-field");
        builder.AddMarkupContent(75, "<label class=\"nm-label\" for=\"ssh-putty\">PuTTY</label>");
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "nm-input-row");
        builder.OpenElement(78, "input");
        builder.AddAttribute(79, "id", "ssh-putty");
        builder.AddAttribute(80, "class", "nm-input nm-num");
        builder.AddAttribute(81, "readonly");
        builder.AddAttribute(82, "value", target.PuttyCommand);
        builder.CloseElement();
        builder.OpenElement(84, "button");
        builder.AddAttribute(85, "type", "button");
        builder.AddAttribute(86, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyAsync(target.PuttyCommand)));
        builder.AddContent(88, "Copy");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(89,
            "<p class=\"nm-hint\">NetMon's own collectors only ever read from a device over SSH. What you do "
            + "in a session - in NetMon's terminal or your own client - is between you and "
            + "the device, and NetMon does not record it.</p>");
    }

    /// <summary>
    /// Builds the target at most once per open device, unless the previous build gave nothing.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Clearing `_builtFor` as well as `_target` makes a later reopen of the same device
        // rebuild everything instead of hitting the skip below.
        if (Device == null)
        {
            _target = null;
            _builtFor = 0;
            return;
        }

        // The skip needs both conditions. If the last build for this Id produced no target, each
        // later parameter set tries again and reads the credential again.
        if (_builtFor == Device.Id && _target != null)
        {
            return;
        }

        // Recorded before the awaits. A parameter set that arrives while this one is still loading
        // therefore sees the same Id, but `_target` is still null, so it goes on to build as well.
        _builtFor = Device.Id;
        // The permission is resolved before the credential so that `SshLaunch.For` can decide from
        // the flag whether the username may be used.
        _maySeeCredentials = await MaySeeCredentialsAsync();
        // A credential passed in by the caller wins. For example, with `CliCredential` null and
        // `CliCredentialId` 7, the credential is read from the repository. With `CliCredentialId`
        // null, no read happens and `_credential` stays null.
        _credential = CliCredential ?? await LoadCredentialAsync(Device.CliCredentialId);
        _target = SshLaunch.For(Device, _credential, _maySeeCredentials);
    }

    /// <summary>
    /// The checks run in a fixed order: permission first, then whether a credential exists, then
    /// its type. A user without the permission sees the role message even when the device has no
    /// credential, so the reason never reveals what is stored.
    /// </summary>
    private string NoUsernameReason
    {
        get
        {
            if (!_maySeeCredentials)
            {
                return "Your role cannot view stored credentials, so NetMon has not filled the account in.";
            }

            if (_credential == null)
            {
                return "This device has no CLI credential assigned, so NetMon holds no account for it.";
            }

            return SshLaunch.IsSshCredential(_credential)
                ? "The credential assigned to this device has no username set."
                : $"The credential assigned to this device is for {_credential.Type}, not SSH.";
        }
    }

    /// <summary>
    /// The username on its own is not a secret it could hand over, but it
    /// must not appear behind a role that has been denied the credential
    /// itself.
    /// </summary>
    private async Task<bool> MaySeeCredentialsAsync()
    {
        // With no cascading authentication state, the user is treated as not allowed to see
        // credentials.
        if (AuthenticationState == null)
        {
            return false;
        }

        var state = await AuthenticationState;
        // Either claim grants access. The super claim counts only when its value is exactly
        // "true"; other values fall through to the `CredentialView` check.
        return state.User.HasClaim("netmon:super", "true")
            || state.User.HasClaim("netmon:perm", "CredentialView");
    }

    /// <summary>
    /// Opens its own async scope because the repository is resolved per scope, and disposes the
    /// scope once the read completes.
    /// </summary>
    private async Task<DeviceCredential?> LoadCredentialAsync(int? credentialId)
    {
        if (credentialId == null)
        {
            return null;
        }

        try
        {
            await using var scope = ScopeFactory.CreateAsyncScope();
            var repo = scope.ServiceProvider.GetRequiredService<IRepository<DeviceCredential>>();
            return await repo.GetByIdAsync(credentialId.Value);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private async Task CopyAsync(string text)
    {
        try
        {
            // Expects the page's `netmon.copyToClipboard` function to return false when the
            // browser refuses. That case falls through to the warning below, not the error toast.
            if (await JS.InvokeAsync<bool>("netmon.copyToClipboard", text))
            {
                Toast.Success("Copied.");
                return;
            }
        }
        catch (JSDisconnectedException)
        {
            // The operator closed the tab mid-click. There is no one left
            // to tell.
            return;
        }
        catch (Exception ex)
        {
            // Any other interop failure is shown to the operator as its message instead of being
            // thrown out of the click handler.
            Toast.Error(ex.Message);
            return;
        }

        Toast.Warning("The browser would not allow the copy. Select the text and copy it.");
    }

    /// <summary>
    /// Clears the cached target before notifying the parent, so that opening the same device later
    /// rebuilds the port, the account and the commands.
    /// </summary>
    private Task CloseAsync()
    {
        _target = null;
        _builtFor = 0;
        return OnClose.InvokeAsync();
    }

    private static string Invariant(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
