/*
 * Builds the settings page's tab strip and two of its tabs. It works out which tabs the signed-in
 * user may see from four permission checks and picks the starting tab from the query string. It
 * also renders the packet-capture tooling card and the account card by hand with a render tree
 * builder. OnInitializedAsync must set the permission flags before VisibleTabs is read, because
 * the tab list is computed from them on every access. It then loads the chosen tab through
 * LoadTabAsync, which SelectTabAsync also calls on later clicks. Both fragments read shared page
 * state such as _busy, _wireshark, _update and the password fields, which the handlers they wire
 * up change.
 */
using System.Globalization;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;
using NetMon.Web.Components.Shared;

namespace NetMon.Web.Components.Pages;

public partial class Settings : NetMonPage, IDisposable
{
    /// <summary>
    /// Each value is one tab; ResolveTab maps query strings onto these values, and VisibleTabs
    /// lists them in the same order as they are declared here.
    /// </summary>
    private enum Tab
    {
        System,
        Credentials,
        Notifications,
        LogProfiles,
        Templates,
        Capture,
        Account,
    }

    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;

    /// <summary>
    /// Used by AllowedAsync to evaluate each permission as a named authorization policy.
    /// </summary>
    [Inject] private IAuthorizationService Authorization { get; set; } = null!;

    /// <summary>
    /// Read from the tab query parameter and matched without regard to case by ResolveTab; an
    /// absent or unknown value means System, which OnInitializedAsync may still replace.
    /// </summary>
    [SupplyParameterFromQuery(Name = "tab")]
    public string? TabQuery { get; set; }

    /// <summary>
    /// When true, OnInitializedAsync opens the page on My account whatever the tab parameter says.
    /// </summary>
    [SupplyParameterFromQuery(Name = "mustChange")]
    public bool MustChangeQuery { get; set; }

    /// <summary>
    /// Rebuilt as a new list on each read, so it always reflects the current permission flags.
    /// SettingsView gates four tabs, CredentialView and NotificationEdit gate one each, and My
    /// account is always appended last, so the list is never empty. For example, a user holding
    /// only NotificationEdit sees Notifications and My account.
    /// </summary>
    private IReadOnlyList<(Tab Tab, string Label)> VisibleTabs
    {
        get
        {
            var visible = new List<(Tab, string)>();
            if (_canViewSettings)
            {
                visible.Add((Tab.System, "System"));
            }

            if (_canViewCredentials)
            {
                visible.Add((Tab.Credentials, "Credentials"));
            }

            if (_canEditNotifications)
            {
                visible.Add((Tab.Notifications, "Notifications"));
            }

            if (_canViewSettings)
            {
                visible.Add((Tab.LogProfiles, "Log profiles"));
                visible.Add((Tab.Templates, "Templates and MIBs"));
                visible.Add((Tab.Capture, "Packet capture"));
            }

            visible.Add((Tab.Account, "My account"));

            return visible;
        }
    }

    private IReadOnlyList<Setting> FilteredSettings
    {
        get
        {
            // An empty search returns the loaded list itself, without a copy.
            if (_settingSearch.Length == 0)
            {
                return _settings;
            }

            // Trimming happens after the length check, so a search of only spaces becomes an empty
            // term; Contains matches that against every string, and a copy of the whole list comes
            // back.
            var term = _settingSearch.Trim();
            // Case-insensitive substring match on key, description or category, where a null
            // description never matches. For the search " snmp ", the trimmed term "snmp" matches
            // a key such as "Snmp.Timeout".
            return _settings
                .Where(s => s.Key.Contains(term, StringComparison.OrdinalIgnoreCase)
                            || (s.Description?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                            || s.Category.Contains(term, StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }
    }

    /// <summary>
    /// Describes the pending edits for the dirty marker: 0 gives an empty string, 1 the singular
    /// form, and 3 gives "3 unsaved changes", with the number formatted independently of culture.
    /// </summary>
    private string DirtyLabel => _edits.Count switch
    {
        0 => string.Empty,
        1 => "1 unsaved change",
        _ => $"{_edits.Count.ToString(CultureInfo.InvariantCulture)} unsaved changes",
    };

    protected override async Task OnInitializedAsync()
    {
        var state = await AuthState.GetAuthenticationStateAsync();
        var user = state.User;
        // Falls back to a dash when the identity has no name; the account tab shows this value.
        _username = user.Identity?.Name ?? "—";
        // Only the first role claim is kept.
        _roleName = user.FindFirst(ClaimTypes.Role)?.Value;
        // The user id comes from the netmon:uid claim; a missing or non-integer claim yields 0.
        _userId = int.TryParse(
            user.FindFirst("netmon:uid")?.Value,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var id)
            ? id
            : 0;

        // These flags must be set before VisibleTabs is read below, because that list is computed
        // from them.
        _canViewSettings = await AllowedAsync(user, Permission.SettingsView);
        _canEditSettings = await AllowedAsync(user, Permission.SettingsEdit);
        _canViewCredentials = await AllowedAsync(user, Permission.CredentialView);
        _canEditNotifications = await AllowedAsync(user, Permission.NotificationEdit);

        _mustChangePassword = MustChangeQuery;

        // ResolveTab never fails; it turns anything unrecognised into System, which the visibility
        // check below can still replace.
        _tab = ResolveTab(TabQuery);
        if (_mustChangePassword)
        {
            // The guard in Routes sends every other page back to this URL, so
            // the page must open on the one tab a pending change is allowed to
            // use.
            _tab = Tab.Account;
        }
        else if (!VisibleTabs.Any(t => t.Tab == _tab))
        {
            // Index 0 always exists because My account is always in the list. For example, a user
            // with only NotificationEdit who opens tab=credentials lands on Notifications.
            _tab = VisibleTabs[0].Tab;
        }

        // Only the starting tab's data is loaded here; other tabs load through SelectTabAsync when
        // they are picked.
        await LoadTabAsync(_tab);
    }

    private async Task<bool> AllowedAsync(ClaimsPrincipal user, Permission permission)
    {
        // The permission's enum name serves as the policy name, the same name that the
        // AuthorizeView blocks in the capture tab pass through nameof.
        var result = await Authorization.AuthorizeAsync(user, permission.ToString());
        return result.Succeeded;
    }

    /// <summary>
    /// Lower-cases with the invariant culture, so "Capture" and "CAPTURE" both give Capture.
    /// "log-profiles" is accepted as an alias, and null, "system" or any unknown value gives
    /// System.
    /// </summary>
    private static Tab ResolveTab(string? value) => value?.ToLowerInvariant() switch
    {
        "credentials" => Tab.Credentials,
        "notifications" => Tab.Notifications,
        "logprofiles" or "log-profiles" => Tab.LogProfiles,
        "templates" => Tab.Templates,
        "capture" => Tab.Capture,
        "account" => Tab.Account,
        _ => Tab.System,
    };

    private async Task SelectTabAsync(Tab tab)
    {
        // Clicking the tab that is already open returns without reloading its data.
        if (_tab == tab)
        {
            return;
        }

        // The selection changes before LoadTabAsync is awaited, so the tab strip already reflects
        // the new tab while its data loads.
        _tab = tab;
        await LoadTabAsync(tab);
    }

    /// <summary>The capture fragment. Shown only with SettingsView.</summary>
    private RenderFragment CaptureTab => builder =>
    {
        // Sequence numbers are fixed literals that must stay unique and unchanged within this
        // fragment, because the renderer diffs by them; the nested ChildContent lambdas continue
        // the same numbering.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nm-mt");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "nm-card");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "nm-card-head");
        builder.AddMarkupContent(6, "<span class=\"nm-bold\">Wireshark tooling</span>\n<span class=\"nm-spacer\"></span>\n");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "class", "nm-btn nm-btn-sm");
        // Runs detection again; the button is disabled while _busy is set, so it cannot be clicked
        // while another action runs.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DetectWiresharkAsync));
        builder.AddAttribute(11, "disabled", _busy);
        builder.AddContent(12, "Detect again");
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n");
        // Only users who pass the SettingsEdit policy get the update-check button. The policy name
        // matches the one AllowedAsync evaluates for _canEditSettings.
        builder.OpenComponent<AuthorizeView>(14);
        builder.AddAttribute(15, "Policy", nameof(Permission.SettingsEdit));
        builder.AddAttribute(16, "ChildContent", (RenderFragment<AuthenticationState>)(_ => inner =>
        {
            inner.OpenElement(17, "button");
            inner.AddAttribute(18, "type", "button");
            inner.AddAttribute(19, "class", "nm-btn nm-btn-sm");
            inner.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckWiresharkUpdateAsync));
            inner.AddAttribute(21, "disabled", _busy);
            inner.AddContent(22, "Check for an update");
            inner.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n\n");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "nm-card-body");
        // Until detection has stored a result, a loading block takes the place of the whole
        // details body.
        if (_wireshark is null)
        {
            builder.OpenComponent<LoadingBlock>(26);
            builder.AddAttribute(27, "Loading", true);
            builder.AddAttribute(28, "Message", "Looking for Wireshark");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "nm-row");
            builder.OpenElement(31, "span");
            // The badge colour ranks capability: able to capture gives up, able only to analyse
            // gives warn, and anything else gives down.
            builder.AddAttribute(32, "class", "nm-badge " + (_wireshark.CanCapture ? "up" : _wireshark.CanAnalyze ? "warn" : "down"));
            builder.AddContent(33, _wireshark.State);
            builder.CloseElement();
            // The version line appears only when the tools are installed; an installed set with no
            // known version reads "unknown".
            if (_wireshark.IsInstalled)
            {
                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "nm-small nm-muted");
                builder.AddContent(36, "Version ");
                builder.AddContent(37, _wireshark.Version ?? "unknown");
                builder.CloseElement();
            }

            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(_wireshark.StatusMessage))
            {
                builder.OpenElement(38, "div");
                // A status message is styled as a warning when capture still works and as an error
                // otherwise.
                builder.AddAttribute(39, "class", "nm-alert " + (_wireshark.CanCapture ? "warn" : "danger") + " nm-mt");
                builder.AddAttribute(40, "role", "status");
                builder.AddContent(41, _wireshark.StatusMessage);
                builder.CloseElement();
            }

            builder.OpenElement(42, "dl");
            builder.AddAttribute(43, "class", "nm-dl nm-mt");

            builder.AddMarkupContent(44, "<dt>Install directory</dt>\n");
            builder.OpenElement(45, "dd");
            builder.AddAttribute(46, "class", "nm-num nm-truncate");
            builder.AddContent(47, _wireshark.InstallDirectory ?? "—");
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n\n");

            builder.AddMarkupContent(49, "<dt>dumpcap</dt>\n");
            builder.OpenElement(50, "dd");
            builder.AddAttribute(51, "class", "nm-num nm-truncate");
            // Each tool path falls back to "not found" when detection did not locate that tool.
            builder.AddContent(52, _wireshark.DumpcapPath ?? "not found");
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n\n");

            builder.AddMarkupContent(54, "<dt>tshark</dt>\n");
            builder.OpenElement(55, "dd");
            builder.AddAttribute(56, "class", "nm-num nm-truncate");
            builder.AddContent(57, _wireshark.TsharkPath ?? "not found");
            builder.CloseElement();
            builder.AddMarkupContent(58, "\n\n");

            builder.AddMarkupContent(59, "<dt>editcap</dt>\n");
            builder.OpenElement(60, "dd");
            builder.AddAttribute(61, "class", "nm-num nm-truncate");
            builder.AddContent(62, _wireshark.EditcapPath ?? "not found");
            builder.CloseElement();
            builder.AddMarkupContent(63, "\n\n");

            builder.AddMarkupContent(64, "<dt>capinfos</dt>\n");
            builder.OpenElement(65, "dd");
            builder.AddAttribute(66, "class", "nm-num nm-truncate");
            builder.AddContent(67, _wireshark.CapinfosPath ?? "not found");
            builder.CloseElement();
            builder.AddMarkupContent(68, "\n\n");

            builder.AddMarkupContent(69, "<dt>Capture driver</dt>\n");
            builder.OpenElement(70, "dd");
            // Without the capture driver the row says no interface can be opened. With it, a
            // missing name shows "present" and a missing version shows nothing.
            if (_wireshark.CaptureDriverInstalled)
            {
                builder.OpenElement(71, "span");
                builder.AddContent(72, _wireshark.CaptureDriverName ?? "present");
                builder.AddContent(73, " ");
                builder.AddContent(74, _wireshark.CaptureDriverVersion ?? string.Empty);
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(75, "<span class=\"nm-error\">not installed — no interface can be opened</span>");
            }

            builder.CloseElement();
            builder.AddMarkupContent(76, "\n\n");

            builder.AddMarkupContent(77, "<dt>Detected</dt>\n");
            builder.OpenElement(78, "dd");
            // The tooltip carries the full UTC time, and the visible text shows the relative age.
            builder.AddAttribute(79, "title", Shared.Formatting.FormatUtc(_wireshark.DetectedUtc));
            builder.AddContent(80, Shared.Formatting.FormatRelative(_wireshark.DetectedUtc));
            builder.CloseElement();

            builder.CloseElement();

            // The update alert appears only once an update check has stored a result.
            if (_update is not null)
            {
                builder.OpenElement(81, "div");
                // An error outranks an available update, so a failed check shows danger even if
                // UpdateAvailable is set; otherwise an update gives warn and a current install
                // gives success.
                builder.AddAttribute(82, "class", "nm-alert " + (_update.Error is not null ? "danger" : _update.UpdateAvailable ? "warn" : "success") + " nm-mt");
                builder.AddAttribute(83, "role", "status");
                if (_update.Error is not null)
                {
                    builder.OpenElement(84, "span");
                    builder.AddContent(85, "The update check failed: ");
                    builder.AddContent(86, _update.Error);
                    builder.CloseElement();
                }
                else if (_update.UpdateAvailable)
                {
                    builder.OpenElement(87, "span");
                    builder.AddMarkupContent(88, "\nWireshark ");
                    builder.AddContent(89, _update.LatestVersion);
                    builder.AddContent(90, " is available; this host has ");
                    builder.AddContent(91, _update.InstalledVersion ?? "none");
                    builder.AddMarkupContent(92, ".\n");
                    builder.CloseElement();
                    builder.AddMarkupContent(93, "\n");
                    // Like the check button, the install button is rendered only for users who
                    // pass SettingsEdit.
                    builder.OpenComponent<AuthorizeView>(94);
                    builder.AddAttribute(95, "Policy", nameof(Permission.SettingsEdit));
                    builder.AddAttribute(96, "ChildContent", (RenderFragment<AuthenticationState>)(_ => inner =>
                    {
                        inner.OpenElement(97, "button");
                        inner.AddAttribute(98, "type", "button");
                        inner.AddAttribute(99, "class", "nm-btn nm-btn-sm");
                        inner.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartWiresharkUpdateAsync));
                        inner.AddAttribute(101, "disabled", _busy);
                        inner.AddMarkupContent(102, "\nInstall it\n");
                        inner.CloseElement();
                    }));
                    builder.CloseComponent();
                    // The release notes link is emitted only when a URL came back. It opens in a
                    // new tab, and noreferrer noopener withhold the referrer and the opener window
                    // from that page.
                    if (!string.IsNullOrWhiteSpace(_update.ReleaseNotesUrl))
                    {
                        builder.OpenElement(103, "a");
                        builder.AddAttribute(104, "class", "nm-btn nm-btn-ghost nm-btn-sm");
                        builder.AddAttribute(105, "href", _update.ReleaseNotesUrl);
                        builder.AddAttribute(106, "target", "_blank");
                        builder.AddAttribute(107, "rel", "noreferrer noopener");
                        builder.AddMarkupContent(108, "\nRelease notes\n");
                        builder.CloseElement();
                    }
                }
                else
                {
                    builder.OpenElement(109, "span");
                    builder.AddContent(110, "Wireshark ");
                    builder.AddContent(111, _update.InstalledVersion ?? "—");
                    builder.AddContent(112, " is the current release.");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.AddMarkupContent(113,
                "<p class=\"nm-hint nm-mt\">\n" +
                "Wireshark and Npcap are separate products with their own licences and are\n" +
                "not distributed with NetMon. NetMon runs their command line tools as\n" +
                "external processes, which is why an update to Wireshark applies here\n" +
                "without a NetMon update.\n" +
                "</p>");
        }

        // Closes the card body, the card and the outer wrapper opened at the top of the fragment.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// The session-level tab, shown to everyone.
    /// </summary>
    private RenderFragment AccountTab => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nm-mt");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "nm-card nm-content-narrow");
        builder.AddMarkupContent(4, "<div class=\"nm-card-head\"><span class=\"nm-bold\">Change your password</span></div>\n");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "nm-card-body");
        // A failed change shows its message above the fields, and role alert makes assistive
        // technology announce it.
        if (_passwordError is not null)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "nm-alert danger");
            builder.AddAttribute(9, "role", "alert");
            builder.AddContent(10, _passwordError);
            builder.CloseElement();
        }

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "nm-field");
        builder.AddMarkupContent(13, "<label class=\"nm-label\" for=\"account-current\">Current password</label>\n");
        builder.OpenElement(14, "input");
        builder.AddAttribute(15, "id", "account-current");
        builder.AddAttribute(16, "class", "nm-input");
        builder.AddAttribute(17, "type", "password");
        // The autocomplete values let password managers tell the current password apart from the
        // new one.
        builder.AddAttribute(18, "autocomplete", "current-password");
        // Each field is a hand-written two-way binding: value displays the field and oninput
        // writes every keystroke back. SetUpdatesAttributeName tells the renderer that this event
        // updates value, so the diff accounts for what the browser already holds.
        builder.AddAttribute(19, "value", BindConverter.FormatValue(_currentPassword));
        builder.AddAttribute(20, "oninput", EventCallback.Factory.CreateBinder(this, value => _currentPassword = value, _currentPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n\n");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "nm-field");
        builder.AddMarkupContent(24, "<label class=\"nm-label\" for=\"account-new\">New password</label>\n");
        builder.OpenElement(25, "input");
        builder.AddAttribute(26, "id", "account-new");
        builder.AddAttribute(27, "class", "nm-input");
        builder.AddAttribute(28, "type", "password");
        builder.AddAttribute(29, "autocomplete", "new-password");
        builder.AddAttribute(30, "value", BindConverter.FormatValue(_newPassword));
        builder.AddAttribute(31, "oninput", EventCallback.Factory.CreateBinder(this, value => _newPassword = value, _newPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n\n");

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "nm-field");
        builder.AddMarkupContent(35, "<label class=\"nm-label\" for=\"account-confirm\">New password again</label>\n");
        builder.OpenElement(36, "input");
        builder.AddAttribute(37, "id", "account-confirm");
        builder.AddAttribute(38, "class", "nm-input");
        builder.AddAttribute(39, "type", "password");
        builder.AddAttribute(40, "autocomplete", "new-password");
        builder.AddAttribute(41, "value", BindConverter.FormatValue(_confirmPassword));
        builder.AddAttribute(42, "oninput", EventCallback.Factory.CreateBinder(this, value => _confirmPassword = value, _confirmPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // The rules list is left out entirely when no rules are loaded.
        if (_passwordRules.Count > 0)
        {
            builder.OpenElement(43, "ul");
            builder.AddAttribute(44, "class", "nm-small nm-muted");
            foreach (var rule in _passwordRules)
            {
                builder.OpenElement(45, "li");
                builder.AddContent(46, rule);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "nm-row nm-mt");
        builder.AddMarkupContent(49, "<span class=\"nm-spacer\"></span>\n");
        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "type", "button");
        builder.AddAttribute(52, "class", "nm-btn nm-btn-primary");
        // ChangePasswordAsync works from the three bound fields; while _busy is set, the button is
        // disabled and relabelled "Changing".
        builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChangePasswordAsync));
        builder.AddAttribute(54, "disabled", _busy);
        builder.AddContent(55, _busy ? "Changing" : "Change my password");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(56, "\n\n");

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "nm-card nm-content-narrow nm-mt");
        builder.AddMarkupContent(59, "<div class=\"nm-card-head\"><span class=\"nm-bold\">This session</span></div>\n");
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "nm-card-body");
        builder.OpenElement(62, "dl");
        builder.AddAttribute(63, "class", "nm-dl");
        builder.AddMarkupContent(64, "<dt>Signed in as</dt>\n");
        builder.OpenElement(65, "dd");
        // Shows the name captured in OnInitializedAsync, or a dash when the identity had none.
        builder.AddContent(66, _username);
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n\n");
        builder.AddMarkupContent(68, "<dt>Role</dt>\n");
        builder.OpenElement(69, "dd");
        // Shows a dash when the user carried no role claim.
        builder.AddContent(70, _roleName ?? "—");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n\n");
        builder.AddMarkupContent(72,
            "<p class=\"nm-hint\">\n" +
            "Sessions on other browsers, and personal API tokens, are managed on the\n" +
            "<a href=\"/users\">Users</a> page by an administrator.\n" +
            "</p>");
        builder.CloseElement();
        builder.CloseElement();

        // Closes the outer wrapper opened at sequence 0.
        builder.CloseElement();
    };
}
