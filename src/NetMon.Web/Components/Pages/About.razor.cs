/*
 * Renders the About page as a hand-built render tree: a page title, a product identity card, a
 * card describing the running host, an authorised-use notice, a table of third-party components, a
 * note on external capture tools and a footer. OnInitializedAsync loads the setup state once
 * through the injected service and keeps it in _setup. BuildRenderTree reads that field only to
 * decide whether to add the authorisation rows. Host details are read from Environment and
 * RuntimeInformation on each render, and the component table is driven by the static array at the
 * end of the class.
 */
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Web.Components.Shared;

namespace NetMon.Web.Components.Pages;

/// <summary>
/// About/identity page.
/// </summary>
[Route("/about")]
public class About : ComponentBase
{
    /// <summary>
    /// These constants feed many places in the tree (heading, identity list, service name, card
    /// text, footer), so changing one changes every place that uses it.
    /// </summary>
    private const string ProductName = "NetMon";
    private const string CompanyName = "Northwind Systems";
    private const string DeveloperName = "Sam Carter";
    /// <summary>
    /// Shown twice, in the identity list and in the footer.
    /// </summary>
    private const string CopyrightNotice = "Copyright © 2026 Sam Carter. All rights reserved.";

    /// <summary>
    /// The framework fills this property before OnInitializedAsync runs. The null! initialiser only
    /// silences the nullable warning and has no effect at run time.
    /// </summary>
    [Inject]
    private ISetupService Setup { get; set; } = null!;

    /// <summary>
    /// Stays null when the setup call throws, and also until the call returns. BuildRenderTree
    /// checks for null before reading it, so the page can render without it.
    /// </summary>
    private SetupState? _setup;

    /// <summary>
    /// Runs once, when the component is first initialised. The awaited result is stored in a field
    /// instead of being fetched during rendering, because BuildRenderTree is synchronous and may
    /// run many times.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Any exception is swallowed here. The only effect on the page is that the "Authorised
            // by" and "Authorisation confirmed" rows are left out.
            _setup = await Setup.GetStateAsync();
        }
        catch (Exception)
        {
            // The identity page must render even if the database is unreachable.
            _setup = null;
        }
    }

    /// <summary>
    /// Each builder call takes a sequence number. That number marks a fixed place in this source,
    /// and the renderer uses it to diff one render against the next. Numbers must be literals that
    /// rise through the method. They must not be computed or reused at another place, so keep the
    /// existing numbers when editing and add new, unused ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The page title is passed as a ChildContent fragment with its own builder. Its numbers (2
        // and 3) still count within this method's numbering.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "About — ");
            title.AddContent(3, ProductName);
        }));
        builder.CloseComponent();
        // The markup whitespace between elements matches the layout of the page template and has
        // no effect on how the page looks.
        builder.AddMarkupContent(4, "\n\n");

        // Page heading
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "nm-page-head");
        builder.OpenElement(7, "h1");
        builder.AddContent(8, "About ");
        builder.AddContent(9, ProductName);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n\n");

        // This wrapper stays open until the last CloseElement at the end of the method. Every card
        // and the footer are nested inside it, so each OpenElement below needs a matching
        // CloseElement before that point.
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "nm-content-narrow");

        // Product identity
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "nm-card");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "nm-card-body");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "nm-auth-brand");
        // AddMarkupContent inserts its string as raw HTML. It is used only for fixed literals,
        // while values go through AddContent, which encodes them as text.
        builder.AddMarkupContent(19, "<img src=\"netmon-192.png\" alt width=\"56\" height=\"56\">\n                ");
        builder.OpenElement(20, "div");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "nm-brand-name");
        builder.AddAttribute(23, "style", "font-size:1.5rem");
        builder.AddContent(24, ProductName);
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n                    ");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "nm-muted");
        builder.AddContent(28, "Network monitoring platform for Cisco, MikroTik and standards-based network devices.");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n\n            ");

        builder.OpenElement(30, "dl");
        builder.AddAttribute(31, "class", "nm-dl nm-mt");
        builder.AddMarkupContent(32, "<dt>Product</dt>\n                ");
        builder.OpenElement(33, "dd");
        builder.AddContent(34, ProductName);
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n\n                ");
        builder.AddMarkupContent(36, "<dt>Company</dt>\n                ");
        builder.OpenElement(37, "dd");
        builder.AddAttribute(38, "class", "nm-bold");
        builder.AddContent(39, CompanyName);
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n\n                ");
        builder.AddMarkupContent(41, "<dt>Version</dt>\n                ");
        builder.OpenElement(42, "dd");
        // The identity list shows NetMonInfo.FullVersion, and the footer shows NetMonInfo.Version.
        builder.AddContent(43, NetMonInfo.FullVersion);
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n\n                ");
        // Developer, Author and Publisher all show the same DeveloperName constant.
        builder.AddMarkupContent(45, "<dt>Developer</dt>\n                ");
        builder.OpenElement(46, "dd");
        builder.AddAttribute(47, "class", "nm-bold");
        builder.AddContent(48, DeveloperName);
        builder.CloseElement();
        builder.AddMarkupContent(49, "\n\n                ");
        builder.AddMarkupContent(50, "<dt>Author</dt>\n                ");
        builder.OpenElement(51, "dd");
        builder.AddContent(52, DeveloperName);
        builder.CloseElement();
        builder.AddMarkupContent(53, "\n\n                ");
        builder.AddMarkupContent(54, "<dt>Publisher</dt>\n                ");
        builder.OpenElement(55, "dd");
        builder.AddContent(56, DeveloperName);
        builder.CloseElement();
        builder.AddMarkupContent(57, "\n\n                ");
        builder.AddMarkupContent(58, "<dt>Copyright</dt>\n                ");
        builder.OpenElement(59, "dd");
        builder.AddContent(60, CopyrightNotice);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(61, "\n\n            ");

        builder.OpenElement(62, "p");
        builder.AddAttribute(63, "class", "nm-muted nm-small nm-mt");
        // This sentence is a literal string, so it does not change when the constants above
        // change.
        builder.AddContent(64, "NetMon is published by Sam Carter.");
        builder.CloseElement();
        // These two closes end the card body and then the identity card, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(65, "\n\n    ");

        // This installation
        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "nm-card nm-mt");
        builder.AddMarkupContent(68, "<div class=\"nm-card-head\"><span>This installation</span></div>\n        ");
        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "nm-card-body");
        builder.OpenElement(71, "dl");
        builder.AddAttribute(72, "class", "nm-dl");
        builder.AddMarkupContent(73, "<dt>Service name</dt>\n                ");
        builder.OpenElement(74, "dd");
        builder.AddContent(75, ProductName);
        builder.CloseElement();
        builder.AddMarkupContent(76, "\n\n                ");
        builder.AddMarkupContent(77, "<dt>Host</dt>\n                ");
        builder.OpenElement(78, "dd");
        // Read on the server each time the page renders, so it names the machine running the app,
        // not the browser's.
        builder.AddContent(79, Environment.MachineName);
        builder.CloseElement();
        builder.AddMarkupContent(80, "\n\n                ");
        builder.AddMarkupContent(81, "<dt>Operating system</dt>\n                ");
        builder.OpenElement(82, "dd");
        builder.AddContent(83, RuntimeInformation.OSDescription);
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n\n                ");
        builder.AddMarkupContent(85, "<dt>Architecture</dt>\n                ");
        builder.OpenElement(86, "dd");
        // The architecture values are enums and are rendered in their string form. For example, a
        // 32-bit process on a 64-bit OS shows "X64 (process X86)".
        builder.AddContent(87, RuntimeInformation.OSArchitecture);
        builder.AddContent(88, " (process ");
        builder.AddContent(89, RuntimeInformation.ProcessArchitecture);
        builder.AddContent(90, ")");
        builder.CloseElement();
        builder.AddMarkupContent(91, "\n\n                ");
        builder.AddMarkupContent(92, "<dt>Runtime</dt>\n                ");
        builder.OpenElement(93, "dd");
        builder.AddContent(94, RuntimeInformation.FrameworkDescription);
        builder.CloseElement();
        builder.AddMarkupContent(95, "\n\n                ");
        builder.AddMarkupContent(96, "<dt>File layout</dt>\n                ");
        builder.OpenElement(97, "dd");
        builder.OpenElement(98, "code");
        builder.AddAttribute(99, "class", "nm-small");
        // The result of PlatformPaths.Describe() is rendered as encoded text inside a code element
        // on every render.
        builder.AddContent(100, PlatformPaths.Describe());
        builder.CloseElement();
        builder.CloseElement();

        // Both authorisation rows appear only when the setup state was loaded and reports
        // IsComplete. A failed load (null) or an unfinished setup hides them, and the host list
        // ends at "File layout".
        if (_setup is not null && _setup.IsComplete)
        {
            builder.AddMarkupContent(101, "<dt>Authorised by</dt>\n                    ");
            builder.OpenElement(102, "dd");
            // AuthorizedBy comes from stored setup data and goes through AddContent, so any HTML
            // in it is shown as text rather than parsed.
            builder.AddContent(103, _setup.AuthorizedBy);
            // The organisation span and its " — " separator are added only when the value has
            // non-whitespace text, so an empty organisation leaves just the name.
            if (!string.IsNullOrWhiteSpace(_setup.AuthorizedOrganisation))
            {
                builder.OpenElement(104, "span");
                builder.AddAttribute(105, "class", "nm-muted");
                builder.AddMarkupContent(106, " — ");
                builder.AddContent(107, _setup.AuthorizedOrganisation);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(108, "<dt>Authorisation confirmed</dt>\n                    ");
            builder.OpenElement(109, "dd");
            // CompletedUtc is shown only through Formatting.FormatUtc.
            builder.AddContent(110, Formatting.FormatUtc(_setup.CompletedUtc));
            builder.CloseElement();
        }

        // These close, in order, the host dl, the card body and the "This installation" card.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(111, "\n\n    ");

        // Authorised use
        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "nm-card nm-mt");
        builder.AddMarkupContent(114, "<div class=\"nm-card-head\"><span>Authorised use</span></div>\n        ");
        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "nm-card-body");
        builder.OpenElement(117, "p");
        builder.AddContent(118, ProductName);
        builder.AddMarkupContent(119, " actively probes network devices and can capture, store and\n                decode network traffic. Use it only on infrastructure you own or are\n                explicitly authorised to monitor.\n            ");
        builder.CloseElement();
        builder.AddMarkupContent(120, "\n            ");
        builder.AddMarkupContent(121, "<p class=\"nm-muted nm-small\">\n                Packet capture in particular may record the content of communications.\n                Confirm that capturing is lawful in your jurisdiction and consistent with\n                the policies of your organisation before you enable it.\n            </p>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(122, "\n\n    ");

        // Open-source components
        builder.OpenElement(123, "div");
        builder.AddAttribute(124, "class", "nm-card nm-mt");
        builder.AddMarkupContent(125, "<div class=\"nm-card-head\"><span>Open-source components</span></div>\n        ");
        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "class", "nm-card-body");
        builder.OpenElement(128, "p");
        builder.AddAttribute(129, "class", "nm-small nm-muted");
        builder.AddContent(130, ProductName);
        builder.AddMarkupContent(131, " uses the independently licensed components below.\n                Each remains the property of its respective authors and is used under the\n                terms of its own licence.\n            ");
        builder.CloseElement();
        builder.AddMarkupContent(132, "\n\n            ");
        builder.OpenElement(133, "div");
        builder.AddAttribute(134, "class", "nm-table-wrap");
        builder.OpenElement(135, "table");
        builder.AddAttribute(136, "class", "nm-table nm-table-compact");
        builder.AddMarkupContent(137, "<thead><tr><th>Component</th>\n                            <th>Licence</th>\n                            <th>Used for</th></tr></thead>\n                    ");
        builder.OpenElement(138, "tbody");
        // One row per entry, in array order. The loop body reuses sequence numbers 139 to 150 on
        // every pass, which is correct because the numbers mark places in the code, not individual
        // rows.
        foreach (var component in Components)
        {
            builder.OpenElement(139, "tr");
            builder.OpenElement(140, "td");
            builder.AddAttribute(141, "class", "nm-bold");
            builder.AddContent(142, component.Name);
            builder.CloseElement();
            builder.AddMarkupContent(143, "\n                                ");
            builder.OpenElement(144, "td");
            builder.AddAttribute(145, "class", "nm-nowrap");
            builder.AddContent(146, component.Licence);
            builder.CloseElement();
            builder.AddMarkupContent(147, "\n                                ");
            builder.OpenElement(148, "td");
            builder.AddAttribute(149, "class", "nm-muted");
            builder.AddContent(150, component.Purpose);
            builder.CloseElement();
            builder.CloseElement();
        }
        // These close, in order, tbody, table, the table wrapper, the card body and the components
        // card.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(151, "\n\n    ");

        // External tools
        builder.OpenElement(152, "div");
        builder.AddAttribute(153, "class", "nm-card nm-mt");
        builder.AddMarkupContent(154, "<div class=\"nm-card-head\"><span>External tools, not included</span></div>\n        ");
        builder.OpenElement(155, "div");
        builder.AddAttribute(156, "class", "nm-card-body");
        builder.OpenElement(157, "p");
        builder.AddMarkupContent(158, "\n                The packet capture and analysis features drive the Wireshark command-line\n                tools and require a packet capture driver. These programs are\n                ");
        builder.AddMarkupContent(159, "<span class=\"nm-bold\">not</span> part of ");
        builder.AddContent(160, ProductName);
        builder.AddMarkupContent(161, ", are not distributed\n                with it, and are not the property of ");
        builder.AddContent(162, DeveloperName);
        builder.AddMarkupContent(163, ".\n            ");
        builder.CloseElement();
        builder.AddMarkupContent(164, "\n\n            ");
        // The external tools and their licence notes are a fixed markup literal, not part of the
        // Components array, so they never appear in the table above.
        builder.AddMarkupContent(165, "<dl class=\"nm-dl\"><dt>Wireshark</dt>\n                <dd>GNU General Public Licence version 2 — Copyright © Gerald Combs and contributors.</dd>\n\n                <dt>Npcap</dt>\n                <dd>Npcap Licence (Nmap Software LLC). Review its terms before commercial deployment.</dd></dl>\n\n            ");
        builder.OpenElement(166, "p");
        builder.AddAttribute(167, "class", "nm-muted nm-small");
        builder.AddContent(168, ProductName);
        builder.AddMarkupContent(169, " invokes these tools as separate processes and exchanges data\n                with them through files and standard streams only. Installing, licensing\n                and updating them remains the responsibility of the operator.\n            ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(170, "\n\n    ");

        // Footer
        builder.OpenElement(171, "p");
        builder.AddAttribute(172, "class", "nm-center nm-muted nm-small nm-mt");
        builder.AddContent(173, ProductName);
        builder.AddContent(174, " ");
        // The footer uses NetMonInfo.Version, not the FullVersion shown in the identity list.
        builder.AddContent(175, NetMonInfo.Version);
        builder.AddMarkupContent(176, " — Developed by ");
        builder.AddContent(177, DeveloperName);
        builder.AddMarkupContent(178, "<br>\n        ");
        builder.AddContent(179, CopyrightNotice);
        builder.CloseElement();

        // Closes the content wrapper opened at the start of the page content. After this, every
        // OpenElement in the method has been closed.
        builder.CloseElement();
    }

    /// <summary>
    /// A positional record, so each entry is built with Name, Licence and Purpose in that order.
    /// </summary>
    private sealed record ThirdPartyComponent(string Name, string Licence, string Purpose);

    /// <summary>
    /// Static and read-only, so all instances of the page share one list, built once. Adding an
    /// entry here adds a table row with no change to BuildRenderTree.
    /// </summary>
    private static readonly ThirdPartyComponent[] Components =
    [
        new("#SNMP (Lextm.SharpSnmpLib)", "MIT", "SNMP v1, v2c and v3, traps and informs"),
        new("SSH.NET (Renci.SshNet)", "MIT", "SSH collection and configuration backup"),
        new(".NET, ASP.NET Core, EF Core", "MIT", "Runtime, web stack and persistence"),
        new("Npgsql", "PostgreSQL Licence", "PostgreSQL and TimescaleDB provider"),
        new("MailKit and MimeKit", "MIT", "SMTP delivery for e-mail notifications"),
        new("Serilog and its sinks", "Apache 2.0", "Structured logging to console and files"),
        new("Swashbuckle.AspNetCore", "MIT", "OpenAPI description of the REST API"),
        new("xterm.js", "MIT", "The terminal drawn in the browser for SSH sessions"),
    ];
}
