/*
 * Builds three tabs of the Settings page by hand with RenderTreeBuilder: system settings, device
 * credential profiles and notification rules. Each tab is a RenderFragment property that reads the
 * page's shared state (_settings, _edits, _credentials, _notifications, _busy, _testDelivery) when
 * it renders and writes none of it directly. Edits and button clicks go to page methods such as
 * SetBool, SetText, OpenCredentialEdit and SendTestAsync, which the tab markup only calls.
 * Sequence numbers are fixed for each source position, so Blazor's diff can match frames between
 * renders; inside loops the same numbers repeat once per row.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using NetMon.Web.Components.Shared;

namespace NetMon.Web.Components.Pages
{
    public partial class Settings : NetMonPage, IDisposable
    {
        /// <summary>
        /// The System tab: every settings-table row, grouped by category, with an
        /// input shaped to its data type.
        /// </summary>
        private RenderFragment SystemTab => builder =>
        {
            // Outer wrapper for the whole tab; it is closed by the last CloseElement at the end of
            // this fragment, after the LoadingBlock component.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "nm-mt");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "nm-search");
            builder.OpenElement(4, "input");
            builder.AddAttribute(5, "class", "nm-input");
            builder.AddAttribute(6, "type", "search");
            builder.AddAttribute(7, "placeholder", "Search settings by key or description");
            // The input shows the current search text, so a re-render keeps what the user typed
            // instead of clearing the box.
            builder.AddAttribute(8, "value", _settingSearch);
            // oninput fires on every keystroke, unlike the onchange handlers below. Passing this
            // as the receiver routes the event through the page, so the list re-renders from
            // FilteredSettings after each keystroke.
            builder.AddAttribute(9, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // A null event value becomes an empty string, so _settingSearch itself is never
                // null.
                _settingSearch = e.Value?.ToString() ?? string.Empty;
            }));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(10, " ");
            builder.OpenComponent<LoadingBlock>(11);
            // The spinner shows only while loading and no settings are held yet, so a reload over
            // an existing list leaves the rows visible.
            builder.AddComponentParameter(12, "Loading", Loading && _settings.Count == 0);
            builder.AddComponentParameter(13, "Message", "Reading the settings");
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(content =>
            {
                // Shown both when the search matches nothing and when there are no settings at
                // all; the return skips the grouping below.
                if (FilteredSettings.Count == 0)
                {
                    content.OpenComponent<EmptyState>(0);
                    content.AddComponentParameter(1, "Title", "No settings match");
                    content.AddComponentParameter(2, "Description", "Clear the search to see every setting NetMon keeps in the database.");
                    content.CloseComponent();
                    return;
                }

                // Groups by Category and sorts the groups case-insensitively, so "network" and
                // "Network" sort next to each other. They still form two separate groups because
                // GroupBy compares the keys exactly.
                var groups = FilteredSettings
                    .GroupBy(s => s.Category)
                    .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

                foreach (var group in groups)
                {
                    // One card per category: a head holding the category name and a body holding
                    // one field per setting.
                    content.OpenElement(3, "div");
                    content.AddAttribute(4, "class", "nm-card nm-mt");
                    content.OpenElement(5, "div");
                    content.AddAttribute(6, "class", "nm-card-head");
                    content.OpenElement(7, "span");
                    content.AddAttribute(8, "class", "nm-bold");
                    content.AddContent(9, group.Key);
                    content.CloseElement();
                    content.CloseElement();
                    content.AddMarkupContent(10, " ");
                    content.OpenElement(11, "div");
                    content.AddAttribute(12, "class", "nm-card-body");

                    // Within a card, settings are sorted by key, also ignoring case.
                    foreach (var setting in group.OrderBy(s => s.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        // Each loop iteration declares a fresh setting variable, so every handler
                        // below captures and acts on its own row's key.
                        content.OpenElement(13, "div");
                        content.AddAttribute(14, "class", "nm-field");

                        content.OpenElement(15, "label");
                        content.AddAttribute(16, "class", "nm-label");
                        // The label's for and the input's id both come from FieldId(setting.Key),
                        // so clicking the key text focuses the matching control.
                        content.AddAttribute(17, "for", FieldId(setting.Key));
                        content.AddContent(18, setting.Key);
                        // The "changed" chip appears while the key has an unsaved entry in _edits,
                        // so it disappears once that entry is removed.
                        if (_edits.ContainsKey(setting.Key))
                        {
                            content.AddMarkupContent(19, "<span class=\"nm-chip\" title=\"Not saved yet\">changed</span>");
                        }
                        if (setting.RequiresRestart)
                        {
                            content.AddMarkupContent(20, "<span class=\"nm-chip\" title=\"The service must be restarted before this takes effect\">restart</span>");
                        }
                        content.CloseElement();

                        // DataType is lower-cased before the switch, so "Bool" and "BOOL" both
                        // reach the checkbox case. Any type not listed here falls through to a
                        // plain text input.
                        switch (setting.DataType.ToLowerInvariant())
                        {
                            case "bool":
                                content.OpenElement(21, "label");
                                content.AddAttribute(22, "class", "nm-check");
                                content.OpenElement(23, "input");
                                content.AddAttribute(24, "id", FieldId(setting.Key));
                                content.AddAttribute(25, "type", "checkbox");
                                // Blazor writes a boolean attribute only when its value is true,
                                // so false leaves the checkbox unchecked. The same applies to
                                // disabled, which appears only when _canEditSettings is false.
                                content.AddAttribute(26, "checked", BoolValue(setting));
                                content.AddAttribute(27, "disabled", !_canEditSettings);
                                content.AddAttribute(28, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                                {
                                    // The raw event value is handed to SetBool unconverted;
                                    // turning it into a bool is left to SetBool.
                                    SetBool(setting.Key, e.Value);
                                }));
                                content.CloseElement();
                                content.AddMarkupContent(29, " ");
                                content.OpenElement(30, "span");
                                // The caption reads BoolValue again rather than the event value,
                                // so it follows whatever SetBool stored once the page re-renders.
                                content.AddContent(31, BoolValue(setting) ? "Enabled" : "Disabled");
                                content.CloseElement();
                                content.CloseElement();
                                break;

                            // All three numeric types share one number input. The browser only
                            // restricts what can be typed, and the entered text is passed to
                            // SetText like any other text.
                            case "int":
                            case "long":
                            case "double":
                                content.OpenElement(32, "input");
                                content.AddAttribute(33, "id", FieldId(setting.Key));
                                content.AddAttribute(34, "class", "nm-input nm-num");
                                content.AddAttribute(35, "type", "number");
                                content.AddAttribute(36, "value", TextValue(setting));
                                content.AddAttribute(37, "disabled", !_canEditSettings);
                                // onchange fires when the field is committed (blur or Enter), not
                                // on each keystroke, so a setting changes once per edit.
                                content.AddAttribute(38, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                                {
                                    SetText(setting.Key, e.Value);
                                }));
                                content.CloseElement();
                                break;

                            case "json":
                                content.OpenElement(39, "textarea");
                                content.AddAttribute(40, "id", FieldId(setting.Key));
                                content.AddAttribute(41, "class", "nm-textarea nm-num");
                                content.AddAttribute(42, "rows", "4");
                                content.AddAttribute(43, "disabled", !_canEditSettings);
                                content.AddAttribute(44, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                                {
                                    SetText(setting.Key, e.Value);
                                }));
                                // A textarea takes its value as child content, not a value
                                // attribute, so TextValue is written between its tags.
                                content.AddContent(45, TextValue(setting));
                                content.CloseElement();
                                break;

                            // The secret input never receives a value attribute, so the stored
                            // secret is not written into the page. The placeholder only shows
                            // whether one exists.
                            case "secret":
                                content.OpenElement(46, "input");
                                content.AddAttribute(47, "id", FieldId(setting.Key));
                                content.AddAttribute(48, "class", "nm-input");
                                content.AddAttribute(49, "type", "password");
                                // new-password tells the browser not to fill the box with a saved
                                // login password.
                                content.AddAttribute(50, "autocomplete", "new-password");
                                // SecretPlaceholder is shown when HasSecret reports a stored
                                // value, and "not set" otherwise. Leaving the box untouched raises
                                // no change event, so nothing is sent to SetText.
                                content.AddAttribute(51, "placeholder", HasSecret(setting) ? SecretPlaceholder : "not set");
                                content.AddAttribute(52, "disabled", !_canEditSettings);
                                content.AddAttribute(53, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                                {
                                    SetText(setting.Key, e.Value);
                                }));
                                content.CloseElement();
                                break;

                            default:
                                // No type attribute is set, so the browser renders its default
                                // text box.
                                content.OpenElement(54, "input");
                                content.AddAttribute(55, "id", FieldId(setting.Key));
                                content.AddAttribute(56, "class", "nm-input");
                                content.AddAttribute(57, "value", TextValue(setting));
                                content.AddAttribute(58, "disabled", !_canEditSettings);
                                content.AddAttribute(59, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                                {
                                    SetText(setting.Key, e.Value);
                                }));
                                content.CloseElement();
                                break;
                        }

                        // A blank or whitespace-only description renders no hint paragraph at all.
                        if (!string.IsNullOrWhiteSpace(setting.Description))
                        {
                            content.OpenElement(60, "p");
                            content.AddAttribute(61, "class", "nm-hint");
                            content.AddContent(62, setting.Description);
                            content.CloseElement();
                        }

                        // Closes the nm-field wrapper for this setting.
                        content.CloseElement();
                    }

                    // The first close ends the card body and the second ends the card opened for
                    // this group.
                    content.CloseElement();
                    content.CloseElement();
                }
            }));
            // Closes the LoadingBlock component, then the outer div opened at the top of the tab.
            builder.CloseComponent();
            builder.CloseElement();
        };

        /// <summary>The Device credentials tab: the profiles, with test and edit.</summary>
        private RenderFragment CredentialsTab => builder =>
        {
            // Outer wrapper, closed by the final CloseElement of this fragment.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "nm-mt");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "nm-row");
            builder.AddMarkupContent(4, "<p class=\"nm-muted nm-small\">\n                Secrets are encrypted before they are stored and are never sent back to the\n                browser. Editing a profile without retyping a secret leaves the stored one alone.\n            </p>\n            <span class=\"nm-spacer\"></span>\n            ");
            // AuthorizeView renders its child content only for users who satisfy the
            // CredentialEdit policy; for everyone else the add button is absent. The
            // authentication-state argument is not used.
            builder.OpenComponent<AuthorizeView>(5);
            builder.AddComponentParameter(6, "Policy", "CredentialEdit");
            builder.AddAttribute(7, "ChildContent", (RenderFragment<AuthenticationState>)(credentialAdd => add =>
            {
                add.OpenElement(0, "button");
                add.AddAttribute(1, "type", "button");
                add.AddAttribute(2, "class", "nm-btn nm-btn-primary nm-btn-sm");
                add.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCredentialCreate));
                add.AddContent(4, "Add a profile");
                add.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            // With no profiles the table is skipped entirely and only the empty state is shown.
            if (_credentials.Count == 0)
            {
                builder.OpenComponent<EmptyState>(8);
                builder.AddComponentParameter(9, "Title", "No credential profiles");
                builder.AddComponentParameter(10, "Description", "A profile holds the SNMP community, SNMP v3 user, SSH login or API token used to reach a group of devices.");
                builder.CloseComponent();
            }
            else
            {
                // The three elements opened here (wrapper, table, tbody) are closed together after
                // the row loop.
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "nm-table-wrap nm-mt");
                builder.OpenElement(13, "table");
                builder.AddAttribute(14, "class", "nm-table");
                builder.AddMarkupContent(15, "<thead><tr><th>Name</th>\n                            <th>Type</th>\n                            <th>Identity</th>\n                            <th class=\"nm-right\">In use by</th>\n                            <th>Discovery</th>\n                            <th>Last used</th>\n                            <th></th></tr></thead>\n                    ");
                builder.OpenElement(16, "tbody");

                foreach (var credential in _credentials)
                {
                    builder.OpenElement(17, "tr");
                    // A null class value makes Blazor omit the attribute, so enabled rows carry no
                    // class and disabled rows are faded.
                    builder.AddAttribute(18, "class", credential.IsEnabled ? null : "nm-faint");

                    builder.OpenElement(19, "td");
                    builder.OpenElement(20, "span");
                    builder.AddAttribute(21, "class", "nm-bold");
                    builder.AddContent(22, credential.Name);
                    builder.CloseElement();
                    if (!string.IsNullOrWhiteSpace(credential.Description))
                    {
                        builder.OpenElement(23, "div");
                        builder.AddAttribute(24, "class", "nm-small nm-muted nm-truncate");
                        builder.AddContent(25, credential.Description);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(26, " ");

                    builder.OpenElement(27, "td");
                    builder.AddContent(28, CredentialTypeLabel(credential.Type));
                    builder.CloseElement();
                    builder.AddMarkupContent(29, " ");

                    builder.OpenElement(30, "td");
                    builder.AddAttribute(31, "class", "nm-truncate");
                    // SecurityName takes precedence over Username; a profile with neither shows a
                    // dash.
                    builder.AddContent(32, credential.SecurityName ?? credential.Username ?? "—");
                    builder.CloseElement();
                    builder.AddMarkupContent(33, " ");

                    builder.OpenElement(34, "td");
                    builder.AddAttribute(35, "class", "nm-right nm-num");
                    builder.AddContent(36, Invariant(credential.UsageCount));
                    builder.CloseElement();
                    builder.AddMarkupContent(37, " ");

                    builder.OpenElement(38, "td");
                    // Profiles left out of discovery show a muted dash instead of the priority
                    // chip.
                    if (credential.UseInDiscovery)
                    {
                        builder.OpenElement(39, "span");
                        builder.AddAttribute(40, "class", "nm-chip");
                        builder.AddAttribute(41, "title", "Lower numbers are tried first");
                        builder.AddContent(42, "priority ");
                        builder.AddContent(43, Invariant(credential.DiscoveryPriority));
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(44, "<span class=\"nm-muted\">—</span>");
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(45, " ");

                    builder.OpenElement(46, "td");
                    builder.AddAttribute(47, "class", "nm-nowrap");
                    // The cell text is the relative time and the tooltip gives the full UTC time
                    // for the same LastUsedUtc value.
                    builder.AddAttribute(48, "title", Formatting.FormatUtc(credential.LastUsedUtc));
                    builder.AddContent(49, Formatting.FormatRelative(credential.LastUsedUtc));
                    builder.CloseElement();
                    builder.AddMarkupContent(50, " ");

                    builder.OpenElement(51, "td");
                    builder.AddAttribute(52, "class", "nm-right nm-nowrap");
                    // Test and Edit are wrapped in the same CredentialEdit policy as the add
                    // button. Each handler captures this row's credential, so the dialog opens for
                    // the row that was clicked.
                    builder.OpenComponent<AuthorizeView>(53);
                    builder.AddComponentParameter(54, "Policy", "CredentialEdit");
                    builder.AddAttribute(55, "ChildContent", (RenderFragment<AuthenticationState>)(credentialRow => actions =>
                    {
                        actions.OpenElement(0, "button");
                        actions.AddAttribute(1, "type", "button");
                        actions.AddAttribute(2, "class", "nm-btn nm-btn-sm");
                        actions.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                        {
                            OpenCredentialTest(credential);
                        }));
                        actions.AddContent(4, "Test");
                        actions.CloseElement();
                        actions.AddMarkupContent(5, " ");
                        actions.OpenElement(6, "button");
                        actions.AddAttribute(7, "type", "button");
                        actions.AddAttribute(8, "class", "nm-btn nm-btn-sm");
                        actions.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                        {
                            OpenCredentialEdit(credential);
                        }));
                        actions.AddContent(10, "Edit");
                        actions.CloseElement();
                    }));
                    builder.CloseComponent();
                    builder.CloseElement();

                    // Closes the row's tr.
                    builder.CloseElement();
                }

                // Closes tbody, then the table, then its wrapper, in that order.
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Closes the tab's outer div.
            builder.CloseElement();
        };

        /// <summary>The Notifications tab: the rules, with send-a-test and edit.</summary>
        private RenderFragment NotificationsTab => builder =>
        {
            // Outer wrapper for the notifications tab, closed at the end of the fragment after the
            // test result banner.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "nm-mt");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "nm-row");
            builder.AddMarkupContent(4, "<p class=\"nm-muted nm-small\">\n                A notification rule decides who hears about an alert, through which channel,\n                and how often. Delivery settings such as the SMTP server live on the System tab.\n            </p>\n            <span class=\"nm-spacer\"></span>\n            ");
            // Same pattern as the credentials tab, but under the NotificationEdit policy.
            builder.OpenComponent<AuthorizeView>(5);
            builder.AddComponentParameter(6, "Policy", "NotificationEdit");
            builder.AddAttribute(7, "ChildContent", (RenderFragment<AuthenticationState>)(notifyAdd => add =>
            {
                add.OpenElement(0, "button");
                add.AddAttribute(1, "type", "button");
                add.AddAttribute(2, "class", "nm-btn nm-btn-primary nm-btn-sm");
                add.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNotificationCreate));
                add.AddContent(4, "Add a rule");
                add.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            // With no rules the table is skipped. The test result banner below is outside this
            // branch, so it can still render.
            if (_notifications.Count == 0)
            {
                builder.OpenComponent<EmptyState>(8);
                builder.AddComponentParameter(9, "Title", "No notification rules");
                builder.AddComponentParameter(10, "Description", "Without a rule, alerts are raised and shown in NetMon but nobody is told about them.");
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "nm-table-wrap nm-mt");
                builder.OpenElement(13, "table");
                builder.AddAttribute(14, "class", "nm-table");
                builder.AddMarkupContent(15, "<thead><tr><th>Rule</th>\n                            <th>Channel</th>\n                            <th>Sends on</th>\n                            <th>From severity</th>\n                            <th>Destination</th>\n                            <th class=\"nm-right\">Sent</th>\n                            <th>Last sent</th>\n                            <th></th></tr></thead>\n                    ");
                builder.OpenElement(16, "tbody");

                foreach (var rule in _notifications)
                {
                    builder.OpenElement(17, "tr");
                    // Disabled rules are faded; enabled rows get no class attribute because the
                    // value is null.
                    builder.AddAttribute(18, "class", rule.IsEnabled ? null : "nm-faint");

                    builder.OpenElement(19, "td");
                    builder.OpenElement(20, "span");
                    builder.AddAttribute(21, "class", "nm-bold");
                    builder.AddContent(22, rule.Name);
                    builder.CloseElement();
                    // A rule's last delivery error is shown under its name. The title repeats the
                    // full text because nm-truncate may cut it short.
                    if (!string.IsNullOrWhiteSpace(rule.LastError))
                    {
                        builder.OpenElement(23, "div");
                        builder.AddAttribute(24, "class", "nm-small nm-error nm-truncate");
                        builder.AddAttribute(25, "title", rule.LastError);
                        builder.AddContent(26, rule.LastError);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(27, " ");

                    builder.OpenElement(28, "td");
                    builder.AddContent(29, ChannelLabel(rule.Channel));
                    builder.CloseElement();
                    builder.AddMarkupContent(30, " ");

                    builder.OpenElement(31, "td");
                    builder.AddAttribute(32, "class", "nm-small");
                    // TriggerSummary turns the rule's trigger mask into the text for the "Sends
                    // on" column.
                    builder.AddContent(33, TriggerSummary(rule.TriggerMask));
                    builder.CloseElement();
                    builder.AddMarkupContent(34, " ");

                    builder.OpenElement(35, "td");
                    builder.OpenComponent<SeverityBadge>(36);
                    // The minimum severity is drawn by the shared SeverityBadge component, not as
                    // plain text.
                    builder.AddComponentParameter(37, "Severity", rule.MinimumSeverity);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(38, " ");

                    builder.OpenElement(39, "td");
                    builder.AddAttribute(40, "class", "nm-truncate");
                    builder.AddContent(41, DestinationSummary(rule));
                    builder.CloseElement();
                    builder.AddMarkupContent(42, " ");

                    builder.OpenElement(43, "td");
                    builder.AddAttribute(44, "class", "nm-right nm-num");
                    builder.AddContent(45, Invariant(rule.SentCount));
                    builder.CloseElement();
                    builder.AddMarkupContent(46, " ");

                    builder.OpenElement(47, "td");
                    builder.AddAttribute(48, "class", "nm-nowrap");
                    builder.AddAttribute(49, "title", Formatting.FormatUtc(rule.LastSentUtc));
                    builder.AddContent(50, Formatting.FormatRelative(rule.LastSentUtc));
                    builder.CloseElement();
                    builder.AddMarkupContent(51, " ");

                    builder.OpenElement(52, "td");
                    builder.AddAttribute(53, "class", "nm-right nm-nowrap");
                    builder.OpenComponent<AuthorizeView>(54);
                    builder.AddComponentParameter(55, "Policy", "NotificationEdit");
                    builder.AddAttribute(56, "ChildContent", (RenderFragment<AuthenticationState>)(notifyRow => actions =>
                    {
                        actions.OpenElement(0, "button");
                        actions.AddAttribute(1, "type", "button");
                        actions.AddAttribute(2, "class", "nm-btn nm-btn-sm");
                        // The lambda returns the Task from SendTestAsync, so the EventCallback
                        // awaits it and the page re-renders once the send finishes.
                        actions.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendTestAsync(rule)));
                        // The button is disabled while _busy is true, so a second test cannot
                        // start during one in progress; the disabled attribute is left out when
                        // _busy is false.
                        actions.AddAttribute(4, "disabled", _busy);
                        actions.AddContent(5, "Send test");
                        actions.CloseElement();
                        actions.AddMarkupContent(6, " ");
                        actions.OpenElement(7, "button");
                        actions.AddAttribute(8, "type", "button");
                        actions.AddAttribute(9, "class", "nm-btn nm-btn-sm");
                        actions.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                        {
                            // The captured rule belongs to this iteration, so Edit opens the row
                            // that was clicked.
                            OpenNotificationEdit(rule);
                        }));
                        actions.AddContent(11, "Edit");
                        actions.CloseElement();
                    }));
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.CloseElement();
                }

                // Closes tbody, table and wrapper, matching the three elements opened before the
                // loop.
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // The banner appears only after a test has produced a result in _testDelivery and
            // stays until that field changes.
            if (_testDelivery is not null)
            {
                builder.OpenElement(57, "div");
                // The class becomes "nm-alert success nm-mt" or "nm-alert danger nm-mt" depending
                // on the outcome.
                builder.AddAttribute(58, "class", "nm-alert " + (_testDelivery.Success ? "success" : "danger") + " nm-mt");
                // role="status" makes the banner a polite live region, so screen readers announce
                // the result when it appears.
                builder.AddAttribute(59, "role", "status");
                if (_testDelivery.Success)
                {
                    builder.OpenElement(60, "span");
                    builder.AddContent(61, "Delivered to ");
                    // A null Target falls back to a generic phrase, so a success reads, for
                    // example, "Delivered to the configured destination in 250 ms."
                    builder.AddContent(62, _testDelivery.Target ?? "the configured destination");
                    builder.AddContent(63, " in ");
                    // Elapsed is given in milliseconds and passed to Formatting.Number with 0 as
                    // the second argument.
                    builder.AddContent(64, Formatting.Number(_testDelivery.Elapsed.TotalMilliseconds, 0));
                    builder.AddContent(65, " ms.");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(66, "span");
                    // When no error text was returned, a generic failure message is shown instead.
                    builder.AddContent(67, _testDelivery.Error ?? "The test could not be delivered.");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Closes the tab's outer div opened at the top of the fragment.
            builder.CloseElement();
        };
    }
}
