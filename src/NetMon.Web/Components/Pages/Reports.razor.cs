/*
 * Runs the Blazor page that lists report definitions, edits them in a dialog, runs them on demand
 * and downloads their output. LoadAllAsync fills the report, instance and type lists through
 * LoadAsync, and every data step receives a service provider and cancellation token from LoadAsync
 * or InScopeAsync. The editor works on _editor, but the schedule time and day live in separate
 * fields and are copied onto the entity only in SaveAsync. The instance scope has no field of its
 * own and is read from and written into ParametersJson. Saving, deleting and running each end with
 * LoadAllAsync so the lists and the selected runs panel match the stored data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Web.Components.Shared;

namespace NetMon.Web.Components.Pages;

/// <summary>
/// Scheduled report definitions.
/// </summary>
[Authorize(Policy = "ReportView")]
[Route("/reports")]
public partial class Reports : NetMonPage
{
    /// <summary>
    /// Used only to hand finished output to the browser's netmon.downloadBase64 function.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// The lists start empty rather than null so the markup can enumerate them before the first
    /// load finishes.
    /// </summary>
    private IReadOnlyList<Report> _reports = Array.Empty<Report>();
    private IReadOnlyList<MonitoringInstance> _instances = Array.Empty<MonitoringInstance>();
    private IReadOnlyList<ReportRun> _runs = Array.Empty<ReportRun>();
    private IReadOnlyList<ReportType> _supportedTypes = Array.Empty<ReportType>();

    /// <summary>The report whose recent runs are shown.</summary>
    private Report? _runsFor;

    /// <summary>
    /// The report being created or edited; for an edit it is the copy read from the repository, and
    /// SaveAsync passes it to the repository as it is.
    /// </summary>
    private Report _editor = new();
    private bool _editorOpen;
    private bool _saving;
    private string? _editorError;
    private bool _confirmDelete;

    /// <summary>The schedule time as entered, separate from <see cref="Report.ScheduleTime"/> so the field can be blank.</summary>
    private TimeOnly? _scheduleTime = new(6, 0);
    /// <summary>
    /// Used only by weekly and monthly schedules; for weekly, DayName reads it as a DayOfWeek
    /// number, so the default 1 is Monday and 0 is Sunday.
    /// </summary>
    private int _scheduleDay = 1;

    /// <summary>
    /// The time zones offered with their display names, sorted by offset and then identifier so
    /// the order is stable.
    /// </summary>
    private static readonly IReadOnlyList<TimeZoneInfo> TimeZones = TimeZoneInfo.GetSystemTimeZones()
        .OrderBy(z => z.BaseUtcOffset)
        .ThenBy(z => z.Id)
        .ToArray();

    /// <summary>
    /// State of the run-on-demand dialog, kept apart from the editor so both dialogs can hold their
    /// own values.
    /// </summary>
    private bool _runOpen;
    private Report? _runTarget;
    private DateTime? _runFrom;
    private DateTime? _runTo;
    private ReportFormat _runFormat;
    /// <summary>
    /// Set while a run or download is in progress.
    /// </summary>
    private bool _busy;

    protected override Task OnInitializedAsync() => LoadAllAsync();

    private Task LoadAllAsync() =>
        LoadAsync(async (services, ct) =>
        {
            var repository = services.GetRequiredService<IRepository<Report>>();
            var reports = services.GetRequiredService<IReportService>();
            var instances = services.GetRequiredService<IMonitoringInstanceService>();

            var loaded = await repository.ListAsync(ct);
            // Names are compared without regard to case, so "core" and "Core" sort together.
            _reports = loaded.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToArray();
            var allInstances = await instances.ListAsync(true, ct);
            // Instances order by SortOrder first and by name only among equal SortOrder values.
            _instances = allInstances.OrderBy(i => i.SortOrder).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToArray();
            _supportedTypes = reports.SupportedTypes;

            // The selected report is looked up again by Id so it points at the freshly loaded
            // object; it becomes null if that report no longer exists.
            if (_runsFor is not null)
            {
                _runsFor = _reports.FirstOrDefault(r => r.Id == _runsFor.Id);
            }
        });

    /// <summary>True when the parameters are empty or well-formed.</summary>
    private bool ParametersAreValid => string.IsNullOrWhiteSpace(_editor.ParametersJson) || IsValidJson(_editor.ParametersJson);

    /// <summary>
    /// The instance the report is scoped to, named by the <c>instanceId</c> key of the parameters;
    /// zero when it covers every instance. The parameters are the single place that records this,
    /// so the selector cannot disagree with the generator.
    /// </summary>
    private int EditorInstanceId => ReadInstanceParameter(_editor.ParametersJson);

    /// <summary>Chooses the instance by writing it into the parameters, keeping every other key.</summary>
    private void OnEditorInstanceChanged(ChangeEventArgs args)
    {
        // When the text is not valid JSON, the instance choice is ignored and the text is left as
        // typed.
        if (!ParametersAreValid)
        {
            return; // never rewrite text we cannot round-trip
        }

        // An unparsable id comes back as zero, which is the all-instances report rather than an
        // instance that does not exist.
        var id = int.TryParse(args.Value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;

        _editor.ParametersJson = WriteInstanceParameter(_editor.ParametersJson, id);
    }

    /// <summary>The <c>instanceId</c> key of the parameters, or zero when absent or not a whole number.</summary>
    private static int ReadInstanceParameter(string? json)
    {
        // Blank or missing parameters mean the report covers every instance.
        if (string.IsNullOrWhiteSpace(json))
        {
            return 0;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            // A root that is not an object, such as an array, or one without the key counts as all
            // instances. The lookup here matches the key name exactly.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("instanceId", out var value))
            {
                return 0;
            }

            // {"instanceId":7} and {"instanceId":"7"} both give 7, while 7.5, true or "abc" give
            // 0.
            return value.ValueKind switch
            {
                JsonValueKind.Number when value.TryGetInt32(out var number) => number,
                JsonValueKind.String when int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) => number,
                _ => 0,
            };
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Sets the <c>instanceId</c> key, preserving every other key exactly as it was. Zero removes
    /// the key, which is how the all-instances context is expressed; null is returned when nothing
    /// remains, so the column does not store an empty object.
    /// </summary>
    private static string? WriteInstanceParameter(string? json, int instanceId)
    {
        // Each kept value is cloned because the parsed document is disposed when the try block
        // ends, and its elements cannot be read after that.
        var others = new List<(string Name, JsonElement Value)>();
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                using var document = JsonDocument.Parse(json);
                // A root that is not an object keeps nothing. For example, "[1]" with id 3 becomes
                // {"instanceId":3}, and with id 0 it becomes null.
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var property in document.RootElement.EnumerateObject())
                    {
                        if (!property.Name.Equals("instanceId", StringComparison.OrdinalIgnoreCase))
                        {
                            others.Add((property.Name, property.Value.Clone()));
                        }
                    }
                }
            }
            catch (JsonException)
            {
                return json; // unparsable text is left for the field to show as it is
            }
        }

        // For example, {"instanceId":4} with id 0 removes the only key and returns null instead of
        // "{}".
        if (others.Count == 0 && instanceId <= 0)
        {
            return null;
        }

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
        {
            writer.WriteStartObject();
            // The key is written first and the other keys follow in their original order, so
            // {"a":1,"instanceId":2} with id 5 becomes {"instanceId":5,"a":1}. A zero or negative
            // id leaves the key out.
            if (instanceId > 0)
            {
                writer.WriteNumber("instanceId", instanceId);
            }

            foreach (var (name, value) in others)
            {
                writer.WritePropertyName(name);
                value.WriteTo(writer);
            }

            writer.WriteEndObject();
        }

        // The writer's using block has already closed, so its buffered output is flushed into the
        // stream before the bytes are read.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private void OpenCreate()
    {
        // A new report starts enabled, manual, as HTML, keeping output for 90 days, in the
        // server's local time zone, and with the first supported type or the enum default when
        // there are none.
        _editor = new Report
        {
            IsEnabled = true,
            Type = _supportedTypes.FirstOrDefault(),
            Format = ReportFormat.Html,
            Schedule = ReportSchedule.Manual,
            RetentionDays = 90,
            TimeZoneId = TimeZoneInfo.Local.Id,
        };
        // The schedule fields are reset as well, so values left over from a previous edit do not
        // carry into the new report.
        _scheduleTime = new TimeOnly(6, 0);
        _scheduleDay = 1;
        _editorError = null;
        _confirmDelete = false;
        _editorOpen = true;
    }

    private async Task OpenEditAsync(Report report)
    {
        // The report is reloaded from the repository so the dialog edits a stored copy; if the
        // lookup returns null, the object from the list is edited instead.
        _editor = await InScopeAsync((services, ct) => services.GetRequiredService<IRepository<Report>>().GetByIdAsync(report.Id, ct)) ?? report;
        _scheduleTime = _editor.ScheduleTime is { } time ? TimeOnly.FromTimeSpan(time) : new TimeOnly(6, 0);
        _scheduleDay = _editor.ScheduleDay ?? 1;
        _editorError = null;
        _confirmDelete = false;
        _editorOpen = true;
    }

    private void CloseEditor()
    {
        _editorOpen = false;
        _confirmDelete = false;
    }

    private void OnScheduleChanged(ChangeEventArgs args)
    {
        // Values that do not parse to a schedule are ignored, and the previous schedule stays.
        if (Enum.TryParse<ReportSchedule>(args.Value?.ToString(), out var value))
        {
            _editor.Schedule = value;
        }
    }

    private async Task SaveAsync()
    {
        _editorError = null;

        if (string.IsNullOrWhiteSpace(_editor.Name))
        {
            _editorError = "Give the report a name.";
            return;
        }

        // This is the same rule as ParametersAreValid: blank text is allowed and stored as it is.
        if (!string.IsNullOrWhiteSpace(_editor.ParametersJson) && !IsValidJson(_editor.ParametersJson))
        {
            _editorError = "The parameters are not valid JSON.";
            return;
        }

        _saving = true;
        try
        {
            // Manual reports store no time. Hourly, daily, weekly and monthly reports keep the
            // entered time, or null if the field was cleared. Only weekly and monthly reports keep
            // a day.
            _editor.ScheduleTime = _editor.Schedule == ReportSchedule.Manual ? null : _scheduleTime?.ToTimeSpan();
            _editor.ScheduleDay = _editor.Schedule is ReportSchedule.Weekly or ReportSchedule.Monthly ? _scheduleDay : null;

            // An Id of zero marks a report that has not been saved yet, so it is added; any other
            // Id is updated.
            var isNew = _editor.Id == 0;

            await InScopeAsync(async (services, ct) =>
            {
                var repository = services.GetRequiredService<IRepository<Report>>();
                var unitOfWork = services.GetRequiredService<IUnitOfWork>();

                if (isNew)
                {
                    await repository.AddAsync(_editor, ct);
                }
                else
                {
                    // UpdatedUtc is stamped only on updates; a new report is added as it stands.
                    _editor.UpdatedUtc = DateTime.UtcNow;
                    repository.Update(_editor);
                }

                await unitOfWork.SaveChangesAsync(ct);
            });

            // The dialog closes and the lists reload only after a successful save. On an
            // exception, the dialog stays open and shows the message instead.
            Toast.Success(isNew ? $"{_editor.Name} was created." : $"{_editor.Name} was saved.");
            _editorOpen = false;
            await LoadAllAsync();
        }
        catch (Exception exception)
        {
            _editorError = exception.Message;
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// Parses the text only to test it and disposes the document at once.
    /// </summary>
    private static bool IsValidJson(string text)
    {
        try
        {
            using var _ = JsonDocument.Parse(text);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private async Task DeleteAsync()
    {
        // The confirmation prompt is dismissed before the delete so it does not reappear if the
        // delete fails.
        _confirmDelete = false;
        try
        {
            await InScopeAsync(async (services, ct) =>
            {
                var reports = services.GetRequiredService<IRepository<Report>>();
                var unitOfWork = services.GetRequiredService<IUnitOfWork>();

                // If the report is already gone, nothing is removed, but the success message and
                // reload still follow.
                if (await reports.GetByIdAsync(_editor.Id, ct) is { } existing)
                {
                    reports.Remove(existing);
                    await unitOfWork.SaveChangesAsync(ct);
                }
            });

            Toast.Success($"{_editor.Name} was deleted.");
            _editorOpen = false;
            // The runs panel is cleared because it may be showing the report that was just
            // deleted.
            _runsFor = null;
            await LoadAllAsync();
        }
        catch (Exception exception)
        {
            Toast.Error($"The report could not be deleted: {exception.Message}");
        }
    }

    /// <summary>Opens the dialog that runs a report on demand.</summary>
    private void OpenRun(Report report)
    {
        _runTarget = report;
        // The format starts as the report's own format, and both range bounds start empty.
        _runFormat = report.Format;
        _runFrom = null;
        _runTo = null;
        _runOpen = true;
    }

    private async Task RunAsync()
    {
        if (_runTarget is null)
        {
            return;
        }

        _busy = true;

        try
        {
            var reportId = _runTarget.Id;
            // SpecifyKind relabels the entered values as UTC without converting them, so 08:00
            // entered is sent as 08:00 UTC.
            var from = _runFrom is null ? null : (DateTime?)DateTime.SpecifyKind(_runFrom.Value, DateTimeKind.Utc);
            var to = _runTo is null ? null : (DateTime?)DateTime.SpecifyKind(_runTo.Value, DateTimeKind.Utc);
            var format = _runFormat;

            var result = await InScopeAsync((services, ct) =>
                services.GetRequiredService<IReportService>().RunAsync(reportId, from, to, format, ct));

            // A failed result keeps the dialog open; a null error message falls back to a generic
            // one.
            if (result.IsFailure)
            {
                Toast.Error(result.Error ?? "The report could not be run.");
                return;
            }

            _runOpen = false;
            // On success the result is read as carrying a run.
            var run = result.Value!;

            // A run that finished in any status other than Completed gives a warning with its
            // message and a reload, but no download.
            if (run.Status != ReportRunStatus.Completed)
            {
                Toast.Warning($"The run finished as {run.Status}. {run.ErrorMessage}");
                await LoadAllAsync();
                return;
            }

            Toast.Success($"{_runTarget.Name} produced {Invariant(run.RowCount)} rows.");

            // The file is downloaded before the lists reload. The open runs panel is then
            // refreshed, which may show a different report than the one just run.
            await DownloadRunAsync(run);
            await LoadAllAsync();

            if (_runsFor is not null)
            {
                await ShowRunsAsync(_runsFor);
            }
        }
        catch (Exception exception)
        {
            Toast.Error($"The report could not be run: {exception.Message}");
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task ShowRunsAsync(Report report)
    {
        // The selection is set before loading so the panel shows the report even if the load
        // fails.
        _runsFor = report;

        await LoadAsync(async (services, ct) =>
        {
            var repository = services.GetRequiredService<IRepository<ReportRun>>();
            var runs = await repository.FindAsync(r => r.ReportId == report.Id, ct);
            // Only the 50 newest runs by StartedUtc are kept; sorting and the limit are applied in
            // memory after the query.
            _runs = runs.OrderByDescending(r => r.StartedUtc).Take(50).ToArray();
        }, showSpinner: false);
    }

    private async Task DownloadRunAsync(ReportRun run)
    {
        _busy = true;

        try
        {
            var output = await InScopeAsync((services, ct) =>
                services.GetRequiredService<IReportService>().ReadOutputAsync(run.Id, ct));

            // A null output means the run's stored file could not be found.
            if (output is null)
            {
                Toast.Warning("The stored output for that run is no longer on disk.");
                return;
            }

            // The bytes are sent as Base64 text so they can pass through JS interop as a string.
            await JS.InvokeVoidAsync("netmon.downloadBase64", output.FileName, output.ContentType, Convert.ToBase64String(output.Content));
        }
        catch (JSDisconnectedException)
        {
            // The connection went away mid-run; nothing more to do.
        }
        catch (Exception exception)
        {
            Toast.Error($"The download failed: {exception.Message}");
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>A short description of the schedule.</summary>
    private string ScheduleSummary(Report report) => report.Schedule switch
    {
        ReportSchedule.Manual => "On demand",
        ReportSchedule.Hourly => "Every hour",
        ReportSchedule.Daily => $"Daily at {report.ScheduleTime?.ToString("hh\\:mm", CultureInfo.InvariantCulture) ?? "—"} ({report.TimeZoneId})",
        ReportSchedule.Weekly => $"{DayName(report.ScheduleDay)} at {report.ScheduleTime?.ToString("hh\\:mm", CultureInfo.InvariantCulture) ?? "—"} ({report.TimeZoneId})",
        _ => $"Day {report.ScheduleDay?.ToString(CultureInfo.InvariantCulture) ?? "1"} at {report.ScheduleTime?.ToString("hh\\:mm", CultureInfo.InvariantCulture) ?? "—"} ({report.TimeZoneId})",
    };

    /// <summary>
    /// Values 0 to 6 map to DayOfWeek names, so 0 is "Sunday" and 1 is "Monday"; null or any value
    /// outside that range falls back to "Monday".
    /// </summary>
    private static string DayName(int? day) => day is >= 0 and <= 6 ? ((DayOfWeek)day.Value).ToString() : DayOfWeek.Monday.ToString();

    /// <summary>The plain name of a report type.</summary>
    private static string ReportTypeTitle(ReportType type) => type switch
    {
        ReportType.DeviceAvailability => "Device availability",
        ReportType.InterfaceBandwidth => "Interface bandwidth",
        ReportType.AlertHistory => "Alert history",
        ReportType.DeviceInventory => "Device inventory",
        ReportType.ConfigBackupStatus => "Configuration backup status",
        ReportType.SyslogSummary => "Syslog summary",
        ReportType.TopTalkers => "Top talkers",
        ReportType.InterfaceErrors => "Interface errors",
        ReportType.CapacityPlanning => "Capacity planning",
        _ => "Monitor log",
    };

    /// <summary>
    /// Maps a run status to a style name; a null or unlisted status gives "info".
    /// </summary>
    private static string RunClass(ReportRunStatus? status) => status switch
    {
        ReportRunStatus.Completed => "up",
        ReportRunStatus.Failed => "down",
        ReportRunStatus.Running => "accent",
        _ => "info",
    };

    /// <summary>
    /// Formats the number without the current culture's settings.
    /// </summary>
    private static string Invariant(int value) => value.ToString(CultureInfo.InvariantCulture);
}
