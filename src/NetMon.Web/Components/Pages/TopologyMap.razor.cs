/*
 * Draws the network map page: one SVG circle per device node and one line per edge, plus tables of
 * links and unmanaged neighbours, and dialogs for drawing, editing and deleting links. Start-up
 * loads the site list, then the map, then the links. LoadMapAsync fills the shared _positions
 * dictionary from the saved coordinates. The arrange buttons and canvas clicks then change only
 * that dictionary and set _dirty, and SavePositionsAsync writes every entry back as pinned. The
 * link dialogs stage their input in the _link* fields, and after each successful change both the
 * map and the link list are reloaded.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Services.Topology;
using NetMon.Web.Components.Shared;

namespace NetMon.Web.Components.Pages;

/// <summary>
/// The network map: every managed device as a node, every discovered
/// neighbour relationship as a line between them.
///
/// The layout is saved under one shared name, so every operator sees the same
/// diagram. When no node has a saved position, the nodes are placed on a
/// circle, which is the only arrangement that always fits an unknown number
/// of devices.
/// </summary>
[Authorize(Policy = "DeviceView")]
[Route("/map")]
[TopologyMap.InteractiveServerRenderMode]
public class TopologyMap : NetMonPage, IDisposable
{
    /// <summary>
    /// Ties the rendered svg to the JavaScript calls in OnCanvasClick and ExportAsync, which find
    /// the element by this id, so the svg's id and these calls must stay in step.
    /// </summary>
    private const string MapElementId = "nm-network-map";

    // The SVG uses viewBox coordinates, not CSS pixels, so the arrangement is
    // the same at any width: the diagram scales with its container.
    private const int CanvasWidth = 1200;
    private const int CanvasHeight = 720;
    /// <summary>
    /// Keeps every arranged or clicked position at least this far from the canvas edge, which
    /// leaves room for the name and address drawn up to 42 units below a node. With a 1200 by 720
    /// canvas the usable area runs from 70 to 1130 across and from 70 to 650 down.
    /// </summary>
    private const int Margin = 70;

    /// <summary>
    /// Fills the site filter in the toolbar. When it is empty the filter is not drawn at all.
    /// </summary>
    private IReadOnlyList<string> _sites = Array.Empty<string>();
    /// <summary>
    /// Working copy of node coordinates in viewBox units, keyed by device id. Rendering reads
    /// positions from here, not from the nodes, and Save layout writes every entry. It is cleared
    /// on each map load, so it only holds devices on the current map.
    /// </summary>
    private readonly Dictionary<int, (double X, double Y)> _positions = new();

    /// <summary>
    /// Null until the first load finishes. While it is null, the empty state is shown and Save as
    /// image is disabled.
    /// </summary>
    private NetworkMap? _map;
    /// <summary>
    /// The node waiting to be moved. The next click on empty canvas places it; clicking the same
    /// node again, or cancel, clears it.
    /// </summary>
    private MapNode? _selected;
    /// <summary>
    /// An empty string stands for every site and is sent to the map builder as null.
    /// </summary>
    private string _site = string.Empty;
    private bool _showUnmanaged = true;
    private bool _showPortLabels;
    /// <summary>
    /// Set by any arrange or move and cleared by a successful save or a fresh automatic layout.
    /// Save layout is enabled only while it is set.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Disables Save layout and changes its label while a save is in flight.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Disables the Save and Delete buttons in both link dialogs while a link change is running, so
    /// a second click cannot start a second change.
    /// </summary>
    private bool _busy;

    /// <summary>The discovery service that draws the map.</summary>
    [Inject] private TopologyService Topology { get; set; } = default!;
    /// <summary>
    /// Used for the element size in OnCanvasClick and for the PNG export and download.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Every link on the map, discovered or drawn by hand. They are listed
    /// beneath the map, where they can be edited or deleted.
    /// </summary>
    private IReadOnlyList<TopologyLink> _links = Array.Empty<TopologyLink>();
    /// <summary>
    /// Every device that is not deleted, sorted by name. It feeds the device pickers in the link
    /// editor and gives names to links whose devices are not on the current map.
    /// </summary>
    private IReadOnlyList<Device> _devices = Array.Empty<Device>();

    // The link editor.
    private bool _linkOpen;
    /// <summary>
    /// Zero means the editor is adding a new link. Any other value is the id of the link being
    /// edited, and it switches the dialog title, its body and the save call.
    /// </summary>
    private int _linkId;
    private int _linkLocalId;
    private int _linkRemoteId;
    private string _linkLocalPort = string.Empty;
    private string _linkRemotePort = string.Empty;
    private string _linkNotes = string.Empty;
    /// <summary>
    /// Shared by the edit dialog and the delete confirmation. Whichever opens it sets it from
    /// LinkSummary.
    /// </summary>
    private string _linkSummary = string.Empty;

    private bool _deleteLinkOpen;
    /// <summary>
    /// The link the delete confirmation refers to. It stays set after a cancel and is cleared only
    /// after a successful delete.
    /// </summary>
    private TopologyLink? _deleteTarget;

    private sealed record LegendEntry(string Title, string Colour);

    /// <summary>The map's size in CSS pixels, as the browser draws it.</summary>
    private sealed record ElementSize(double Width, double Height);

    /// <summary>
    /// Lists the colours StatusColour returns, so the two must change together. Critical and
    /// DependencyDown share the Down colour, which is why the legend has five entries.
    /// </summary>
    private static readonly LegendEntry[] Legend =
    [
        new("Up", "var(--nm-up)"),
        new("Warning", "var(--nm-warn)"),
        new("Down", "var(--nm-down)"),
        new("Maintenance", "var(--nm-maint)"),
        new("Unknown", "var(--nm-unknown)"),
    ];

    /// <summary>Renders the page with interactive server rendering.</summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Makes the page interactive over the server connection. Click handlers and JS interop
        /// calls such as OnCanvasClick depend on that.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // Sites load first so the toolbar filter is ready. The map loads before the links, so that
        // DeviceName can fall back to map names while the device list is still empty.
        await LoadSitesAsync();
        await RefreshAllAsync();
    }

    /// <summary>
    /// Reads the links and the full device list behind them. Names are
    /// resolved from the device list rather than from the map, which only
    /// contains devices currently shown.
    /// </summary>
    private Task LoadLinksAsync() => LoadAsync(async (services, ct) =>
    {
        // Only active links are listed. Deleted ones drop out of the table after the reload that
        // follows a delete.
        var links = await Topology.ListLinksAsync(activeOnly: true, ct);

        // The sort runs before the device list below is read, so it names devices from the
        // previous device list, or from the map on the first load. Links are ordered by local
        // device name and then by local port, both ignoring case.
        _links = links
            .OrderBy(l => DeviceName(l.LocalDeviceId), StringComparer.OrdinalIgnoreCase)
            .ThenBy(l => l.LocalPortName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Reads devices through a repository taken from the scoped services that LoadAsync hands
        // in. The filter keeps every device that is not flagged deleted, whatever site the map is
        // filtered to.
        var devices = await services.GetRequiredService<IDeviceRepository>()
            .FindAsync(d => !d.IsDeleted, ct);

        _devices = devices.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }, showSpinner: false);

    /// <summary>The device's name, falling back to the map before the device list loads.</summary>
    private string DeviceName(int deviceId)
        => _devices.FirstOrDefault(d => d.Id == deviceId)?.Name
           ?? _map?.Nodes.FirstOrDefault(n => n.DeviceId == deviceId)?.Name
           ?? $"Device {deviceId}";

    /// <summary>A one-line description of a link — which devices it joins.</summary>
    private string LinkSummary(TopologyLink link)
    {
        // For an unmanaged far end, the text falls back from system name to chassis id to fixed
        // wording. For example, a link from device 7 with no remote device, no system name and no
        // chassis id reads "Device 7 to an unmanaged neighbour" when device 7 has no known name.
        var remote = link.RemoteDeviceId is { } id ? DeviceName(id)
                     : link.RemoteSystemName ?? link.RemoteChassisId ?? "an unmanaged neighbour";

        return $"{DeviceName(link.LocalDeviceId)} to {remote}";
    }

    // ----------------------------------------------------------------- //
    // Manual links.
    // ----------------------------------------------------------------- //

    private void OpenAddLink()
    {
        // Clears everything left over from an earlier edit, so the dialog opens in add mode with
        // both device pickers on "Choose a device".
        _linkId = 0;
        _linkLocalId = 0;
        _linkRemoteId = 0;
        _linkLocalPort = _linkRemotePort = _linkNotes = _linkSummary = string.Empty;
        _linkOpen = true;
    }

    private void OpenEditLink(TopologyLink link)
    {
        _linkId = link.Id;
        _linkLocalId = link.LocalDeviceId;
        // A link to an unmanaged neighbour has no remote device id and is staged as 0, the same
        // value as the picker's "Choose a device" option.
        _linkRemoteId = link.RemoteDeviceId ?? 0;
        _linkLocalPort = link.LocalPortName ?? string.Empty;
        _linkRemotePort = link.RemotePortName ?? string.Empty;
        _linkNotes = link.Notes ?? string.Empty;
        // The summary is computed once when the dialog opens. The edit form shows it in place of
        // the device pickers, because the devices cannot be changed.
        _linkSummary = LinkSummary(link);
        _linkOpen = true;
    }

    private async Task SaveLinkAsync()
    {
        // Copies the form into locals before any await, so the service calls send the values as
        // they were when Save was clicked, even if the form fields change while the call is
        // running.
        var linkId = _linkId;
        var localId = _linkLocalId;
        var remoteId = _linkRemoteId;
        var localPort = _linkLocalPort;
        var remotePort = _linkRemotePort;
        var notes = _linkNotes;

        _busy = true;

        try
        {
            // The add path sends both device ids. The edit path sends only the ports and the note,
            // so a link's ends stay as they were. ActAsync receives the success message and its
            // boolean result decides whether the dialog closes.
            var ok = linkId == 0
                ? await ActAsync(async (_, ct) => await Topology.AddManualLinkAsync(localId, remoteId, localPort, remotePort, notes, ct),
                                 "The link was added to the map.")
                : await ActAsync((_, ct) => Topology.UpdateLinkAsync(linkId, localPort, remotePort, notes, ct),
                                 "The link was saved.");

            // On success the map is reloaded before the links, so the new or changed line and the
            // table both show the saved state. On failure the dialog stays open with the user's
            // input intact.
            if (ok)
            {
                _linkOpen = false;
                await LoadMapAsync();
                await LoadLinksAsync();
            }
        }
        finally
        {
            // Runs even when the call throws, so the dialog buttons cannot stay disabled.
            _busy = false;
        }
    }

    private void OpenDeleteLink(TopologyLink link)
    {
        _deleteTarget = link;
        _linkSummary = LinkSummary(link);
        _deleteLinkOpen = true;
    }

    private async Task DeleteLinkAsync()
    {
        // The confirm button can only be reached after OpenDeleteLink sets a target. This guard
        // covers a call made without one.
        if (_deleteTarget is null)
        {
            return;
        }

        // The id and the manual flag are read before the await, because _deleteTarget is cleared
        // once the delete succeeds.
        var linkId = _deleteTarget.Id;
        var wasManual = _deleteTarget.IsManual;

        _busy = true;

        try
        {
            // A learned link gets a warning that it may come back, since deleting it only removes
            // the record and the next neighbour refresh can learn it again.
            var ok = await ActAsync((_, ct) => Topology.DeleteLinkAsync(linkId, ct),
                                     wasManual
                                         ? "The link was removed from the map."
                                         : "The link was removed. If the device still advertises the neighbour, the next refresh will learn it again.");

            if (ok)
            {
                _deleteLinkOpen = false;
                _deleteTarget = null;
                await LoadMapAsync();
                await LoadLinksAsync();
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>The "viewBox" attribute value.</summary>
    private string ViewBox => $"0 0 {Invariant(CanvasWidth)} {Invariant(CanvasHeight)}";

    /// <summary>Reads the list of configured sites.</summary>
    private Task LoadSitesAsync() => LoadAsync(async (services, ct) =>
    {
        _sites = await services.GetRequiredService<IDeviceRepository>().ListSitesAsync(ct);
    }, showSpinner: false);

    private Task LoadMapAsync() => LoadAsync(async (_, ct) =>
    {
        // Always builds the "main" layout, the same name SavePositionsAsync writes, with the site
        // filter or null for every site. The spinner flag lets LoadingBlock cover the first load.
        var map = await Topology.BuildMapAsync("main", string.IsNullOrEmpty(_site) ? null : _site, ct);
        _map = map;

        // Clearing first drops the positions of devices that are no longer on the map, for example
        // after switching to another site.
        _positions.Clear();

        foreach (var node in map.Nodes)
        {
            // Seeds every node with the coordinates the map service returned.
            _positions[node.DeviceId] = (node.X, node.Y);
        }

        // No saved positions yet (Save layout pins every node it stores): arrange everything on a
        // circle that fits the canvas, so the first render is a readable drawing.
        if (map.Nodes.Count > 0 && map.Nodes.All(n => !n.Pinned))
        {
            ArrangeCircle();
            // The automatic circle is not a change the user made, so Save layout stays disabled
            // until something is moved or arranged. Because saved nodes are stored as pinned, a
            // map that has even one pinned node keeps its stored coordinates and skips this step.
            _dirty = false;
        }

        // The previous selection refers to a node object from the old map, so it is dropped rather
        // than compared against the new one.
        _selected = null;
    }, showSpinner: true);

    private async Task RefreshAllAsync()
    {
        // Same order as at start-up: map first, then links.
        await LoadMapAsync();
        await LoadLinksAsync();
    }

    private Task OnSiteChangedAsync(ChangeEventArgs args)
    {
        // Choosing "Every site" gives an empty value, which becomes an empty _site. Changing the
        // site reloads only the map, not the link list.
        _site = args.Value?.ToString() ?? string.Empty;
        return LoadMapAsync();
    }

    /// <summary>The tuple, or null for a device with no node on the canvas.</summary>
    private (double X, double Y)? Position(int deviceId)
        => _positions.TryGetValue(deviceId, out var position) ? position : null;

    /// <summary>
    /// Clicking the selected node again deselects it. Clicking any other node selects that one
    /// instead.
    /// </summary>
    private void OnNodeClick(MapNode node)
        => _selected = _selected?.DeviceId == node.DeviceId ? null : node;

    /// <summary>
    /// Moves the selected node to the clicked point. A node stops its own
    /// click from reaching the canvas, so only clicks on empty canvas reach this.
    /// </summary>
    private async Task OnCanvasClick(MouseEventArgs args)
    {
        // A click on empty canvas does nothing unless a node is waiting to be placed.
        if (_selected is not { } selected)
        {
            return;
        }

        // The offsets are pixels of the svg as drawn, which fits the viewBox inside itself at the
        // smaller of the two scales and centres it, so they are taken back through that fit.
        var size = await JS.InvokeAsync<ElementSize>("netmon.elementSize", MapElementId);
        // The svg is drawn at 100% width and 720 pixels high, so the smaller ratio decides the
        // fit. For example, a container 600 pixels wide gives scale = min(600/1200, 720/720) =
        // 0.5, and the drawing is 360 pixels tall with 180 pixels of space above and below it.
        var scale = Math.Min(size.Width / CanvasWidth, size.Height / CanvasHeight);

        // Subtracts the centring gap, divides by the scale and keeps the result inside the
        // margins. In the 600 by 720 example above, a click at (300, 360) becomes ((300 − 0) /
        // 0.5, (360 − 180) / 0.5) = (600, 360), the centre of the canvas. A click in the gap above
        // the drawing clamps to y = 70.
        var x = Math.Clamp((args.OffsetX - (size.Width - CanvasWidth * scale) / 2) / scale, Margin, CanvasWidth - Margin);
        var y = Math.Clamp((args.OffsetY - (size.Height - CanvasHeight * scale) / 2) / scale, Margin, CanvasHeight - Margin);

        // Only the working copy changes. The move is kept in the database only after Save layout.
        _positions[selected.DeviceId] = (x, y);
        _selected = null;
        _dirty = true;
    }

    private void ArrangeGrid()
    {
        if (_map is null || _map.Nodes.Count == 0)
        {
            return;
        }

        // Uses a near-square grid. For 10 nodes: columns = ceil(√10) = 4 and rows = ceil(10 / 4) =
        // 3. That gives dx = 1060 / 3 ≈ 353.33 and dy = 580 / 2 = 290, so node 5, in column 1 and
        // row 1, lands at about (423.33, 360).
        var columns = (int)Math.Ceiling(Math.Sqrt(_map.Nodes.Count));
        var rows = (int)Math.Ceiling((double)_map.Nodes.Count / columns);
        // Math.Max guards against dividing by zero when there is a single column or row. That
        // spacing is then unused, because those cases are centred below.
        var dx = (CanvasWidth - Margin * 2) / (double)Math.Max(1, columns - 1);
        var dy = (CanvasHeight - Margin * 2) / (double)Math.Max(1, rows - 1);

        for (var i = 0; i < _map.Nodes.Count; i++)
        {
            var column = i % columns;
            var row = i / columns;

            // A lone column or row is centred on the canvas. For two nodes, columns = 2 and rows =
            // 1, so they sit at (70, 360) and (1130, 360). Nodes are placed in the order the map
            // lists them.
            _positions[_map.Nodes[i].DeviceId] = (
                columns == 1 ? CanvasWidth / 2.0 : Margin + column * dx,
                rows == 1 ? CanvasHeight / 2.0 : Margin + row * dy);
        }

        _dirty = true;
    }

    private void ArrangeCircle()
    {
        if (_map is null || _map.Nodes.Count == 0)
        {
            return;
        }

        var cx = CanvasWidth / 2.0;
        var cy = CanvasHeight / 2.0;
        // The radius comes from the shorter side, so the circle fits vertically: min(600, 360) −
        // 70 = 290.
        var radius = Math.Min(cx, cy) - Margin;

        // A single node goes to the centre (600, 360), not onto the rim.
        if (_map.Nodes.Count == 1)
        {
            _positions[_map.Nodes[0].DeviceId] = (cx, cy);
            _dirty = true;
            return;
        }

        for (var i = 0; i < _map.Nodes.Count; i++)
        {
            // Starts at −π/2, the top of the canvas, because SVG y grows downward. The nodes then
            // run clockwise. With four nodes they land at (600, 70), (890, 360), (600, 650) and
            // (310, 360).
            var angle = 2 * Math.PI * i / _map.Nodes.Count - Math.PI / 2;

            _positions[_map.Nodes[i].DeviceId] = (
                cx + radius * Math.Cos(angle),
                cy + radius * Math.Sin(angle));
        }

        _dirty = true;
    }

    private async Task SavePositionsAsync()
    {
        if (_map is null)
        {
            return;
        }

        _saving = true;

        try
        {
            // Saves every position in the working copy, not only the moved ones, and marks each as
            // pinned. That is what makes the next LoadMapAsync keep these coordinates instead of
            // drawing the automatic circle.
            var entities = _positions.Select(pair => new MapNodePosition
            {
                Layout = "main",
                DeviceId = pair.Key,
                X = pair.Value.X,
                Y = pair.Value.Y,
                IsPinned = true,
            }).ToArray();

            // Writes under the shared "main" layout, so every operator sees the same diagram.
            // Leaving from the base page is passed as the cancellation argument.
            await Topology.SavePositionsAsync("main", entities, Leaving);
            // _dirty is cleared only after the write returns. On failure it stays set, so the user
            // can retry.
            _dirty = false;
            Toast.Success("The layout was saved.");
        }
        catch (Exception ex)
        {
            // Any failure is reported as a toast instead of being thrown, so the page stays
            // usable. The finally block then re-enables the button.
            Toast.Error($"The layout could not be saved: {ex.Message}");
        }
        finally
        {
            _saving = false;
        }
    }

    private async Task ExportAsync()
    {
        try
        {
            // The browser rasterises the live svg element by its id. The returned string is base64
            // PNG data, or null or empty when the browser cannot produce it.
            var base64 = await JS.InvokeAsync<string?>("netmon.svgToPngBase64", MapElementId, 2, "#ffffff");

            // An empty result is treated as a failure and reported. Nothing is downloaded.
            if (string.IsNullOrEmpty(base64))
            {
                Toast.Error("The browser could not rasterise the map.");
                return;
            }

            // The file name carries the current UTC time in yyyyMMdd-HHmmss form, so repeated
            // exports do not share a name.
            var filename = $"netmon-network-map-{DateTime.UtcNow:yyyyMMdd-HHmmss}.png";
            await JS.InvokeVoidAsync("netmon.downloadBase64", filename, "image/png", base64);
        }
        catch (JSDisconnectedException)
        {
            // User left the page mid-export; nothing to notify.
        }
        catch (Exception ex)
        {
            Toast.Error($"The map could not be exported: {ex.Message}");
        }
    }

    // ----------------------------------------------------------------- //
    // Rendering.
    // ----------------------------------------------------------------- //

    private string NodeName(int deviceId)
        => _map?.Nodes.FirstOrDefault(n => n.DeviceId == deviceId)?.Name ?? Invariant(deviceId);

    private static string NodeTitle(MapNode node)
    {
        // Builds the node's hover text. For example, a node with a site and 3 open alerts reads as
        // its name, address, status label, site and "3 open alerts", joined by " — ". A blank site
        // and a zero alert count are left out.
        var parts = new List<string> { node.Name, node.IpAddress, Formatting.StatusLabel(node.Status) };

        if (!string.IsNullOrWhiteSpace(node.Site))
        {
            parts.Add(node.Site!);
        }

        if (node.OpenAlerts > 0)
        {
            parts.Add(node.OpenAlerts.ToString(CultureInfo.InvariantCulture) + " open alerts");
        }

        return string.Join(" — ", parts);
    }

    private string EdgeTitle(MapEdge edge)
    {
        var from = NodeName(edge.FromDeviceId);
        var to = NodeName(edge.ToDeviceId);

        // The port part is added when either end has a port. A missing end then shows as blank
        // text inside the brackets.
        var ports = string.IsNullOrWhiteSpace(edge.FromPort) && string.IsNullOrWhiteSpace(edge.ToPort)
            ? string.Empty
            : $" ({edge.FromPort} to {edge.ToPort})";

        // The load part is added only when utilisation is known. The page prints a " %" after the
        // number Formatting produces.
        var load = edge.Utilization is { } value
            ? " — " + Formatting.Number(value, 1) + " % used"
            : string.Empty;

        return $"{from} to {to}{ports} via {edge.Protocol}{load}";
    }

    /// <summary>
    /// A down link shows red, a congested one amber, and everything else the
    /// neutral border — the map should read as a list of problems at a glance.
    /// </summary>
    private static string EdgeColour(MapEdge edge)
    {
        // A down or missing interface colours the line red whatever its load.
        if (edge.Status is InterfaceOperStatus.Down or InterfaceOperStatus.NotPresent)
        {
            return "var(--nm-down)";
        }

        // Otherwise load decides the colour: 95 is red, 75 is amber, and 50 or unknown uses the
        // neutral border. A null utilisation matches neither comparison and falls through to the
        // neutral colour.
        return edge.Utilization switch
        {
            >= 90 => "var(--nm-down)",
            >= 70 => "var(--nm-warn)",
            _ => "var(--nm-border-strong)",
        };
    }

    /// <summary>
    /// Line thickness follows the same load bands: 75 gives 3, 50 gives 2.2, and below 30 or
    /// unknown gives 1.6.
    /// </summary>
    private static string EdgeWidth(MapEdge edge)
        => edge.Utilization switch
        {
            >= 70 => "3",
            >= 30 => "2.2",
            _ => "1.6",
        };

    /// <summary>A status colour from the theme, so the map agrees with the rest of the UI.</summary>
    private static string StatusColour(DeviceStatus status) => status switch
    {
        DeviceStatus.Up => "var(--nm-up)",
        DeviceStatus.Warning => "var(--nm-warn)",
        DeviceStatus.Down or DeviceStatus.Critical or DeviceStatus.DependencyDown => "var(--nm-down)",
        DeviceStatus.Maintenance => "var(--nm-maint)",
        _ => "var(--nm-unknown)",
    };

    /// <summary>SVG coordinates rounded to keep the markup small on a large diagram.</summary>
    private static string Coord(double value)
        => Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>An integer for an SVG attribute.</summary>
    private static string Invariant(int value)
        => value.ToString(CultureInfo.InvariantCulture);

    // ----------------------------------------------------------------- //
    // Markup.
    // ----------------------------------------------------------------- //

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed per call site and keep increasing across the helper
        // methods below, which together form one render tree. A new element needs numbers that are
        // not used anywhere else in these methods. Loops repeat the same numbers on every pass,
        // which is how the renderer tells iterations of one call site apart.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Network map — ");
            title.AddContent(3, "NetMon");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        RenderHeader(builder);

        // Shows the base page's load error above the toolbar. Whatever map was loaded before stays
        // visible beneath it.
        if (LoadError != null)
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "nm-alert danger");
            builder.AddAttribute(53, "role", "alert");
            builder.AddContent(54, "The map could not be built: ");
            builder.AddContent(55, LoadError);
            builder.CloseElement();
        }

        RenderToolbar(builder);
        builder.AddMarkupContent(100, "\n\n");

        builder.OpenComponent<LoadingBlock>(101);
        // The loading block shows its spinner only while nothing has been drawn yet. Later
        // refreshes keep the old map on screen until the new one arrives.
        builder.AddComponentParameter(102, "Loading", Loading && _map is null);
        builder.AddComponentParameter(103, "Message", "Reading the topology");
        builder.AddAttribute(104, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
        // Jumps to 344 because RenderContent and the card helpers use 105 to 343.
        builder.AddMarkupContent(344, "\n\n");

        RenderLinkEditor(builder);
        builder.AddMarkupContent(443, "\n\n");

        RenderDeleteConfirmation(builder);
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "nm-page-head");
        builder.AddMarkupContent(7, "<h1>Network map</h1>\n    ");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "nm-page-actions");

        // Only users who meet the DeviceEdit policy see the link and layout buttons. Export and
        // Refresh below need only the page's view policy.
        builder.OpenComponent<AuthorizeView>(10);
        builder.AddComponentParameter(11, "Policy", "DeviceEdit");
        builder.AddAttribute(12, "ChildContent", (RenderFragment<AuthenticationState>)(_ => actions =>
        {
            actions.OpenElement(13, "button");
            actions.AddAttribute(14, "type", "button");
            actions.AddAttribute(15, "class", "nm-btn nm-btn-sm");
            actions.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddLink));
            actions.AddContent(17, "Add a link");
            actions.CloseElement();
            actions.AddMarkupContent(18, "\n            ");

            actions.OpenElement(19, "button");
            actions.AddAttribute(20, "type", "button");
            actions.AddAttribute(21, "class", "nm-btn nm-btn-sm");
            actions.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ArrangeGrid));
            actions.AddContent(23, "Arrange in a grid");
            actions.CloseElement();
            actions.AddMarkupContent(24, "\n            ");

            actions.OpenElement(25, "button");
            actions.AddAttribute(26, "type", "button");
            actions.AddAttribute(27, "class", "nm-btn nm-btn-sm");
            actions.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ArrangeCircle));
            actions.AddContent(29, "Arrange in a circle");
            actions.CloseElement();
            actions.AddMarkupContent(30, "\n            ");

            actions.OpenElement(31, "button");
            actions.AddAttribute(32, "type", "button");
            actions.AddAttribute(33, "class", "nm-btn nm-btn-primary nm-btn-sm");
            actions.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePositionsAsync));
            // Save layout stays disabled until the working copy differs from what was loaded, and
            // while a save is running.
            actions.AddAttribute(35, "disabled", !_dirty || _saving);
            actions.AddContent(36, _saving ? "Saving" : "Save layout");
            actions.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(37, "\n        ");

        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "type", "button");
        builder.AddAttribute(40, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAsync));
        // Export needs a drawn svg, so it is disabled before the first map loads.
        builder.AddAttribute(42, "disabled", _map is null);
        builder.AddContent(43, "Save as image");
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n        ");

        builder.OpenElement(45, "button");
        builder.AddAttribute(46, "type", "button");
        builder.AddAttribute(47, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAllAsync));
        // Refresh is disabled while the base page reports it is loading, which keeps refreshes
        // from overlapping.
        builder.AddAttribute(49, "disabled", Loading);
        builder.AddContent(50, "Refresh");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "nm-toolbar");

        // The site filter appears only when at least one site is configured. Without it, _site
        // stays empty and the map covers every device.
        if (_sites.Count > 0)
        {
            builder.OpenElement(58, "select");
            builder.AddAttribute(59, "class", "nm-input");
            builder.AddAttribute(60, "value", _site);
            builder.AddAttribute(61, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSiteChangedAsync));
            builder.AddAttribute(62, "aria-label", "Site");

            // This first option has an empty value and stands for every site, matching an empty
            // _site.
            builder.OpenElement(63, "option");
            builder.AddAttribute(64, "value");
            builder.AddContent(65, "Every site");
            builder.CloseElement();

            foreach (var site in _sites)
            {
                builder.OpenElement(66, "option");
                builder.AddAttribute(67, "value", site);
                builder.AddContent(68, site);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(69, "label");
        builder.AddAttribute(70, "class", "nm-check nm-nowrap");
        builder.OpenElement(71, "input");
        builder.AddAttribute(72, "type", "checkbox");
        builder.AddAttribute(73, "checked", _showUnmanaged);
        // The checkbox change carries a boolean value. Anything else is read as unchecked.
        builder.AddAttribute(74, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => _showUnmanaged = (bool?)e.Value ?? false));
        builder.CloseElement();
        builder.AddMarkupContent(75, "\n        ");
        builder.AddMarkupContent(76, "<span>List unmanaged neighbours</span>");
        builder.CloseElement();
        builder.AddMarkupContent(77, "\n\n    ");

        builder.OpenElement(78, "label");
        builder.AddAttribute(79, "class", "nm-check nm-nowrap");
        builder.OpenElement(80, "input");
        builder.AddAttribute(81, "type", "checkbox");
        builder.AddAttribute(82, "checked", _showPortLabels);
        builder.AddAttribute(83, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => _showPortLabels = (bool?)e.Value ?? false));
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n        ");
        builder.AddMarkupContent(85, "<span>Show port names</span>");
        builder.CloseElement();
        builder.AddMarkupContent(86, "\n\n    <span class=\"nm-spacer\"></span>");

        // While a node is selected, the hint becomes a chip naming it, with a cancel button that
        // clears the selection without moving the node.
        if (_selected is not null)
        {
            builder.OpenElement(87, "span");
            builder.AddAttribute(88, "class", "nm-chip");
            builder.AddMarkupContent(89, "\n            Placing ");
            builder.OpenElement(90, "span");
            builder.AddAttribute(91, "class", "nm-bold");
            builder.AddContent(92, _selected.Name);
            builder.CloseElement();
            builder.AddMarkupContent(93, " — click the map, or\n            ");
            builder.OpenElement(94, "button");
            builder.AddAttribute(95, "type", "button");
            builder.AddAttribute(96, "class", "nm-btn nm-btn-ghost nm-btn-sm");
            builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selected = null));
            builder.AddContent(98, "cancel");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(99, "<span class=\"nm-small nm-muted\">Click a node to move it, then click where it should go.</span>");
        }

        builder.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        // An empty map shows guidance instead of the cards. The link and unmanaged tables are then
        // hidden as well.
        if (_map is null || _map.Nodes.Count == 0)
        {
            builder.OpenComponent<EmptyState>(105);
            builder.AddComponentParameter(106, "Title", "Nothing to draw yet");
            builder.AddComponentParameter(107, "Description", "The map is built from LLDP, CDP and MikroTik neighbour data. Enable neighbour collection on a device template and poll a device that has neighbours.");
            builder.AddAttribute(108, "Actions", (RenderFragment)(actions =>
                actions.AddMarkupContent(109, "<a class=\"nm-btn nm-btn-primary\" href=\"/devices\">Devices</a>")));
            builder.CloseComponent();
            return;
        }

        RenderMapCard(builder, _map);
        RenderLinksCard(builder);

        // The unmanaged card appears only when the checkbox is on and the map reports at least one
        // such neighbour.
        if (_showUnmanaged && _map.Unmanaged.Count > 0)
        {
            RenderUnmanagedCard(builder, _map);
        }
    }

    private void RenderMapCard(RenderTreeBuilder builder, NetworkMap map)
    {
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "nm-card");
        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "nm-card-body nm-flush");
        builder.OpenElement(114, "div");
        builder.AddAttribute(115, "class", "nm-map");

        // The canvas click handler is on the svg itself, so only clicks that no node stops reach
        // OnCanvasClick.
        builder.OpenElement(116, "svg");
        builder.AddAttribute(117, "id", MapElementId);
        builder.AddAttribute(118, "viewBox", ViewBox);
        builder.AddAttribute(119, "width", "100%");
        // A fixed pixel height with full width is what makes OnCanvasClick undo a "meet" fit:
        // narrow containers scale by width and leave space above and below the drawing.
        builder.AddAttribute(120, "height", Invariant(CanvasHeight));
        builder.AddAttribute(121, "role", "img");
        builder.AddAttribute(122, "aria-label", "Network topology map");
        builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCanvasClick));
        // Leaves the browser's default click behaviour in place. The handler still runs.
        builder.AddEventPreventDefaultAttribute(124, "onclick", false);

        // A filled background covering the whole viewBox, so clicks between nodes land on an
        // element and the exported image has a solid background.
        builder.OpenElement(125, "rect");
        builder.AddAttribute(126, "x", "0");
        builder.AddAttribute(127, "y", "0");
        builder.AddAttribute(128, "width", Invariant(CanvasWidth));
        builder.AddAttribute(129, "height", Invariant(CanvasHeight));
        builder.AddAttribute(130, "fill", "var(--nm-surface)");
        builder.CloseElement();

        foreach (var edge in map.Edges)
        {
            // An edge is drawn only when both ends have a position. Edges to devices outside the
            // current site filter are skipped, although the footer still counts them.
            if (Position(edge.FromDeviceId) is not { } from || Position(edge.ToDeviceId) is not { } to)
            {
                continue;
            }

            builder.OpenElement(131, "line");
            builder.AddAttribute(132, "x1", Coord(from.X));
            builder.AddAttribute(133, "y1", Coord(from.Y));
            builder.AddAttribute(134, "x2", Coord(to.X));
            builder.AddAttribute(135, "y2", Coord(to.Y));
            builder.AddAttribute(136, "stroke", EdgeColour(edge));
            builder.AddAttribute(137, "stroke-width", EdgeWidth(edge));
            // Dependency edges are dashed. A null value leaves the attribute out, so other edges
            // are solid.
            builder.AddAttribute(138, "stroke-dasharray", edge.IsDependency ? "6 4" : null);
            builder.AddAttribute(139, "opacity", "0.75");
            builder.OpenElement(140, "title");
            builder.AddContent(141, EdgeTitle(edge));
            builder.CloseElement();
            builder.CloseElement();

            if (_showPortLabels && !string.IsNullOrWhiteSpace(edge.FromPort))
            {
                builder.OpenElement(142, "g");
                builder.OpenElement(143, "text");
                // Each port name sits on the line near its own end: 28% of the way from the source
                // and 72% toward the target. For a line from (100, 100) to (200, 300), the source
                // label goes at (128, 156) and the target label at (172, 244).
                builder.AddAttribute(144, "x", Coord(from.X + (to.X - from.X) * 0.28));
                builder.AddAttribute(145, "y", Coord(from.Y + (to.Y - from.Y) * 0.28));
                builder.AddAttribute(146, "font-size", "9");
                builder.AddAttribute(147, "fill", "var(--nm-text-muted)");
                builder.AddAttribute(148, "text-anchor", "middle");
                builder.AddContent(149, edge.FromPort);
                builder.CloseElement();
                builder.CloseElement();
            }

            if (_showPortLabels && !string.IsNullOrWhiteSpace(edge.ToPort))
            {
                builder.OpenElement(150, "g");
                builder.OpenElement(151, "text");
                builder.AddAttribute(152, "x", Coord(from.X + (to.X - from.X) * 0.72));
                builder.AddAttribute(153, "y", Coord(from.Y + (to.Y - from.Y) * 0.72));
                builder.AddAttribute(154, "font-size", "9");
                builder.AddAttribute(155, "fill", "var(--nm-text-muted)");
                builder.AddAttribute(156, "text-anchor", "middle");
                builder.AddContent(157, edge.ToPort);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        foreach (var node in map.Nodes)
        {
            // Every node on the map receives an entry in LoadMapAsync. The node's own coordinates
            // are only a fallback.
            var (x, y) = Position(node.DeviceId) ?? (node.X, node.Y);
            var selected = _selected?.DeviceId == node.DeviceId;

            builder.OpenElement(158, "g");
            builder.AddAttribute(159, "class", "nm-map-node");
            builder.AddAttribute(160, "style", "cursor:pointer");
            builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNodeClick(node)));
            // Stops the node's click from bubbling to the svg. Otherwise selecting a node would
            // also fire OnCanvasClick and drop the node where it already is.
            builder.AddEventStopPropagationAttribute(162, "onclick", true);

            builder.OpenElement(163, "circle");
            builder.AddAttribute(164, "cx", Coord(x));
            builder.AddAttribute(165, "cy", Coord(y));
            // The selected node grows from radius 16 to 20 and gets a thicker accent outline.
            builder.AddAttribute(166, "r", selected ? "20" : "16");
            builder.AddAttribute(167, "fill", StatusColour(node.Status));
            builder.AddAttribute(168, "stroke", selected ? "var(--nm-accent)" : "var(--nm-surface)");
            builder.AddAttribute(169, "stroke-width", selected ? "3" : "2");
            builder.OpenElement(170, "title");
            builder.AddContent(171, NodeTitle(node));
            builder.CloseElement();
            builder.CloseElement();

            if (node.OpenAlerts > 0)
            {
                // The red alert badge sits 13 units right of and above the node's centre. Its
                // count text is placed 3 units lower so it appears centred in the 7-unit circle.
                builder.OpenElement(172, "circle");
                builder.AddAttribute(173, "cx", Coord(x + 13));
                builder.AddAttribute(174, "cy", Coord(y - 13));
                builder.AddAttribute(175, "r", "7");
                builder.AddAttribute(176, "fill", "var(--nm-down)");
                builder.CloseElement();
                builder.AddMarkupContent(177, "\n                                    ");
                builder.OpenElement(178, "g");
                builder.OpenElement(179, "text");
                builder.AddAttribute(180, "x", Coord(x + 13));
                builder.AddAttribute(181, "y", Coord(y - 10));
                builder.AddAttribute(182, "font-size", "9");
                builder.AddAttribute(183, "fill", "#fff");
                builder.AddAttribute(184, "text-anchor", "middle");
                builder.AddAttribute(185, "font-weight", "600");
                builder.AddContent(186, Invariant(node.OpenAlerts));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(187, "g");
            builder.OpenElement(188, "text");
            builder.AddAttribute(189, "x", Coord(x));
            // The name and the address sit 30 and 42 units below the centre, clear of the 16 to 20
            // unit node circle. This is the reason for the 70-unit margin.
            builder.AddAttribute(190, "y", Coord(y + 30));
            builder.AddAttribute(191, "font-size", "11");
            builder.AddAttribute(192, "fill", "var(--nm-text)");
            builder.AddAttribute(193, "text-anchor", "middle");
            builder.AddContent(194, node.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(195, "\n\n                                ");

            builder.OpenElement(196, "g");
            builder.OpenElement(197, "text");
            builder.AddAttribute(198, "x", Coord(x));
            builder.AddAttribute(199, "y", Coord(y + 42));
            builder.AddAttribute(200, "font-size", "9");
            builder.AddAttribute(201, "fill", "var(--nm-text-muted)");
            builder.AddAttribute(202, "text-anchor", "middle");
            builder.AddContent(203, node.IpAddress);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(204, "\n\n            ");

        builder.OpenElement(205, "div");
        builder.AddAttribute(206, "class", "nm-card-foot");
        builder.OpenElement(207, "span");
        builder.AddAttribute(208, "class", "nm-legend");

        foreach (var entry in Legend)
        {
            builder.OpenElement(209, "span");
            builder.AddAttribute(210, "class", "nm-legend-item");
            builder.OpenElement(211, "span");
            builder.AddAttribute(212, "class", "nm-legend-swatch");
            builder.AddAttribute(213, "style", "background:" + entry.Colour);
            builder.CloseElement();
            builder.AddMarkupContent(214, "\n                            ");
            builder.OpenElement(215, "span");
            builder.AddContent(216, entry.Title);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(217, "\n                <span class=\"nm-spacer\"></span>\n                ");
        builder.OpenElement(218, "span");
        builder.AddAttribute(219, "class", "nm-small nm-muted");
        // Counts all nodes and edges in the map, including edges skipped above for lack of a
        // position.
        builder.AddContent(220, Invariant(map.Nodes.Count));
        builder.AddContent(221, " devices, ");
        builder.AddContent(222, Invariant(map.Edges.Count));
        builder.AddMarkupContent(223, " links\n                ");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderLinksCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(224, "div");
        builder.AddAttribute(225, "class", "nm-card nm-mt");
        builder.OpenElement(226, "div");
        builder.AddAttribute(227, "class", "nm-card-head");
        builder.AddMarkupContent(228, "<span>Links</span>\n                <span class=\"nm-spacer\"></span>\n                ");
        builder.OpenElement(229, "span");
        builder.AddAttribute(230, "class", "nm-small nm-muted");
        builder.AddContent(231, Invariant(_links.Count));
        builder.AddContent(232, " on the map");
        builder.CloseElement();
        builder.CloseElement();

        // With no links, an explanation replaces the table. The card heading still shows the count
        // of 0.
        if (_links.Count == 0)
        {
            builder.AddMarkupContent(233, "<div class=\"nm-card-body\"><p class=\"nm-small nm-muted\">\n                        No links yet. They appear here as neighbour discovery finds them, and you can\n                        draw one by hand for a connection the protocols cannot see &mdash; through an\n                        unmanaged switch, for instance.\n                    </p></div>");
        }
        else
        {
            builder.OpenElement(234, "div");
            builder.AddAttribute(235, "class", "nm-card-body nm-flush");
            builder.OpenElement(236, "div");
            builder.AddAttribute(237, "class", "nm-table-wrap");
            builder.OpenElement(238, "table");
            builder.AddAttribute(239, "class", "nm-table nm-table-compact");
            builder.AddMarkupContent(240, "<thead><tr><th>From</th>\n                                    <th>Port</th>\n                                    <th>To</th>\n                                    <th>Port</th>\n                                    <th>Learned from</th>\n                                    <th>Note</th>\n                                    <th></th></tr></thead>\n                            ");
            builder.OpenElement(241, "tbody");

            // Each pass of the loop binds its own link variable, so the Edit and Delete handlers
            // act on the row they were drawn in.
            foreach (var link in _links)
            {
                builder.OpenElement(242, "tr");

                builder.OpenElement(243, "td");
                builder.AddAttribute(244, "class", "nm-truncate");
                builder.OpenComponent<DeviceLink>(245);
                builder.AddComponentParameter(246, "DeviceId", link.LocalDeviceId);
                builder.AddComponentParameter(247, "Name", DeviceName(link.LocalDeviceId));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(248, "\n                                        ");

                builder.OpenElement(249, "td");
                builder.AddAttribute(250, "class", "nm-nowrap nm-muted");
                builder.AddContent(251, link.LocalPortName ?? "—");
                builder.CloseElement();
                builder.AddMarkupContent(252, "\n                                        ");

                builder.OpenElement(253, "td");
                builder.AddAttribute(254, "class", "nm-truncate");
                // A managed far end links to its device page. An unmanaged one shows plain text,
                // falling back from system name to chassis id.
                if (link.RemoteDeviceId is { } remoteId)
                {
                    builder.OpenComponent<DeviceLink>(255);
                    builder.AddComponentParameter(256, "DeviceId", remoteId);
                    builder.AddComponentParameter(257, "Name", DeviceName(remoteId));
                    builder.CloseComponent();
                }
                else
                {
                    builder.AddContent(258, link.RemoteSystemName ?? link.RemoteChassisId ?? "Unmanaged neighbour");
                }
                builder.CloseElement();
                builder.AddMarkupContent(259, "\n                                        ");

                builder.OpenElement(260, "td");
                builder.AddAttribute(261, "class", "nm-nowrap nm-muted");
                builder.AddContent(262, link.RemotePortName ?? "—");
                builder.CloseElement();
                builder.AddMarkupContent(263, "\n                                        ");

                builder.OpenElement(264, "td");
                builder.AddAttribute(265, "class", "nm-nowrap");
                builder.OpenElement(266, "span");
                // Hand-drawn links get the info badge. Learned ones show the name of their
                // protocol.
                builder.AddAttribute(267, "class", "nm-badge " + (link.IsManual ? "info" : "neutral"));
                builder.AddContent(268, link.IsManual ? "Drawn by hand" : link.Protocol.ToString());
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(269, "\n                                        ");

                builder.OpenElement(270, "td");
                builder.AddAttribute(271, "class", "nm-truncate nm-muted");
                builder.AddContent(272, link.Notes ?? "—");
                builder.CloseElement();
                builder.AddMarkupContent(273, "\n                                        ");

                builder.OpenElement(274, "td");
                builder.AddAttribute(275, "class", "nm-right nm-nowrap");
                // The row actions are hidden from users without DeviceEdit, even though the table
                // itself is visible to them.
                builder.OpenComponent<AuthorizeView>(276);
                builder.AddComponentParameter(277, "Policy", "DeviceEdit");
                builder.AddAttribute(278, "ChildContent", (RenderFragment<AuthenticationState>)(_ => actions =>
                {
                    actions.OpenElement(279, "button");
                    actions.AddAttribute(280, "type", "button");
                    actions.AddAttribute(281, "class", "nm-btn nm-btn-sm");
                    actions.AddAttribute(282, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditLink(link)));
                    actions.AddContent(283, "Edit");
                    actions.CloseElement();
                    actions.AddMarkupContent(284, "\n                                                ");
                    actions.OpenElement(285, "button");
                    actions.AddAttribute(286, "type", "button");
                    actions.AddAttribute(287, "class", "nm-btn nm-btn-sm nm-btn-danger");
                    actions.AddAttribute(288, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDeleteLink(link)));
                    actions.AddContent(289, "Delete");
                    actions.CloseElement();
                }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderUnmanagedCard(RenderTreeBuilder builder, NetworkMap map)
    {
        builder.OpenElement(290, "div");
        builder.AddAttribute(291, "class", "nm-card nm-mt");
        builder.OpenElement(292, "div");
        builder.AddAttribute(293, "class", "nm-card-head");
        builder.OpenElement(294, "span");
        builder.AddContent(295, "Neighbours not managed by ");
        builder.AddContent(296, "NetMon");
        builder.CloseElement();
        builder.AddMarkupContent(297, "\n                    <span class=\"nm-spacer\"></span>\n                    ");
        builder.OpenElement(298, "span");
        builder.AddAttribute(299, "class", "nm-small nm-muted");
        builder.AddContent(300, Invariant(map.Unmanaged.Count));
        builder.AddContent(301, " seen");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(302, "\n                ");

        builder.OpenElement(303, "div");
        builder.AddAttribute(304, "class", "nm-card-body nm-flush");
        builder.OpenElement(305, "div");
        builder.AddAttribute(306, "class", "nm-table-wrap");
        builder.OpenElement(307, "table");
        builder.AddAttribute(308, "class", "nm-table nm-table-compact");
        builder.AddMarkupContent(309, "<thead><tr><th>Seen from</th>\n                                    <th>Local port</th>\n                                    <th>Neighbour</th>\n                                    <th>Remote port</th>\n                                    <th>Management address</th>\n                                    <th>Platform</th>\n                                    <th></th></tr></thead>\n                            ");
        builder.OpenElement(310, "tbody");

        // Each row names the managed device that reported the neighbour, using the map's node
        // names.
        foreach (var neighbour in map.Unmanaged)
        {
            builder.OpenElement(311, "tr");

            builder.OpenElement(312, "td");
            builder.AddAttribute(313, "class", "nm-truncate");
            builder.OpenComponent<DeviceLink>(314);
            builder.AddComponentParameter(315, "DeviceId", neighbour.SeenFromDeviceId);
            builder.AddComponentParameter(316, "Name", NodeName(neighbour.SeenFromDeviceId));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(317, "\n                                        ");

            builder.OpenElement(318, "td");
            builder.AddAttribute(319, "class", "nm-nowrap nm-muted");
            builder.AddContent(320, neighbour.LocalPort);
            builder.CloseElement();
            builder.AddMarkupContent(321, "\n                                        ");

            builder.OpenElement(322, "td");
            builder.AddAttribute(323, "class", "nm-truncate");
            // Shows the neighbour's system name, or its chassis id when it reports none.
            builder.AddContent(324, neighbour.SystemName ?? neighbour.ChassisId);
            builder.CloseElement();
            builder.AddMarkupContent(325, "\n                                        ");

            builder.OpenElement(326, "td");
            builder.AddAttribute(327, "class", "nm-nowrap nm-muted");
            builder.AddContent(328, neighbour.RemotePort);
            builder.CloseElement();
            builder.AddMarkupContent(329, "\n                                        ");

            builder.OpenElement(330, "td");
            builder.AddAttribute(331, "class", "nm-num nm-nowrap");
            builder.AddContent(332, neighbour.ManagementAddress);
            builder.CloseElement();
            builder.AddMarkupContent(333, "\n                                        ");

            builder.OpenElement(334, "td");
            builder.AddAttribute(335, "class", "nm-truncate nm-muted");
            builder.AddContent(336, neighbour.Platform);
            builder.CloseElement();
            builder.AddMarkupContent(337, "\n                                        ");

            builder.OpenElement(338, "td");
            builder.AddAttribute(339, "class", "nm-right");
            // A probe link appears only when a management address is known. The address is
            // URL-escaped before it goes into the discovery page's query string.
            if (!string.IsNullOrWhiteSpace(neighbour.ManagementAddress))
            {
                builder.OpenElement(340, "a");
                builder.AddAttribute(341, "class", "nm-btn nm-btn-sm");
                builder.AddAttribute(342, "href", "/discovery?target=" + Uri.EscapeDataString(neighbour.ManagementAddress!));
                builder.AddMarkupContent(343, "\n                                                    Probe it\n                                                ");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderLinkEditor(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Modal>(345);
        builder.AddComponentParameter(346, "Visible", _linkOpen);
        builder.AddComponentParameter(347, "Title", _linkId == 0 ? "Add a link" : "Edit this link");
        builder.AddComponentParameter(348, "OnClose", EventCallback.Factory.Create(this, () => _linkOpen = false));
        builder.AddAttribute(349, "ChildContent", (RenderFragment)(body =>
        {
            // Device pickers appear only when adding. Both list the whole device list, not only
            // devices on the current map.
            if (_linkId == 0)
            {
                body.AddMarkupContent(350, "<p class=\"nm-small nm-muted\">\n            Draw a connection the neighbour protocols cannot report &mdash; a run through an\n            unmanaged switch, a dark fibre, or a device with LLDP and CDP switched off. A link\n            drawn by hand is never removed by a neighbour refresh.\n        </p>");
                body.OpenElement(351, "div");
                body.AddAttribute(352, "class", "nm-grid-2");

                body.OpenElement(353, "div");
                body.AddAttribute(354, "class", "nm-field");
                body.AddMarkupContent(355, "<label class=\"nm-label\" for=\"link-local\">From device</label>\n                ");
                body.OpenElement(356, "select");
                body.AddAttribute(357, "id", "link-local");
                body.AddAttribute(358, "class", "nm-input");
                // The picker is bound to the int field in both directions. The value is formatted
                // for the select, and the binder parses the chosen option back into an id.
                body.AddAttribute(359, "value", BindConverter.FormatValue(_linkLocalId));
                body.AddAttribute(360, "onchange", EventCallback.Factory.CreateBinder(this, value => _linkLocalId = value, _linkLocalId));
                body.SetUpdatesAttributeName("value");
                body.OpenElement(361, "option");
                // Value 0 is the "not chosen" option, matching the 0 that OpenAddLink stages.
                body.AddAttribute(362, "value", "0");
                body.AddContent(363, "Choose a device");
                body.CloseElement();
                foreach (var device in _devices)
                {
                    body.OpenElement(364, "option");
                    body.AddAttribute(365, "value", device.Id);
                    body.AddContent(366, device.Name);
                    body.AddContent(367, " (");
                    body.AddContent(368, device.IpAddress);
                    body.AddContent(369, ")");
                    body.CloseElement();
                }
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(370, "\n\n            ");

                body.OpenElement(371, "div");
                body.AddAttribute(372, "class", "nm-field");
                body.AddMarkupContent(373, "<label class=\"nm-label\" for=\"link-remote\">To device</label>\n                ");
                body.OpenElement(374, "select");
                body.AddAttribute(375, "id", "link-remote");
                body.AddAttribute(376, "class", "nm-input");
                body.AddAttribute(377, "value", BindConverter.FormatValue(_linkRemoteId));
                body.AddAttribute(378, "onchange", EventCallback.Factory.CreateBinder(this, value => _linkRemoteId = value, _linkRemoteId));
                body.SetUpdatesAttributeName("value");
                body.OpenElement(379, "option");
                body.AddAttribute(380, "value", "0");
                body.AddContent(381, "Choose a device");
                body.CloseElement();
                foreach (var device in _devices)
                {
                    body.OpenElement(382, "option");
                    body.AddAttribute(383, "value", device.Id);
                    body.AddContent(384, device.Name);
                    body.AddContent(385, " (");
                    body.AddContent(386, device.IpAddress);
                    body.AddContent(387, ")");
                    body.CloseElement();
                }
                body.CloseElement();
                body.CloseElement();

                body.CloseElement();
            }
            else
            {
                // Edit mode shows the fixed summary of the two ends in place of the pickers.
                body.OpenElement(388, "p");
                body.AddAttribute(389, "class", "nm-small nm-muted");
                body.AddContent(390, _linkSummary);
                body.CloseElement();
                body.AddMarkupContent(391, "\n        ");
                body.AddMarkupContent(392, "<p class=\"nm-small nm-muted\">\n            The devices at each end cannot be changed: a link between different devices is a\n            different connection, so delete this one and draw that.\n        </p>");
            }

            body.OpenElement(393, "div");
            body.AddAttribute(394, "class", "nm-grid-2");

            body.OpenElement(395, "div");
            body.AddAttribute(396, "class", "nm-field");
            body.AddMarkupContent(397, "<label class=\"nm-label\" for=\"link-local-port\">Port at the first device</label>\n            ");
            body.OpenElement(398, "input");
            body.AddAttribute(399, "id", "link-local-port");
            body.AddAttribute(400, "class", "nm-input");
            // The browser limits port names to 128 characters and the note to 512.
            body.AddAttribute(401, "maxlength", "128");
            body.AddAttribute(402, "placeholder", "for example ether1");
            body.AddAttribute(403, "value", BindConverter.FormatValue(_linkLocalPort));
            body.AddAttribute(404, "onchange", EventCallback.Factory.CreateBinder(this, value => _linkLocalPort = value, _linkLocalPort));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(405, "\n\n        ");

            body.OpenElement(406, "div");
            body.AddAttribute(407, "class", "nm-field");
            body.AddMarkupContent(408, "<label class=\"nm-label\" for=\"link-remote-port\">Port at the second device</label>\n            ");
            body.OpenElement(409, "input");
            body.AddAttribute(410, "id", "link-remote-port");
            body.AddAttribute(411, "class", "nm-input");
            body.AddAttribute(412, "maxlength", "128");
            body.AddAttribute(413, "placeholder", "for example Gi0/1");
            body.AddAttribute(414, "value", BindConverter.FormatValue(_linkRemotePort));
            body.AddAttribute(415, "onchange", EventCallback.Factory.CreateBinder(this, value => _linkRemotePort = value, _linkRemotePort));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();

            body.CloseElement();
            body.AddMarkupContent(416, "\n\n    ");

            body.OpenElement(417, "div");
            body.AddAttribute(418, "class", "nm-field");
            body.AddMarkupContent(419, "<label class=\"nm-label\" for=\"link-notes\">Note</label>\n        ");
            body.OpenElement(420, "input");
            body.AddAttribute(421, "id", "link-notes");
            body.AddAttribute(422, "class", "nm-input");
            body.AddAttribute(423, "maxlength", "512");
            body.AddAttribute(424, "placeholder", "for example patch panel B, port 14");
            body.AddAttribute(425, "value", BindConverter.FormatValue(_linkNotes));
            body.AddAttribute(426, "onchange", EventCallback.Factory.CreateBinder(this, value => _linkNotes = value, _linkNotes));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(427, "\n\n    ");

            body.OpenElement(428, "div");
            body.AddAttribute(429, "class", "nm-modal-foot");
            body.AddMarkupContent(430, "<span class=\"nm-spacer\"></span>\n        ");
            body.OpenElement(431, "button");
            body.AddAttribute(432, "type", "button");
            body.AddAttribute(433, "class", "nm-btn");
            body.AddAttribute(434, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _linkOpen = false));
            body.AddContent(435, "Cancel");
            body.CloseElement();
            body.AddMarkupContent(436, "\n        ");
            body.OpenElement(437, "button");
            body.AddAttribute(438, "type", "button");
            body.AddAttribute(439, "class", "nm-btn nm-btn-primary");
            body.AddAttribute(440, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveLinkAsync));
            // Disabled while a link change is running, which keeps the add or save from being sent
            // twice.
            body.AddAttribute(441, "disabled", _busy);
            body.AddContent(442, _linkId == 0 ? "Add the link" : "Save the link");
            body.CloseElement();
            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderDeleteConfirmation(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Modal>(444);
        builder.AddComponentParameter(445, "Visible", _deleteLinkOpen);
        builder.AddComponentParameter(446, "Title", "Delete this link?");
        builder.AddComponentParameter(447, "OnClose", EventCallback.Factory.Create(this, () => _deleteLinkOpen = false));
        builder.AddAttribute(448, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(449, "p");
            body.AddContent(450, _linkSummary);
            body.CloseElement();

            // The warning appears only when there is a target and it was learned by a protocol,
            // since only such links can come back on the next refresh.
            if (_deleteTarget?.IsManual == false)
            {
                body.OpenElement(451, "div");
                body.AddAttribute(452, "class", "nm-alert warn");
                body.AddAttribute(453, "role", "alert");
                body.AddMarkupContent(454, "\n            This link was learned from ");
                body.AddContent(455, _deleteTarget.Protocol);
                body.AddMarkupContent(456, ", not drawn by hand. If the device\n            is still advertising the neighbour, the next refresh will learn it again &mdash;\n            deleting the line does not change the cabling.\n        ");
                body.CloseElement();
            }

            body.OpenElement(457, "div");
            body.AddAttribute(458, "class", "nm-modal-foot");
            body.AddMarkupContent(459, "<span class=\"nm-spacer\"></span>\n        ");
            body.OpenElement(460, "button");
            body.AddAttribute(461, "type", "button");
            body.AddAttribute(462, "class", "nm-btn");
            // Cancel only hides the dialog. The target and summary stay until the next
            // OpenDeleteLink or a successful delete.
            body.AddAttribute(463, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _deleteLinkOpen = false));
            body.AddContent(464, "Cancel");
            body.CloseElement();
            body.AddMarkupContent(465, "\n        ");
            body.OpenElement(466, "button");
            body.AddAttribute(467, "type", "button");
            body.AddAttribute(468, "class", "nm-btn nm-btn-danger");
            body.AddAttribute(469, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteLinkAsync));
            body.AddAttribute(470, "disabled", _busy);
            body.AddContent(471, "Delete the link");
            body.CloseElement();
            body.CloseElement();
        }));
        builder.CloseComponent();
    }
}
