/*
 * Renders two tabs of the settings page by writing Blazor render trees by hand: one lists
 * monitoring log profiles and the other lists device templates beside a MIB importer and module
 * list. Both fragments only read component state that other parts of the partial class fill in:
 * _profiles, _templates, _mibs, _mibMessage, _mibFailed and _busy. _templates and _mibs are
 * dereferenced without a null check, so they must be loaded before TemplatesTab renders. Editing
 * controls sit inside AuthorizeView blocks (SettingsEdit or TemplateEdit), and their clicks go to
 * OpenProfileCreate, OpenProfileEdit, ToggleTemplateAsync and OnMibChosenAsync. Every OpenElement
 * or OpenComponent must be closed in reverse order.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NetMon.Web.Components.Shared;

namespace NetMon.Web.Components.Pages;

public partial class Settings : NetMonPage, IDisposable
{
    /// <summary>
    /// Log profiles: what is recorded about the devices a profile covers, which
    /// columns the log shows for it, and how long to keep it. A retention of "0"
    /// means "use the global".
    /// </summary>
    private RenderFragment LogProfilesTab => builder =>
    {
        // Sequence numbers in each fragment start at 0 and are fixed literals, so Blazor's diff
        // can match each call site across renders. New calls need their own unused numbers. This
        // outer div stays open until the last CloseElement of the fragment.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nm-mt");

        // Header row holding the intro text, a spacer, the log link and the add button; it is
        // closed right after the AuthorizeView below.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "nm-row");
        // AddMarkupContent inserts raw HTML without encoding, so only constant strings are passed
        // here, while profile data below goes through AddContent, which encodes text.
        builder.AddMarkupContent(4,
            "<p class=\"nm-muted nm-small\">\n" +
            "                A monitoring log profile decides what NetMon records about the devices it\n" +
            "                covers, which columns the log shows, and how long entries are kept.\n" +
            "            </p>\n" +
            "            <span class=\"nm-spacer\"></span>\n            ");
        builder.AddMarkupContent(5, "<a class=\"nm-btn nm-btn-sm\" href=\"/monitor-log\">Open the log</a>\n            ");
        // AuthorizeView renders its ChildContent only when the current user satisfies the
        // SettingsEdit policy, so other users get no Add button; the AuthenticationState parameter
        // of the lambda is unused.
        builder.OpenComponent<AuthorizeView>(6);
        builder.AddComponentParameter(7, "Policy", "SettingsEdit");
        // The inner builder continues the fragment's numbering from 9 instead of restarting it.
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment<AuthenticationState>)(profileAdd => inner =>
        {
            inner.OpenElement(9, "button");
            inner.AddAttribute(10, "type", "button");
            inner.AddAttribute(11, "class", "nm-btn nm-btn-primary nm-btn-sm");
            // The callback is created with this component as receiver, so the page re-renders
            // after OpenProfileCreate runs.
            inner.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenProfileCreate));
            inner.AddContent(13, "Add a profile");
            inner.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // An empty list shows the EmptyState panel instead of a header-only table; _profiles must
        // already be non-null here because Count is read before the loop.
        if (_profiles.Count == 0)
        {
            builder.OpenComponent<EmptyState>(14);
            builder.AddComponentParameter(15, "Title", "No log profiles");
            builder.AddComponentParameter(16, "Description", "NetMon creates a default profile on first run. Add another to record a group of devices differently.");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "nm-table-wrap nm-mt");
            builder.OpenElement(19, "table");
            builder.AddAttribute(20, "class", "nm-table");
            builder.AddMarkupContent(21,
                "<thead><tr><th>Profile</th>\n" +
                "                            <th>Covers</th>\n" +
                "                            <th>Records</th>\n" +
                "                            <th class=\"nm-right\">Probe</th>\n" +
                "                            <th class=\"nm-right\">Keeps</th>\n" +
                "                            <th>To file</th>\n" +
                "                            <th></th></tr></thead>\n                    ");
            builder.OpenElement(22, "tbody");
            // Every iteration reuses sequence numbers 23 to 58, which is expected inside a loop;
            // no key is set, so rows are matched to profiles by position.
            foreach (var profile in _profiles!)
            {
                builder.OpenElement(23, "tr");
                // A null attribute value makes Blazor leave the class out entirely, so enabled
                // profiles render a plain row and disabled ones are dimmed with nm-faint.
                builder.AddAttribute(24, "class", profile.IsEnabled ? null : "nm-faint");

                builder.OpenElement(25, "td");
                builder.OpenElement(26, "span");
                builder.AddAttribute(27, "class", "nm-bold");
                builder.AddContent(28, profile.Name);
                builder.CloseElement();
                // The description line is added only when it has non-whitespace text, so blank
                // descriptions add no empty div.
                if (!string.IsNullOrWhiteSpace(profile.Description))
                {
                    builder.OpenElement(29, "div");
                    builder.AddAttribute(30, "class", "nm-small nm-muted nm-truncate");
                    builder.AddContent(31, profile.Description);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(32, "td");
                builder.AddAttribute(33, "class", "nm-small");
                // ProfileScope and ProfileRecords produce the Covers and Records cell text, which
                // is added as encoded plain text.
                builder.AddContent(34, ProfileScope(profile));
                builder.CloseElement();

                builder.OpenElement(35, "td");
                builder.AddAttribute(36, "class", "nm-small");
                builder.AddContent(37, ProfileRecords(profile));
                builder.CloseElement();

                builder.OpenElement(38, "td");
                builder.AddAttribute(39, "class", "nm-right nm-num nm-nowrap");
                // The probe cell reads count times payload size: ProbeCount 4 and
                // ProbePayloadBytes 32 render as "4 × 32 B". Both numbers go through Invariant.
                builder.AddContent(40, Invariant(profile.ProbeCount));
                builder.AddMarkupContent(41, " × ");
                builder.AddContent(42, Invariant(profile.ProbePayloadBytes));
                builder.AddMarkupContent(43, " B\n                                ");
                builder.CloseElement();

                builder.OpenElement(44, "td");
                builder.AddAttribute(45, "class", "nm-right nm-num");
                // RetentionDays 0 renders "global"; any other value, for example 30, renders "30
                // d".
                builder.AddContent(46, profile.RetentionDays == 0 ? "global" : Invariant(profile.RetentionDays) + " d");
                builder.CloseElement();

                builder.OpenElement(47, "td");
                // An em dash rather than "no" marks profiles that do not write to a file.
                builder.AddContent(48, profile.WriteToFile ? "yes" : "—");
                builder.CloseElement();

                builder.OpenElement(49, "td");
                builder.AddAttribute(50, "class", "nm-right nm-nowrap");
                // The Edit button needs the same SettingsEdit policy as the Add button.
                builder.OpenComponent<AuthorizeView>(51);
                builder.AddComponentParameter(52, "Policy", "SettingsEdit");
                builder.AddComponentParameter(53, "ChildContent", (RenderFragment<AuthenticationState>)(profileRow => inner =>
                {
                    inner.OpenElement(54, "button");
                    inner.AddAttribute(55, "type", "button");
                    inner.AddAttribute(56, "class", "nm-btn nm-btn-sm");
                    // The lambda captures the foreach variable, which C# creates anew for each
                    // iteration, so each row's button opens that row's profile.
                    inner.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenProfileEdit(profile)));
                    inner.AddContent(58, "Edit");
                    inner.CloseElement();
                }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }
            // Closes tbody, table and the table wrapper in that order, matching the three opens
            // before the loop.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Closes the nm-mt div opened at the start of the fragment.
        builder.CloseElement();
    };

    /// <summary>The device-templates tab: the catalogue list and the MIB importer.</summary>
    private RenderFragment TemplatesTab => builder =>
    {
        // Layout is an outer div holding a two-column grid; the first card holds the template
        // list, the second the MIB importer and the module list.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nm-mt");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "nm-grid nm-grid-2");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "nm-card");
        builder.AddMarkupContent(6, "<div class=\"nm-card-head\"><span class=\"nm-bold\">Device templates</span></div>\n                ");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "nm-card-body");
        builder.AddMarkupContent(9,
            "<p class=\"nm-small nm-muted\">\n" +
            "                        A template says which OIDs NetMon polls for a kind of device and how the\n" +
            "                        results are interpreted. The matcher picks one automatically from\n" +
            "                        sysObjectID and sysDescr; a device can always be pinned to a specific template.\n" +
            "                    </p>\n\n                    ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "nm-table-wrap nm-scroll-y nm-mt");
        builder.OpenElement(12, "table");
        builder.AddAttribute(13, "class", "nm-table nm-table-compact");
        builder.AddMarkupContent(14,
            "<thead><tr><th>Template</th>\n" +
            "                                    <th>Vendor</th>\n" +
            "                                    <th>Category</th>\n" +
            "                                    <th class=\"nm-right\">Priority</th>\n" +
            "                                    <th></th></tr></thead>\n                            ");
        builder.OpenElement(15, "tbody");
        // No empty check is made here, unlike the profile tab, so an empty _templates list renders
        // a table with only its header row.
        foreach (var template in _templates!)
        {
            builder.OpenElement(16, "tr");
            // As in the profile rows, a null class omits the attribute and only disabled templates
            // are dimmed.
            builder.AddAttribute(17, "class", template.IsEnabled ? null : "nm-faint");

            builder.OpenElement(18, "td");
            builder.AddAttribute(19, "class", "nm-truncate");
            // The description becomes a hover tooltip on the name cell, whose text is truncated by
            // nm-truncate; a null Description leaves the title attribute out.
            builder.AddAttribute(20, "title", template.Description);
            builder.AddContent(21, template.Name);
            // Built-in templates get a chip after their name.
            if (template.IsBuiltIn)
            {
                builder.AddMarkupContent(22, "<span class=\"nm-chip\">built in</span>");
            }
            builder.CloseElement();

            builder.OpenElement(23, "td");
            builder.AddContent(24, template.Vendor);
            builder.CloseElement();

            builder.OpenElement(25, "td");
            builder.AddContent(26, template.Category);
            builder.CloseElement();

            builder.OpenElement(27, "td");
            builder.AddAttribute(28, "class", "nm-right nm-num");
            builder.AddContent(29, Invariant(template.MatchPriority));
            builder.CloseElement();

            builder.OpenElement(30, "td");
            builder.AddAttribute(31, "class", "nm-right");
            // The toggle needs TemplateEdit, a separate policy from SettingsEdit, which guards the
            // profile buttons.
            builder.OpenComponent<AuthorizeView>(32);
            builder.AddComponentParameter(33, "Policy", "TemplateEdit");
            builder.AddComponentParameter(34, "ChildContent", (RenderFragment<AuthenticationState>)(templateRow => inner =>
            {
                inner.OpenElement(35, "button");
                inner.AddAttribute(36, "type", "button");
                inner.AddAttribute(37, "class", "nm-btn nm-btn-sm");
                // Captures this iteration's template, so the click toggles the row it sits in; the
                // page re-renders once the handler completes.
                inner.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleTemplateAsync(template)));
                // A false boolean attribute is dropped by Blazor, so the button is disabled only
                // while _busy is true, and then on every row at once.
                inner.AddAttribute(39, "disabled", _busy);
                // The label names the action a click would take, the opposite of the current
                // state.
                inner.AddContent(40, template.IsEnabled ? "Disable" : "Enable");
                inner.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
        // Five closes: tbody, table, table wrapper, card body and the first card; the grid stays
        // open for the second card.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(41, "\n\n            ");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "nm-card");
        builder.AddMarkupContent(44, "<div class=\"nm-card-head\"><span class=\"nm-bold\">MIB modules</span></div>\n                ");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "nm-card-body");
        builder.AddMarkupContent(47,
            "<p class=\"nm-small nm-muted\">\n" +
            "                        Importing a MIB lets NetMon show symbolic names instead of raw OIDs, and\n" +
            "                        lets a template refer to an object by name. Importing does not start\n" +
            "                        polling anything by itself.\n" +
            "                    </p>\n\n                    ");

        // Only the file picker is guarded by TemplateEdit; the import message and the module list
        // below are shown to everyone who can see the tab.
        builder.OpenComponent<AuthorizeView>(48);
        builder.AddComponentParameter(49, "Policy", "TemplateEdit");
        builder.AddComponentParameter(50, "ChildContent", (RenderFragment<AuthenticationState>)(mibImport => inner =>
        {
            inner.OpenElement(51, "div");
            inner.AddAttribute(52, "class", "nm-field");
            inner.AddMarkupContent(53, "<label class=\"nm-label\" for=\"mib-file\">Import a MIB file</label>\n                            ");
            // InputFile passes id, class and accept on to its input element as extra attributes;
            // accept narrows the browser's file dialog to these extensions, and the chosen file
            // arrives in OnMibChosenAsync.
            inner.OpenComponent<InputFile>(54);
            inner.AddComponentParameter(55, "id", "mib-file");
            inner.AddComponentParameter(56, "class", "nm-input");
            inner.AddComponentParameter(57, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnMibChosenAsync));
            inner.AddComponentParameter(58, "accept", ".mib,.txt,.my");
            inner.CloseComponent();
            inner.OpenElement(59, "p");
            inner.AddAttribute(60, "class", "nm-hint");
            inner.AddContent(61, "Up to ");
            // The hint is formatted from MaxMibBytes itself, so changing that limit changes the
            // shown size too.
            inner.AddContent(62, Formatting.FormatBytes(MaxMibBytes));
            inner.AddContent(63, " per file.");
            inner.CloseElement();
            inner.CloseElement();
        }));
        builder.CloseComponent();

        // The outcome of the last import is shown whenever _mibMessage is set; _mibFailed picks
        // the danger or success style, and role="status" makes screen readers announce it.
        if (_mibMessage is not null)
        {
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "nm-alert " + (_mibFailed ? "danger" : "success"));
            builder.AddAttribute(66, "role", "status");
            builder.AddContent(67, _mibMessage);
            builder.CloseElement();
        }

        // _mibs must be non-null here; an empty list shows the EmptyState panel instead of a
        // table.
        if (_mibs!.Count == 0)
        {
            builder.OpenComponent<EmptyState>(68);
            builder.AddComponentParameter(69, "Title", "No MIB modules");
            builder.AddComponentParameter(70, "Description", "NetMon resolves the standard objects it needs without them.");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "nm-table-wrap nm-scroll-y");
            builder.OpenElement(73, "table");
            builder.AddAttribute(74, "class", "nm-table nm-table-compact");
            builder.AddMarkupContent(75,
                "<thead><tr><th>Module</th>\n" +
                "                                        <th class=\"nm-right\">Objects</th>\n" +
                "                                        <th class=\"nm-right\">Notifications</th>\n" +
                "                                        <th>Warnings</th></tr></thead>\n                                ");
            builder.OpenElement(76, "tbody");
            foreach (var mib in _mibs)
            {
                builder.OpenElement(77, "tr");
                builder.AddAttribute(78, "class", mib.IsEnabled ? null : "nm-faint");

                builder.OpenElement(79, "td");
                builder.AddAttribute(80, "class", "nm-truncate");
                // The file name the module came from is shown as a tooltip on its name.
                builder.AddAttribute(81, "title", mib.FileName);
                builder.AddContent(82, mib.Name);
                if (mib.IsBuiltIn)
                {
                    builder.AddMarkupContent(83, "<span class=\"nm-chip\">built in</span>");
                }
                builder.CloseElement();

                builder.OpenElement(84, "td");
                builder.AddAttribute(85, "class", "nm-right nm-num");
                builder.AddContent(86, Invariant(mib.ObjectCount));
                builder.CloseElement();

                builder.OpenElement(87, "td");
                builder.AddAttribute(88, "class", "nm-right nm-num");
                builder.AddContent(89, Invariant(mib.NotificationCount));
                builder.CloseElement();

                builder.OpenElement(90, "td");
                builder.AddAttribute(91, "class", "nm-small nm-truncate");
                // The full warning text sits in the tooltip, while the cell shows only "yes" or an
                // em dash, so long warnings never widen the table.
                builder.AddAttribute(92, "title", mib.ParseWarnings);
                builder.AddContent(93, string.IsNullOrWhiteSpace(mib.ParseWarnings) ? "—" : "yes");
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Closes the card body, the second card, the grid and the outer div, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };
}
