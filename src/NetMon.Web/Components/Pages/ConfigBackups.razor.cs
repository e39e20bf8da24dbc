/*
 * Shows the paged history of configuration backups for the instance chosen in the injected
 * InstanceState, filtered by device and result, and lets a user view, copy or download one
 * backup's stored text, compare two ticked backups, pin them, and, under the ConfigBackupRun
 * policy, run a backup, clear old ones or delete one. Every filter or paging change resets or sets
 * the page on the shared _request and calls SearchAsync, and each successful change made through
 * the backup service reloads the history the same way. Visibility of the viewer, diff and run
 * modals and the delete dialog comes from nullable or flag fields (_content, _diff, _runOpen,
 * _deleteTarget), which the handlers set and the close callbacks clear. _busy is raised around the
 * longer service calls to disable buttons. On start the page subscribes to instance changes, loads
 * devices before the history, and only then opens a deep-linked backup.
 */
namespace NetMon.Web.Components.Pages;

using System.Globalization;
using System.Text;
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
using NetMon.Web.Components.Shared;
using InstanceState = NetMon.Web.Components.Shared.InstanceSwitcher.InstanceState;

/// <summary>
/// Configuration backup history with per-backup retrieval and a line-level comparison
/// between any two backups.
/// </summary>
/// <remarks>
/// Reading the history is <c>ConfigBackupView</c>; running a backup, clearing old backups
/// and deleting one is the privileged <c>ConfigBackupRun</c>.
/// </remarks>
[Authorize(Policy = "ConfigBackupView")]
[Route("/backups")]
[InteractiveServerRenderMode]
public partial class ConfigBackups : NetMonPage, IDisposable
{
    /// <summary>
    /// Shared paging state that SearchAsync sends as it stands: 50 rows, newest first by
    /// StartedUtc. Handlers mutate it in place, and every filter change sets Page back to 1.
    /// </summary>
    private readonly PagedRequest _request = new() { PageSize = 50, SortBy = "StartedUtc", SortDescending = true };

    /// <summary>
    /// Null until the first search returns. LoadingBlock only shows its spinner while loading with
    /// no page yet, so a refresh keeps the previous table on screen.
    /// </summary>
    private PagedResult<ConfigBackup>? _page;
    /// <summary>
    /// Devices of the selected instance. They feed the device filter and, narrowed to backup
    /// candidates, the run form.
    /// </summary>
    private IReadOnlyList<Device> _devices = Array.Empty<Device>();
    /// <summary>
    /// Zero means no device filter. SearchAsync passes null to the repository in that case.
    /// </summary>
    private int _deviceFilter;
    /// <summary>
    /// Raw value of the result select, kept so the select shows what was chosen. _status holds it
    /// parsed, or null for "any result".
    /// </summary>
    private string _statusFilter = string.Empty;
    private ConfigBackupStatus? _status;

    // ── Comparison ──────────────────────────────────────────────────────────
    private ConfigBackup? _compareLeft;
    /// <summary>
    /// Comparison pair, matched to rows by Id. ToggleComparison keeps the left one no newer than
    /// the right by StartedUtc when both are set.
    /// </summary>
    private ConfigBackup? _compareRight;
    /// <summary>
    /// A non-null diff makes the differences modal visible, and closing that modal sets it back to
    /// null.
    /// </summary>
    private ConfigDiff? _diff;
    /// <summary>
    /// Starts true and is not reset between comparisons, so the last choice carries over. It
    /// filters only the on-screen table through DiffLines; the downloaded diff always has every
    /// line.
    /// </summary>
    private bool _diffChangesOnly = true;

    // ── Content viewer ──────────────────────────────────────────────────────
    private string? _content;
    /// <summary>
    /// The backup whose text is in _content. It supplies the device name and time for the download
    /// file name.
    /// </summary>
    private ConfigBackup? _contentBackup;
    private string _contentTitle = "Configuration";

    // ── Delete ──────────────────────────────────────────────────────────────
    private ConfigBackup? _deleteTarget;

    // ── Run a backup now ────────────────────────────────────────────────────
    private bool _runOpen;
    /// <summary>
    /// Zero means no device chosen. The Back up now button is disabled and RunBackupAsync returns
    /// at once. After a successful run it is not cleared, so reopening the form keeps the same
    /// device.
    /// </summary>
    private int _runDeviceId;
    private string? _runLabel;

    /// <summary>
    /// Raised by compare, view, retention and run while their service call is in flight, and
    /// lowered in their finally blocks. It disables the buttons that read it.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Its SelectedInstanceId bounds both the device list and the backup search. Its Changed event
    /// drives ApplyInstanceAsync.
    /// </summary>
    [Inject] private InstanceState Selection { get; set; } = null!;
    /// <summary>
    /// Used for the browser-side netmon.downloadText and netmon.copyToClipboard calls. Each call
    /// catches JSDisconnectedException, so a closed circuit ends the action quietly.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Single-backup deep link: <c>/backups?id=&lt;backupId&gt;</c> opens the stored
    /// configuration of one specific backup. Opened with the viewer already up because that
    /// is what the link asked for; the page behind it remains the full history.
    /// </summary>
    [SupplyParameterFromQuery(Name = "id")]
    private long? BackupIdFromQuery { get; set; }

    /// <summary>
    /// Device filter seed for deep links. Defaults the history to one device before the
    /// first load.
    /// </summary>
    [SupplyParameterFromQuery(Name = "deviceId")]
    private int? DeviceIdFromQuery { get; set; }

    /// <summary>The current tab can change while this instance is alive.</summary>
    private void OnSelectionChanged() => _ = ApplyInstanceAsync();

    /// <summary>
    /// Rows for the diff table. With changes only on, Unchanged lines are filtered out and copied
    /// on each read. For example, lines [Unchanged, Added, Removed] give two rows; with it off, all
    /// three come straight from the diff.
    /// </summary>
    private IReadOnlyList<ConfigDiffLine> DiffLines => _diff is null
        ? Array.Empty<ConfigDiffLine>()
        : _diffChangesOnly
            ? _diff.Lines.Where(l => l.Kind != ConfigDiffKind.Unchanged).ToArray()
            : _diff.Lines;

    /// <summary>
    /// The order matters. The subscription comes first so later instance switches are seen. Devices
    /// load before the history, and the deep link is resolved after both.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Selection.Changed += OnSelectionChanged;
        // Only a positive deviceId seeds the filter. Zero, a negative value or a missing value
        // leaves "any device".
        if (DeviceIdFromQuery is { } deviceId and > 0) _deviceFilter = deviceId;
        await LoadDevicesAsync();
        await SearchAsync();

        // Deep link: open that backup's viewer once the history has loaded, so the page
        // shows both at once and closing the viewer lands back on the full list.
        if (BackupIdFromQuery is { } backupId) await ViewByIdAsync(backupId);
    }

    /// <summary>
    /// Removes the handler added in OnInitializedAsync, so the event no longer holds a delegate
    /// into this disposed page.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) Selection.Changed -= OnSelectionChanged;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Runs, without being awaited, on each instance switch. The page goes back to 1 and the
    /// devices reload before the filter check, because that check tests against the new list.
    /// </summary>
    private async Task ApplyInstanceAsync()
    {
        _request.Page = 1;
        await LoadDevicesAsync();

        // Drop a device filter that points at another tab's device rather than silently
        // returning an empty page.
        if (_deviceFilter != 0 && _devices.All(d => d.Id != _deviceFilter)) _deviceFilter = 0;
        // Runs after any stale device filter has been dropped, so the query uses the cleaned
        // filter.
        await SearchAsync();
    }

    /// <summary>
    /// Devices for the filter list, bounded by the selected tab.
    /// </summary>
    private Task LoadDevicesAsync() => LoadAsync(async (services, ct) =>
    {
        var repo = services.GetRequiredService<IDeviceRepository>();
        // Up to 1000 devices of the selected instance, sorted by name. Devices beyond the first
        // 1000 by name appear in neither the filter nor the run form.
        var page = await repo.SearchAsync(new DeviceQuery { InstanceId = Selection.SelectedInstanceId, PageSize = 1000, SortBy = "Name" }, ct);
        _devices = page.Items;
    });

    /// <summary>
    /// Passes showSpinner: false to the base LoadAsync, so paging and filtering reuse the current
    /// table rather than the full loading block.
    /// </summary>
    private Task SearchAsync() => LoadAsync(async (services, ct) =>
    {
        var repo = services.GetRequiredService<IConfigBackupRepository>();
        // The repository gets the paging request, the device id or null for "any", the parsed
        // status or null for "any", and the selected instance.
        _page = await repo.SearchAsync(_request, _deviceFilter != 0 ? _deviceFilter : null, _status, Selection.SelectedInstanceId, ct);
    }, showSpinner: false);

    private Task OnDeviceChangedAsync(ChangeEventArgs args)
    {
        // The option value is parsed with invariant culture. "17" becomes device 17, while "0" or
        // anything unparseable becomes 0, which means no filter.
        _deviceFilter = int.TryParse(args.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0;
        _request.Page = 1;
        return SearchAsync();
    }

    private Task OnStatusChangedAsync(ChangeEventArgs args)
    {
        _statusFilter = args.Value?.ToString() ?? string.Empty;
        // The "Any result" option's value does not parse as a status, so it yields null and
        // SearchAsync applies no status filter. A status name parses to that status.
        _status = Enum.TryParse<ConfigBackupStatus>(_statusFilter, out var value) ? value : null;
        _request.Page = 1;
        return SearchAsync();
    }

    private Task OnPageSizeChangedAsync(int size)
    {
        // A new page size starts again at page 1, so the current page number cannot point past the
        // end of the resized result.
        _request.PageSize = size;
        _request.Page = 1;
        return SearchAsync();
    }

    private Task GoToPageAsync(int page)
    {
        // Only the page number changes. The device and result filters stay as they are.
        _request.Page = page;
        return SearchAsync();
    }

    /// <summary>
    /// Matches by Id rather than by object, so a row built from a different ConfigBackup instance
    /// for the same backup still shows ticked.
    /// </summary>
    private bool IsSelected(ConfigBackup backup) => _compareLeft?.Id == backup.Id || _compareRight?.Id == backup.Id;

    /// <summary>
    /// A third selection displaces the left one rather than being refused — the two that
    /// matter are always the ones being actively ticked.
    /// </summary>
    private void ToggleComparison(ConfigBackup backup, bool selected)
    {
        // An untick clears whichever slot holds that backup. If neither slot does, nothing
        // changes.
        if (!selected)
        {
            if (_compareLeft?.Id == backup.Id) _compareLeft = null;
            else if (_compareRight?.Id == backup.Id) _compareRight = null;
            return;
        }

        // With the left one unticked, the one still held moves left and the new tick is placed
        // beside it below.
        if (_compareLeft is null && _compareRight is not null) { _compareLeft = _compareRight; _compareRight = null; }
        // First tick: it goes on the left, and the right stays empty.
        if (_compareLeft is null) { _compareLeft = backup; return; }
        // Second tick: the older backup by StartedUtc goes left. With left at 10:00 and a new tick
        // at 09:00, the new one moves left and 10:00 becomes right.
        if (_compareRight is null)
        {
            // Keep left older than right, whichever order they were ticked in.
            if (backup.StartedUtc < _compareLeft.StartedUtc) { _compareRight = _compareLeft; _compareLeft = backup; }
            else _compareRight = backup;
            return;
        }

        // A third tick shifts the pair: the old right and the new tick remain, and like the second
        // tick the older of the two goes on the left.
        _compareLeft = _compareRight;
        _compareRight = backup;
        if (backup.StartedUtc < _compareLeft.StartedUtc) { _compareRight = _compareLeft; _compareLeft = backup; }
    }

    private void ClearComparison()
    {
        // Only the selection is cleared. An open diff stays as it is.
        _compareLeft = null;
        _compareRight = null;
    }

    private async Task CompareAsync()
    {
        // The compare button only renders with both set, but the guard also covers a click that
        // arrives after one was unticked.
        if (_compareLeft is null || _compareRight is null) return;

        _busy = true;
        try
        {
            // The ids are copied to locals so the lambda captures fixed values rather than reading
            // fields that a tick could change while the call is awaited.
            var leftId = _compareLeft.Id;
            var rightId = _compareRight.Id;
            // The service returns a result object. On failure its Error, or the fallback text when
            // that is null, goes to a toast and no diff is shown.
            var result = await InScopeAsync((services, ct) => services.GetRequiredService<IConfigBackupService>().CompareAsync(leftId, rightId, ct));
            if (result.IsFailure)
            {
                Toast.Error(result.Error ?? "The two backups could not be compared.");
                return;
            }

            // Setting the diff opens the differences modal at the next render.
            _diff = result.Value;
        }
        catch (Exception ex)
        {
            Toast.Error("The comparison failed: " + ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Loads one backup's stored text through the backup service. A null result means the stored
    /// file is gone: a warning is shown and the viewer stays closed.
    /// </summary>
    private async Task ViewAsync(ConfigBackup backup)
    {
        _busy = true;
        try
        {
            var content = await InScopeAsync((services, ct) => services.GetRequiredService<IConfigBackupService>().ReadContentAsync(backup.Id, ct));
            if (content is null)
            {
                Toast.Warning("The stored configuration for that backup is no longer on disk.");
                return;
            }

            // _content is set last. Its becoming non-null is what makes the viewer modal visible,
            // with the title and backup already filled in.
            _contentBackup = backup;
            // The title is the device name and the formatted start time joined by an em dash.
            _contentTitle = $"{backup.DeviceName} — {Shared.Formatting.FormatUtc(backup.StartedUtc)}";
            _content = content;
        }
        catch (Exception ex)
        {
            Toast.Error("The configuration could not be read: " + ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Resolves and opens the backup a deep link named.
    /// </summary>
    private async Task ViewByIdAsync(long backupId)
    {
        // Looks the backup up by id in the repository. A missing id gives a warning and nothing
        // opens.
        var backup = await InScopeAsync((services, ct) => services.GetRequiredService<IConfigBackupRepository>().GetAsync(backupId, ct));
        if (backup is null)
        {
            Toast.Warning("That backup no longer exists.");
            return;
        }

        await ViewAsync(backup);
    }

    private async Task DownloadContentAsync()
    {
        // Both fields are needed because the file name comes from _contentBackup and the body from
        // _content.
        if (_content is null || _contentBackup is null) return;

        try
        {
            // The file name is the sanitised device name plus the backup's start time as
            // yyyyMMdd-HHmmss with a .txt suffix. For example, "edge/01" with a time yields
            // "edge-01-<stamp>.txt".
            var fileName = $"{Sanitise(_contentBackup.DeviceName)}-{_contentBackup.StartedUtc:yyyyMMdd-HHmmss}.txt";
            await JS.InvokeVoidAsync("netmon.downloadText", fileName, "text/plain", _content);
        }
        catch (JSDisconnectedException)
        {
        }
    }

    private async Task CopyContentAsync()
    {
        if (_content is null) return;

        try
        {
            // The browser function reports whether the clipboard write worked. False gives a
            // warning pointing at Download instead of a success toast.
            if (await JS.InvokeAsync<bool>("netmon.copyToClipboard", _content))
                Toast.Success("The configuration was copied to the clipboard.");
            else
                Toast.Warning("The browser refused clipboard access. Use Download instead.");
        }
        catch (JSDisconnectedException)
        {
        }
    }

    private async Task DownloadDiffAsync()
    {
        if (_diff is null) return;

        // A plain-text header: title, generation time, the two backup ids and the added and
        // removed counts, all in invariant culture, then a blank line.
        var builder = new StringBuilder();
        builder.AppendLine("NetMon configuration difference");
        builder.AppendLine($"Generated {Shared.Formatting.FormatUtc(DateTime.UtcNow)}");
        builder.AppendLine($"Backup {_diff.LeftId.ToString(CultureInfo.InvariantCulture)} compared with {_diff.RightId.ToString(CultureInfo.InvariantCulture)}");
        builder.AppendLine($"{_diff.Added.ToString(CultureInfo.InvariantCulture)} lines added, {_diff.Removed.ToString(CultureInfo.InvariantCulture)} removed");
        builder.AppendLine();

        // Every line of the diff is written, whatever the changes-only toggle says. Each line is
        // prefixed by DiffMarker, so an added "x" becomes "+ x" and an unchanged one gets two
        // spaces.
        foreach (var line in _diff.Lines)
            builder.Append(DiffMarker(line.Kind)).AppendLine(line.Text);

        try
        {
            // The file name is stamped with the current UTC time, so repeated downloads get
            // distinct names down to the second.
            var fileName = $"netmon-config-diff-{DateTime.UtcNow:yyyyMMdd-HHmmss}.txt";
            await JS.InvokeVoidAsync("netmon.downloadText", fileName, "text/plain", builder.ToString());
        }
        catch (JSDisconnectedException)
        {
        }
    }

    private async Task TogglePinAsync(ConfigBackup backup)
    {
        // Sends the inverse of the row's current IsPinned, and picks the message from that
        // pre-toggle state. ActAsync reports whether the action completed.
        var completed = await ActAsync(
            (services, ct) => services.GetRequiredService<IConfigBackupService>().PinAsync(backup.Id, !backup.IsPinned, ct),
            backup.IsPinned ? "The backup is no longer pinned." : "The backup is pinned and will survive retention.");

        // The history reloads only after success, so the Pin/Unpin label and the Pinned chip
        // reflect the stored state.
        if (completed) await SearchAsync();
    }

    private async Task ApplyRetentionAsync()
    {
        _busy = true;
        try
        {
            // The service returns how many backups it removed. Zero gives the "none removed"
            // message; otherwise the count is formatted with N0 in the current culture.
            var deleted = await InScopeAsync((services, ct) => services.GetRequiredService<IConfigBackupService>().ApplyRetentionAsync(ct));
            Toast.Success(deleted == 0
                ? "Every backup held is within the retention policy; none were removed."
                : $"{deleted:N0} backup(s) outside the retention policy were removed, along with their files.");
            await SearchAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Toast.Error(ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task DeleteAsync()
    {
        if (_deleteTarget is null) return;

        // The id is captured and the target cleared before the call. Clearing the target removes
        // the confirm dialog at the next render, and the captured id keeps the request pointing at
        // the confirmed backup.
        var backupId = _deleteTarget.Id;
        _deleteTarget = null;

        var completed = await ActAsync(
            (services, ct) => services.GetRequiredService<IConfigBackupService>().DeleteAsync(backupId, ct),
            "The backup was deleted.");

        if (completed)
        {
            // The pair is cleared after any deletion, whether or not the deleted backup was in it,
            // so no comparison can name a backup that is gone.
            ClearComparison();
            await SearchAsync();
        }
    }

    private async Task RunBackupAsync()
    {
        if (_runDeviceId == 0) return;

        _busy = true;
        try
        {
            var deviceId = _runDeviceId;
            // A blank or whitespace label is sent as null. Anything else is trimmed, so "
            // pre-upgrade " becomes "pre-upgrade".
            var label = string.IsNullOrWhiteSpace(_runLabel) ? null : _runLabel.Trim();

            var result = await InScopeAsync((services, ct) => services.GetRequiredService<IConfigBackupService>().BackupNowAsync(deviceId, label, ct));
            if (result.IsFailure)
            {
                Toast.Error(result.Error ?? "The backup failed.");
                return;
            }

            // The result carries the change counts against the previous backup. Without changes, a
            // fixed "not changed" message is shown instead of counts.
            Toast.Success(result.Value.HasChanges
                ? $"Backed up. {Invariant(result.Value.LinesAdded)} lines added, {Invariant(result.Value.LinesRemoved)} removed."
                : "Backed up. The configuration has not changed.");
            // The modal closes and the label resets. The chosen device is kept.
            _runOpen = false;
            _runLabel = null;
            await SearchAsync();
        }
        catch (Exception ex)
        {
            Toast.Error("The backup failed: " + ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Builds a file-name-safe device name. Null or whitespace becomes "device"; each character in
    /// the platform's invalid file name set becomes '-', then the result is trimmed. For example,
    /// "core/sw1 " becomes "core-sw1".
    /// </summary>
    private static string Sanitise(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "device";
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(name.Select(c => invalid.Contains(c) ? '-' : c).ToArray());
        return cleaned.Trim();
    }

    /// <summary>
    /// A two-character prefix, so the text of added, removed and unchanged lines lines up in both
    /// the table and the downloaded file.
    /// </summary>
    private static string DiffMarker(ConfigDiffKind kind) => kind switch
    {
        ConfigDiffKind.Added => "+ ",
        ConfigDiffKind.Removed => "- ",
        _ => "  ",
    };

    /// <summary>
    /// Row CSS class for the diff table. Unchanged and any other kind get no class.
    /// </summary>
    private static string DiffRowClass(ConfigDiffKind kind) => kind switch
    {
        ConfigDiffKind.Added => "nm-diff-added",
        ConfigDiffKind.Removed => "nm-diff-removed",
        _ => string.Empty,
    };

    /// <summary>
    /// A device the backup service can capture: it needs a CLI (SSH) credential.
    /// </summary>
    private static bool IsBackupCandidate(Device device) => device.CliCredentialId != null;

    /// <summary>
    /// Badge class for the Result column. Failed, Skipped and Pending have their own classes; every
    /// other status, including Succeeded and Unchanged, shows as "up".
    /// </summary>
    private static string StatusClass(ConfigBackupStatus status) => status switch
    {
        ConfigBackupStatus.Failed => "down",
        ConfigBackupStatus.Skipped => "warn",
        ConfigBackupStatus.Pending => "info",
        _ => "up",
    };

    /// <summary>
    /// Numbers shown on the page go through the invariant culture, so ids and counts read the same
    /// for every user.
    /// </summary>
    private static string Invariant(int value) => value.ToString(CultureInfo.InvariantCulture);

    private static string Invariant(long value) => value.ToString(CultureInfo.InvariantCulture);

    // ── Markup ──────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are hand-written constants, one per source position, and they continue
        // across the Render helpers called with this same builder. They must stay fixed per
        // position across renders for Blazor's diffing, and gaps between them are allowed.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Config backups — NetMon")));
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "nm-page-head");
        builder.AddMarkupContent(7, "<h1>Configuration backups</h1>");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "nm-page-actions");
        // The Compare button renders only when both slots are filled, and is disabled while
        // another call is running.
        if (_compareLeft is not null && _compareRight is not null)
        {
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "class", "nm-btn nm-btn-primary nm-btn-sm");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CompareAsync));
            builder.AddAttribute(14, "disabled", _busy);
            builder.AddContent(15, "Compare the two selected");
            builder.CloseElement();
        }

        // The retention and run buttons sit inside an AuthorizeView for ConfigBackupRun, so users
        // with only the page's view policy never see them. The authentication state passed in is
        // not used.
        builder.OpenComponent<AuthorizeView>(16);
        builder.AddComponentParameter(17, "Policy", "ConfigBackupRun");
        builder.AddAttribute(18, "ChildContent", (RenderFragment<AuthenticationState>)(_ => RenderRunActions));
        builder.CloseComponent();

        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "type", "button");
        builder.AddAttribute(35, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SearchAsync));
        // Refresh calls SearchAsync directly and is disabled while the base page reports a load in
        // progress.
        builder.AddAttribute(37, "disabled", Loading);
        builder.AddContent(38, "Refresh");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Shown when the base page has recorded a load error. The message is appended after a
        // fixed prefix.
        if (LoadError is not null)
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "nm-alert danger");
            builder.AddAttribute(41, "role", "alert");
            builder.AddContent(42, "The backups could not be read: ");
            builder.AddContent(43, LoadError);
            builder.CloseElement();
        }

        // Called inline with the same builder, so its sequence numbers 44 to 82 follow on from
        // here.
        RenderToolbar(builder);

        builder.OpenComponent<LoadingBlock>(84);
        // The spinner replaces the table only on the first load. Later loads leave the existing
        // rows shown.
        builder.AddComponentParameter(85, "Loading", Loading && _page is null);
        builder.AddComponentParameter(86, "Message", "Reading the backup history");
        builder.AddAttribute(87, "ChildContent", (RenderFragment)RenderHistory);
        builder.CloseComponent();

        // The viewer modal is always in the tree, and _content decides whether it shows. Closing
        // it nulls _content but leaves _contentBackup, which DownloadContentAsync also guards on.
        builder.OpenComponent<Modal>(187);
        builder.AddComponentParameter(188, "Visible", _content is not null);
        builder.AddComponentParameter(189, "Size", "xwide");
        builder.AddComponentParameter(190, "Title", _contentTitle);
        builder.AddComponentParameter(191, "OnClose", EventCallback.Factory.Create(this, () => { _content = null; }));
        builder.AddAttribute(192, "ChildContent", (RenderFragment)RenderContentViewer);
        builder.CloseComponent();

        // The diff modal is shown while _diff is set, and closing it discards the diff.
        builder.OpenComponent<Modal>(223);
        builder.AddComponentParameter(224, "Visible", _diff is not null);
        builder.AddComponentParameter(225, "Size", "xwide");
        builder.AddComponentParameter(226, "Title", "Configuration differences");
        builder.AddComponentParameter(227, "OnClose", EventCallback.Factory.Create(this, () => { _diff = null; }));
        builder.AddAttribute(228, "ChildContent", (RenderFragment)RenderDiffViewer);
        builder.CloseComponent();

        // The run modal follows _runOpen alone. Closing it keeps the device and label typed so
        // far.
        builder.OpenComponent<Modal>(286);
        builder.AddComponentParameter(287, "Visible", _runOpen);
        builder.AddComponentParameter(288, "Title", "Back up a device now");
        builder.AddComponentParameter(289, "OnClose", EventCallback.Factory.Create(this, () => { _runOpen = false; }));
        builder.AddAttribute(290, "ChildContent", (RenderFragment)RenderRunForm);
        builder.CloseComponent();

        // The confirm dialog exists only while a delete target is set. Confirm runs DeleteAsync,
        // and cancel just clears the target.
        if (_deleteTarget is not null)
        {
            builder.OpenComponent<ConfirmDialog>(332);
            builder.AddComponentParameter(333, "Title", "Delete this backup?");
            builder.AddComponentParameter(334, "Message", "The stored configuration from " + Formatting.FormatUtc(_deleteTarget.StartedUtc) + " will be removed permanently.");
            builder.AddComponentParameter(335, "ConfirmText", "Delete backup");
            builder.AddComponentParameter(336, "Danger", true);
            builder.AddComponentParameter(337, "OnConfirm", EventCallback.Factory.Create(this, DeleteAsync));
            builder.AddComponentParameter(338, "OnCancel", EventCallback.Factory.Create(this, () => { _deleteTarget = null; }));
            builder.CloseComponent();
        }
    }

    private void RenderRunActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "type", "button");
        builder.AddAttribute(21, "class", "nm-btn nm-btn-sm nm-btn-danger");
        // Runs retention straight away on click, and is disabled while another call is running.
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyRetentionAsync));
        builder.AddAttribute(23, "disabled", _busy);
        builder.AddAttribute(24, "title", "Delete the backups the retention policy no longer keeps, and their files");
        builder.AddContent(25, "Clear old backups");
        builder.CloseElement();

        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "type", "button");
        builder.AddAttribute(29, "class", "nm-btn nm-btn-sm");
        // Only opens the run modal. The form keeps whatever device and label were last entered.
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _runOpen = true; }));
        builder.AddContent(31, "Back up a device");
        builder.CloseElement();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "nm-toolbar");

        builder.OpenElement(46, "select");
        builder.AddAttribute(47, "class", "nm-input");
        // A one-way value, with the change handler parsing the option value back into
        // _deviceFilter. The "0" option below parses to 0, meaning any device.
        builder.AddAttribute(48, "value", _deviceFilter);
        builder.AddAttribute(49, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDeviceChangedAsync));
        builder.AddAttribute(50, "aria-label", "Device");
        builder.OpenElement(51, "option");
        builder.AddAttribute(52, "value", "0");
        builder.AddContent(53, "Any device");
        builder.CloseElement();
        foreach (var device in _devices)
        {
            builder.OpenElement(54, "option");
            builder.AddAttribute(55, "value", device.Id);
            builder.AddContent(56, device.Name);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(58, "select");
        builder.AddAttribute(59, "class", "nm-input");
        builder.AddAttribute(60, "value", _statusFilter);
        builder.AddAttribute(61, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnStatusChangedAsync));
        builder.AddAttribute(62, "aria-label", "Result");
        builder.OpenElement(63, "option");
        // The value-less attribute gives the "Any result" option a value that does not parse as a
        // status, which the change handler turns into no filter.
        builder.AddAttribute(64, "value");
        builder.AddContent(65, "Any result");
        builder.CloseElement();
        // One option per ConfigBackupStatus value. Its value and text both come from the status
        // itself, so the change handler can parse the name back.
        foreach (var status in Enum.GetValues<ConfigBackupStatus>())
        {
            builder.OpenElement(66, "option");
            builder.AddAttribute(67, "value", status);
            builder.AddContent(68, status);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(69, "<span class=\"nm-spacer\"></span>");
        // Shows the two ids held, with a dash for an empty slot, so a single tick shows as
        // "Comparing 12 with —".
        if (_compareLeft is not null || _compareRight is not null)
        {
            builder.OpenElement(70, "span");
            builder.AddAttribute(71, "class", "nm-chip");
            builder.AddContent(72, "Comparing ");
            builder.AddContent(73, _compareLeft is null ? "—" : Invariant(_compareLeft.Id));
            builder.AddContent(74, " with ");
            builder.AddContent(75, _compareRight is null ? "—" : Invariant(_compareRight.Id));
            builder.OpenElement(77, "button");
            builder.AddAttribute(78, "type", "button");
            builder.AddAttribute(79, "class", "nm-btn nm-btn-ghost nm-btn-sm");
            builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearComparison));
            builder.AddContent(81, "clear");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(82, "<span class=\"nm-small nm-muted\">Tick two backups to compare them.</span>");
        }

        builder.CloseElement();
    }

    private void RenderHistory(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PagedTable<ConfigBackup>>(88);
        // Before the first search returns, the table gets an empty list and a total of zero, so it
        // shows its empty message.
        builder.AddComponentParameter(89, "Items", _page?.Items ?? Array.Empty<ConfigBackup>());
        builder.AddComponentParameter(90, "Page", _request.Page);
        builder.AddComponentParameter(91, "PageSize", _request.PageSize);
        builder.AddComponentParameter(92, "OnPageSizeChanged", EventCallback.Factory.Create<int>(this, OnPageSizeChangedAsync));
        builder.AddComponentParameter(93, "TotalCount", _page?.TotalCount ?? 0);
        builder.AddComponentParameter(94, "Compact", true);
        builder.AddComponentParameter(95, "Empty", "No configuration backups yet");
        builder.AddComponentParameter(96, "OnPageChanged", EventCallback.Factory.Create<int>(this, GoToPageAsync));
        // Ten header cells, matching the ten td elements in RenderBackupRow in order. Adding a
        // column means changing both.
        builder.AddAttribute(97, "Header", (RenderFragment)(header => header.AddMarkupContent(98,
            "<th></th><th class=\"nm-right\">Taken</th><th>Device</th><th>Kind</th><th>Method</th>" +
            "<th>Result</th><th class=\"nm-right\">Size</th><th class=\"nm-right\">Lines</th><th>Change</th><th></th>")));
        builder.AddAttribute(107, "Row", (RenderFragment<ConfigBackup>)RenderBackupRow);
        builder.CloseComponent();
    }

    /// <summary>
    /// Returns a fragment per row that captures that row's backup, so each checkbox and button acts
    /// on its own backup.
    /// </summary>
    private RenderFragment RenderBackupRow(ConfigBackup backup) => builder =>
    {
        builder.OpenElement(108, "tr");

        builder.OpenElement(109, "td");
        builder.OpenElement(110, "input");
        builder.AddAttribute(111, "type", "checkbox");
        builder.AddAttribute(112, "checked", IsSelected(backup));
        builder.AddAttribute(113, "title", "Select for comparison");
        // A checkbox change carries a bool. Only true counts as a tick, and any other value is
        // treated as an untick.
        builder.AddAttribute(114, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { ToggleComparison(backup, e.Value is true); }));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(116, "td");
        builder.AddAttribute(117, "class", "nm-right nm-nowrap nm-small");
        // The cell shows the time relative to now, with the exact UTC time as its tooltip.
        builder.AddAttribute(118, "title", Formatting.FormatUtc(backup.StartedUtc));
        builder.AddContent(119, Formatting.FormatRelative(backup.StartedUtc));
        builder.CloseElement();

        builder.OpenElement(121, "td");
        builder.AddAttribute(122, "class", "nm-truncate");
        builder.OpenComponent<DeviceLink>(123);
        builder.AddComponentParameter(124, "DeviceId", backup.DeviceId);
        builder.AddComponentParameter(125, "Name", backup.DeviceName);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(127, "td");
        builder.AddAttribute(128, "class", "nm-small");
        builder.AddContent(129, backup.Kind);
        builder.CloseElement();

        builder.OpenElement(131, "td");
        builder.AddAttribute(132, "class", "nm-small nm-muted");
        builder.AddContent(133, backup.Method);
        builder.CloseElement();

        builder.OpenElement(135, "td");
        builder.OpenElement(136, "span");
        builder.AddAttribute(137, "class", "nm-badge " + StatusClass(backup.Status));
        // The backup's error message is the badge tooltip, which is how a failed backup's reason
        // is shown in the list.
        builder.AddAttribute(138, "title", backup.ErrorMessage);
        builder.AddContent(139, backup.Status);
        builder.CloseElement();
        if (backup.IsPinned)
            builder.AddMarkupContent(140, "<span class=\"nm-chip\" title=\"Kept regardless of retention\">Pinned</span>");
        builder.CloseElement();

        builder.OpenElement(142, "td");
        builder.AddAttribute(143, "class", "nm-right nm-num nm-nowrap");
        builder.AddContent(144, Formatting.FormatBytes(backup.SizeBytes));
        builder.CloseElement();

        builder.OpenElement(146, "td");
        builder.AddAttribute(147, "class", "nm-right nm-num");
        builder.AddContent(148, Invariant(backup.LineCount));
        builder.CloseElement();

        builder.OpenElement(150, "td");
        builder.AddAttribute(151, "class", "nm-small nm-nowrap");
        // With changes, the cell shows "+added / -removed" with the change summary as tooltip.
        // Without changes, "Unchanged" appears only for Succeeded or Unchanged backups, and other
        // results leave the cell blank.
        if (backup.HasChanges)
        {
            builder.OpenElement(152, "span");
            builder.AddAttribute(153, "class", "nm-badge warn");
            builder.AddAttribute(154, "title", backup.ChangeSummary);
            builder.AddContent(155, "+");
            builder.AddContent(156, Invariant(backup.LinesAdded));
            builder.AddContent(157, " / -");
            builder.AddContent(158, Invariant(backup.LinesRemoved));
            builder.CloseElement();
        }
        else if (backup.Status is ConfigBackupStatus.Succeeded or ConfigBackupStatus.Unchanged)
        {
            builder.AddMarkupContent(159, "<span class=\"nm-muted\">Unchanged</span>");
        }
        builder.CloseElement();

        builder.OpenElement(161, "td");
        builder.AddAttribute(162, "class", "nm-right nm-nowrap");
        builder.OpenElement(163, "span");
        builder.AddAttribute(164, "class", "nm-btn-group");

        builder.OpenElement(165, "button");
        builder.AddAttribute(166, "type", "button");
        builder.AddAttribute(167, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewAsync(backup)));
        // View is disabled while a call runs, because ViewAsync sets the shared _busy flag.
        builder.AddAttribute(169, "disabled", _busy);
        builder.AddContent(170, "View");
        builder.CloseElement();

        builder.OpenElement(172, "button");
        builder.AddAttribute(173, "type", "button");
        builder.AddAttribute(174, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TogglePinAsync(backup)));
        builder.AddContent(176, backup.IsPinned ? "Unpin" : "Pin");
        builder.CloseElement();

        builder.OpenComponent<AuthorizeView>(178);
        builder.AddComponentParameter(179, "Policy", "ConfigBackupRun");
        // Each row has its own AuthorizeView, so Delete appears only for the ConfigBackupRun
        // policy. Clicking only sets the target, which opens the confirm dialog rendered in
        // BuildRenderTree.
        builder.AddAttribute(180, "ChildContent", (RenderFragment<AuthenticationState>)(_ => remove =>
        {
            remove.OpenElement(181, "button");
            remove.AddAttribute(182, "type", "button");
            remove.AddAttribute(183, "class", "nm-btn nm-btn-sm nm-btn-danger");
            remove.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _deleteTarget = backup; }));
            remove.AddContent(185, "Delete");
            remove.CloseElement();
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    private void RenderContentViewer(RenderTreeBuilder builder)
    {
        // The modal renders its child content even when hidden, so this guard avoids building the
        // viewer with no text.
        if (_content is null) return;

        builder.OpenElement(193, "div");
        builder.AddAttribute(194, "class", "nm-row");
        builder.OpenElement(195, "button");
        builder.AddAttribute(196, "type", "button");
        builder.AddAttribute(197, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(198, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadContentAsync));
        builder.AddContent(199, "Download");
        builder.CloseElement();
        builder.OpenElement(201, "button");
        builder.AddAttribute(202, "type", "button");
        builder.AddAttribute(203, "class", "nm-btn nm-btn-sm");
        builder.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyContentAsync));
        builder.AddContent(205, "Copy");
        builder.CloseElement();
        builder.AddMarkupContent(206, "<span class=\"nm-spacer\"></span>");
        builder.OpenElement(207, "span");
        builder.AddAttribute(208, "class", "nm-small nm-muted");
        // The count is the number of '\n'-separated pieces. For example, "a\nb\n" splits into
        // three pieces and shows 3.
        builder.AddContent(209, Invariant(_content.Split('\n').Length));
        builder.AddContent(210, " lines");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(211, "pre");
        builder.AddAttribute(212, "class", "nm-scroll-y nm-small nm-mt");
        // The text goes in as content inside a pre, so Blazor escapes it and the pre keeps its
        // spacing and line breaks.
        builder.AddContent(213, _content);
        builder.CloseElement();

        builder.OpenElement(214, "div");
        builder.AddAttribute(215, "class", "nm-modal-foot");
        builder.AddMarkupContent(216, "<span class=\"nm-spacer\"></span>");
        builder.OpenElement(217, "button");
        builder.AddAttribute(218, "type", "button");
        builder.AddAttribute(219, "class", "nm-btn");
        builder.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _content = null; }));
        builder.AddContent(221, "Close");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderDiffViewer(RenderTreeBuilder builder)
    {
        // As with the viewer, the modal body is built even while hidden, so it stops here when no
        // diff is held.
        if (_diff is null) return;

        builder.OpenElement(229, "div");
        builder.AddAttribute(230, "class", "nm-row");
        builder.OpenElement(231, "span");
        builder.AddAttribute(232, "class", "nm-badge up");
        builder.AddContent(233, "+");
        builder.AddContent(234, Invariant(_diff.Added));
        builder.AddContent(235, " added");
        builder.CloseElement();
        builder.OpenElement(237, "span");
        builder.AddAttribute(238, "class", "nm-badge down");
        builder.AddContent(239, "-");
        builder.AddContent(240, Invariant(_diff.Removed));
        builder.AddContent(241, " removed");
        builder.CloseElement();
        builder.AddMarkupContent(242, "<span class=\"nm-spacer\"></span>");
        builder.OpenElement(243, "label");
        builder.AddAttribute(244, "class", "nm-check nm-nowrap");
        builder.OpenElement(245, "input");
        builder.AddAttribute(246, "type", "checkbox");
        builder.AddAttribute(247, "checked", _diffChangesOnly);
        // The checkbox only flips the view filter that DiffLines reads, and the table refreshes on
        // the next render.
        builder.AddAttribute(248, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _diffChangesOnly = e.Value is true; }));
        builder.CloseElement();
        builder.AddMarkupContent(250, "<span>Changed lines only</span>");
        builder.CloseElement();
        builder.CloseElement();

        // When the diff reports no changes, a single identical-backups notice replaces the table.
        // The download button below still works.
        if (!_diff.HasChanges)
        {
            builder.AddMarkupContent(251, "<div class=\"nm-alert success nm-mt\" role=\"status\">These two backups are identical.</div>");
        }
        else
        {
            builder.OpenElement(252, "div");
            builder.AddAttribute(253, "class", "nm-table-wrap nm-scroll-y nm-mt");
            builder.OpenElement(254, "table");
            builder.AddAttribute(255, "class", "nm-table nm-table-compact");
            builder.AddMarkupContent(256, "<thead><tr><th class=\"nm-right\">Old</th><th class=\"nm-right\">New</th><th>Line</th></tr></thead>");
            builder.OpenElement(257, "tbody");
            // One row per line from DiffLines. A missing old or new line number renders as an
            // empty cell rather than a number.
            foreach (var line in DiffLines)
            {
                builder.OpenElement(258, "tr");
                builder.AddAttribute(259, "class", DiffRowClass(line.Kind));
                builder.OpenElement(260, "td");
                builder.AddAttribute(261, "class", "nm-right nm-num nm-small nm-muted");
                builder.AddContent(262, line.LeftLineNumber is { } left ? Invariant(left) : string.Empty);
                builder.CloseElement();
                builder.OpenElement(264, "td");
                builder.AddAttribute(265, "class", "nm-right nm-num nm-small nm-muted");
                builder.AddContent(266, line.RightLineNumber is { } right ? Invariant(right) : string.Empty);
                builder.CloseElement();
                builder.OpenElement(268, "td");
                builder.AddAttribute(269, "class", "nm-num nm-small");
                builder.AddContent(270, DiffMarker(line.Kind));
                builder.AddContent(271, line.Text);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(272, "div");
        builder.AddAttribute(273, "class", "nm-modal-foot");
        builder.OpenElement(274, "button");
        builder.AddAttribute(275, "type", "button");
        builder.AddAttribute(276, "class", "nm-btn");
        builder.AddAttribute(277, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadDiffAsync));
        builder.AddContent(278, "Download the diff");
        builder.CloseElement();
        builder.AddMarkupContent(279, "<span class=\"nm-spacer\"></span>");
        builder.OpenElement(280, "button");
        builder.AddAttribute(281, "type", "button");
        builder.AddAttribute(282, "class", "nm-btn");
        builder.AddAttribute(283, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _diff = null; }));
        builder.AddContent(284, "Close");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderRunForm(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(291,
            "<p class=\"nm-muted\">The device needs an SSH or RouterOS API credential and configuration backup " +
            "enabled. The result is compared against the previous backup automatically.</p>");

        builder.OpenElement(292, "div");
        builder.AddAttribute(293, "class", "nm-field");
        builder.AddMarkupContent(294, "<label class=\"nm-label\" for=\"backup-device\">Device</label>");
        builder.OpenElement(295, "select");
        builder.AddAttribute(296, "id", "backup-device");
        builder.AddAttribute(297, "class", "nm-input");
        // Two-way binding written out by hand: the value is formatted from _runDeviceId, and
        // CreateBinder parses the selected option back into an int.
        builder.AddAttribute(298, "value", BindConverter.FormatValue(_runDeviceId));
        builder.AddAttribute(299, "onchange", EventCallback.Factory.CreateBinder(this, new Action<int>(value => _runDeviceId = value), _runDeviceId));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(300, "option");
        builder.AddAttribute(301, "value", "0");
        builder.AddContent(302, "Choose a device");
        builder.CloseElement();
        // Only devices with a CLI credential are offered, using IsBackupCandidate. The filter list
        // above shows every device.
        foreach (var device in _devices.Where(IsBackupCandidate))
        {
            builder.OpenElement(303, "option");
            builder.AddAttribute(304, "value", device.Id);
            builder.AddContent(305, device.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(307, "div");
        builder.AddAttribute(308, "class", "nm-field");
        builder.AddMarkupContent(309, "<label class=\"nm-label\" for=\"backup-label\">Label <span class=\"nm-muted\">(optional)</span></label>");
        builder.OpenElement(310, "input");
        builder.AddAttribute(311, "id", "backup-label");
        builder.AddAttribute(312, "class", "nm-input");
        builder.AddAttribute(313, "placeholder", "Before the firmware upgrade");
        builder.AddAttribute(314, "value", BindConverter.FormatValue(_runLabel));
        // The label binds as a raw string. Trimming and blank-to-null happen only in
        // RunBackupAsync.
        builder.AddAttribute(315, "onchange", EventCallback.Factory.CreateBinder(this, new Action<string?>(value => _runLabel = value), _runLabel));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(317, "div");
        builder.AddAttribute(318, "class", "nm-modal-foot");
        builder.AddMarkupContent(319, "<span class=\"nm-spacer\"></span>");
        builder.OpenElement(320, "button");
        builder.AddAttribute(321, "type", "button");
        builder.AddAttribute(322, "class", "nm-btn");
        builder.AddAttribute(323, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _runOpen = false; }));
        builder.AddContent(324, "Cancel");
        builder.CloseElement();
        builder.OpenElement(326, "button");
        builder.AddAttribute(327, "type", "button");
        builder.AddAttribute(328, "class", "nm-btn nm-btn-primary");
        builder.AddAttribute(329, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunBackupAsync));
        // The button is disabled while busy or with no device chosen, and its text changes to
        // "Backing up" during the call.
        builder.AddAttribute(330, "disabled", _busy || _runDeviceId == 0);
        builder.AddContent(331, _busy ? "Backing up" : "Back up now");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// A RenderModeAttribute whose Mode is interactive server rendering.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
