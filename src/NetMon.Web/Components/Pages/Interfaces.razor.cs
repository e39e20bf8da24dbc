/*
 * Lists network interfaces page by page for the instance chosen in the shared InstanceSwitcher
 * state, with filters for device, oper status, problems, uplinks and free-text search. Every
 * handler first changes the single _query object, usually resets it to page 1, and then calls
 * SearchAsync, which replaces _page and _downCount. The device list for the dropdown is loaded on
 * start and again whenever the instance selection changes. Subscribing to that change in
 * OnInitializedAsync needs the matching unsubscribe in Dispose.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Web.Components.Shared;
using InstanceState = NetMon.Web.Components.Shared.InstanceSwitcher.InstanceState;

namespace NetMon.Web.Components.Pages;

/// <summary>
/// Every interface, across every device, with the device's own state beside it.
/// </summary>
[Authorize(Policy = "DeviceView")]
[Route("/interfaces")]
public partial class Interfaces : NetMonPage
{
    [Inject] private InstanceState Selection { get; set; } = null!;
    [SupplyParameterFromQuery(Name = "deviceId")] private int? DeviceIdFromQuery { get; set; }

    /// <summary>
    /// The one query object that every handler changes, so a filter, sort and page size stay in
    /// effect until something changes them.
    /// </summary>
    private readonly InterfaceQuery _query = new() { PageSize = 50, SortBy = nameof(NetworkInterface.Name) };

    private PagedResult<NetworkInterface>? _page;
    private IReadOnlyList<Device> _devices = [];
    private string _operFilter = string.Empty;
    /// <summary>
    /// Holds the dropdown's device id, where 0 means all devices and maps to a null DeviceId on the
    /// query.
    /// </summary>
    private int _deviceFilter;
    /// <summary>
    /// Comes from CountDownAsync, which receives only the token and not _query.
    /// </summary>
    private int _downCount;

    private CancellationTokenSource? _searchDebounce;

    protected override async Task OnInitializedAsync()
    {
        Selection.Changed += OnSelectionChanged;

        _query.InstanceId = Selection.SelectedInstanceId;
        // Null, zero and negative query values all leave the device filter unset.
        if (DeviceIdFromQuery is > 0)
        {
            _deviceFilter = DeviceIdFromQuery.Value;
            _query.DeviceId = DeviceIdFromQuery.Value;
        }

        await LoadDevicesAsync();
        await SearchAsync();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Selection.Changed -= OnSelectionChanged;
            _searchDebounce?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Event handlers return void, so the async work is started and its task discarded.
    /// </summary>
    private void OnSelectionChanged() => _ = ApplyInstanceAsync();

    private async Task ApplyInstanceAsync()
    {
        _query.InstanceId = Selection.SelectedInstanceId;
        _query.Page = 1;
        await LoadDevicesAsync();

        // If the device filter points to a device missing from the new instance's list, it is
        // cleared. Otherwise the search would use a device the dropdown can no longer show.
        if (_deviceFilter != 0 && _devices.All(d => d.Id != _deviceFilter))
        {
            _deviceFilter = 0;
            _query.DeviceId = null;
        }

        await SearchAsync();
    }

    /// <summary>
    /// Loads at most the first 1000 devices by name, and the check in ApplyInstanceAsync uses this
    /// list. It passes false where SearchAsync passes showSpinner: true.
    /// </summary>
    private Task LoadDevicesAsync() => LoadAsync(async (services, ct) =>
    {
        var devices = services.GetRequiredService<IDeviceRepository>();
        _devices = (await devices.SearchAsync(new DeviceQuery
        {
            InstanceId = Selection.SelectedInstanceId,
            PageSize = 1000,
            SortBy = nameof(Device.Name),
        }, ct)).Items;
    }, false);

    private Task SearchAsync() => LoadAsync(async (services, ct) =>
    {
        var interfaces = services.GetRequiredService<IInterfaceRepository>();
        _page = await interfaces.SearchAsync(_query, ct);
        _downCount = await interfaces.CountDownAsync(ct);
    }, showSpinner: true);

    private async Task OnSearchInput(ChangeEventArgs args)
    {
        _query.Search = args.Value?.ToString();
        _query.Page = 1;

        // Each keystroke cancels the delay still pending from the keystroke before. The search
        // runs only after 300 ms without typing.
        _searchDebounce?.Cancel();
        _searchDebounce?.Dispose();
        // The source is linked to Leaving, so leaving the page also cancels the pending search.
        _searchDebounce = CancellationTokenSource.CreateLinkedTokenSource(Leaving);
        var token = _searchDebounce.Token;

        try { await Task.Delay(TimeSpan.FromMilliseconds(300), token); }
        catch (OperationCanceledException) { return; }

        if (!token.IsCancellationRequested)
        {
            await SearchAsync();
        }
    }

    private Task OnDeviceChangedAsync(ChangeEventArgs args)
    {
        // Empty or non-numeric values parse to 0, which means all devices.
        _deviceFilter = int.TryParse(args.Value?.ToString(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0;
        _query.DeviceId = _deviceFilter == 0 ? null : _deviceFilter;
        _query.Page = 1;
        return SearchAsync();
    }

    private Task OnOperChangedAsync(ChangeEventArgs args)
    {
        _operFilter = args.Value?.ToString() ?? string.Empty;
        // An empty selection does not parse, so OperStatus becomes null and no status filter is
        // applied.
        _query.OperStatus = Enum.TryParse<InterfaceOperStatus>(_operFilter, out var status) ? status : null;
        _query.Page = 1;
        return SearchAsync();
    }

    /// <summary>
    /// A null argument leaves that flag as it is. A false uplinks value becomes null, so no uplink
    /// filter is applied, while a false problems value is stored as false.
    /// </summary>
    private Task ToggleAsync(bool? problems = null, bool? uplinks = null)
    {
        if (problems.HasValue)
        {
            _query.ProblemsOnly = problems.Value;
        }

        if (uplinks.HasValue)
        {
            _query.UplinksOnly = uplinks.Value ? true : null;
        }

        _query.Page = 1;
        return SearchAsync();
    }

    /// <summary>
    /// Sort order, page size and the instance are left unchanged.
    /// </summary>
    private Task ResetAsync()
    {
        _deviceFilter = 0;
        _operFilter = string.Empty;

        _query.DeviceId = null;
        _query.OperStatus = null;
        _query.AdminStatus = null;
        _query.Monitored = null;
        _query.UplinksOnly = null;
        _query.ProblemsOnly = false;
        _query.MinSpeedMbps = null;
        _query.Search = null;
        _query.Page = 1;

        return SearchAsync();
    }

    private Task OnPageSizeChangedAsync(int size)
    {
        _query.PageSize = size;
        _query.Page = 1;
        return SearchAsync();
    }

    private Task GoToPageAsync(int page)
    {
        _query.Page = page;
        return SearchAsync();
    }

    /// <summary>
    /// Clicking the current column flips the direction. A new column starts descending for
    /// utilisation and speed and ascending for the rest, so the first click on SpeedBps shows the
    /// fastest interfaces first and a second click reverses that.
    /// </summary>
    private Task SortAsync(string column)
    {
        if (string.Equals(_query.SortBy, column, StringComparison.OrdinalIgnoreCase))
        {
            _query.SortDescending = !_query.SortDescending;
        }
        else
        {
            _query.SortBy = column;
            _query.SortDescending = column is nameof(NetworkInterface.InUtilizationPercent)
                                     or nameof(NetworkInterface.SpeedBps);
        }

        _query.Page = 1;
        return SearchAsync();
    }

    private MarkupString SortMark(string column)
    {
        if (!string.Equals(_query.SortBy, column, StringComparison.OrdinalIgnoreCase))
        {
            return new MarkupString(string.Empty);
        }

        // The entities render as a down triangle for descending order and an up triangle for
        // ascending order.
        return new MarkupString(_query.SortDescending ? "&#9660;" : "&#9650;");
    }

    /// <summary>
    /// For example, 95 maps to "down", 75 to "warn" and 50 to "up".
    /// </summary>
    private static string UtilisationClass(double percent) => percent switch
    {
        >= 90 => "down",
        >= 70 => "warn",
        _ => "up",
    };

    /// <summary>
    /// Values outside 0 to 100 are clamped, so 150 renders as "100%" and -3 as "0%". 12.5 renders
    /// as "12.5%".
    /// </summary>
    private static string Percent(double value)
        => Math.Clamp(value, 0, 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>Count rendered explicitly with the invariant culture, so no
    /// grouping separator is inserted and no culture is involved.</summary>
    private static string Invariant(int value)
        => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static string Invariant(long value)
        => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
