/*
 * Lists alert rules and edits them in a modal dialog, with all markup written straight into the
 * render tree. OnInitializedAsync fills the rule, device, template, notification-rule and tag
 * lists, and Filtered narrows and orders the rules for the table. Opening the editor puts a clone
 * of the rule (or a fresh default rule) into _editor, and ResetEditorFields copies its nullable
 * and enum values into plain fields. SaveAsync checks those fields, writes them back with
 * ApplyEditorFields, stores the rule, asks the alert engine to reload its rules and then reloads
 * the page data. Toggle and delete follow the same order: store the change, reload the engine,
 * reload the page.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Web.Components.Shared;

namespace NetMon.Web.Components.Pages;

/// <summary>
/// A rule spells out what makes an alert: which metric, against what threshold,
/// for which devices. The built-in set covers the common cases; this page is for
/// the rest, and for tuning.
/// </summary>
[Authorize(Policy = "AlertRuleEdit")]
[Route("/alert-rules")]
[AlertRules.InteractiveServerMode]
public class AlertRules : NetMonPage
{
    /// <summary>
    /// Full rule set as last loaded, in stored order. The table rows come from Filtered, which
    /// filters and sorts it. The toolbar count uses this list's length as the total.
    /// </summary>
    private IReadOnlyList<AlertRule> _rules = [];
    /// <summary>
    /// One search page of at most 1000 devices, ordered by name. It feeds the device picker and
    /// lets ScopeLabel show a device name in the Scope column.
    /// </summary>
    private IReadOnlyList<Device> _devices = [];
    /// <summary>
    /// Templates sorted by name. They feed the template picker and ScopeLabel's name lookup for
    /// template-scoped rules.
    /// </summary>
    private IReadOnlyList<DeviceTemplate> _templates = [];
    /// <summary>
    /// Notification rules sorted by name, each rendered as a checkbox in the editor. When the list
    /// is empty, the editor shows a hint instead of checkboxes.
    /// </summary>
    private IReadOnlyList<NotificationRule> _notificationRules = [];
    /// <summary>
    /// Known device tags, offered as suggestions in the datalist of the Tag scope input.
    /// </summary>
    private IReadOnlyList<string> _tags = [];

    /// <summary>
    /// Drives the Modal's Visible parameter. OpenCreate and OpenEdit set it; CloseEditor, a
    /// successful save and a successful delete clear it.
    /// </summary>
    private bool _editorOpen;
    /// <summary>
    /// True while SaveAsync runs. The Save button is disabled and reads "Saving" during that time,
    /// so it cannot be pressed again until the save ends.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Working copy of the rule in the dialog. For an existing rule it is a Clone, so a cancelled
    /// edit leaves the row in _rules as it was. Editor inputs write either here or to the plain
    /// fields below.
    /// </summary>
    private AlertRule _editor = new();
    /// <summary>
    /// Message shown at the top of the editor. It holds either one of SaveAsync's validation
    /// messages or the message of an exception thrown while saving.
    /// </summary>
    private string? _editorError;
    /// <summary>
    /// When true, the delete confirmation dialog is rendered. It is reset whenever the editor is
    /// opened or closed, and at the start of DeleteAsync.
    /// </summary>
    private bool _confirmDelete;
    /// <summary>
    /// Search text from the toolbar. It stays null until the user types, and Filtered ignores it
    /// while it is blank.
    /// </summary>
    private string? _search;
    /// <summary>
    /// Name of an AlertConditionType member, or empty for any condition. Filtered applies it only
    /// when Enum.TryParse succeeds.
    /// </summary>
    private string _conditionFilter = string.Empty;
    private bool _enabledOnly;

    // Editor fields that bind to plain values, with the nullable and enum ones
    // held as their underlying choice so the inputs stay awkward-free.
    private int _deviceId;
    /// <summary>
    /// 0 means no template has been chosen, the same as for _deviceId. ApplyEditorFields stores 0
    /// as null, and the picker's prompt option carries 0.
    /// </summary>
    private int _templateId;
    /// <summary>
    /// Fallbacks used when the rule has no category or vendor, so their selects show a member. They
    /// are written to the rule only when the scope is DeviceCategory or Vendor.
    /// </summary>
    private DeviceCategory _category = DeviceCategory.Other;
    private DeviceVendor _vendor = DeviceVendor.Generic;
    /// <summary>
    /// Threshold values live here rather than on _editor. They are copied back only for conditions
    /// where UsesThreshold is true; the upper bound is copied only for Between and NotBetween.
    /// </summary>
    private double? _threshold;
    private double? _secondaryThreshold;
    private double? _clearThreshold;
    /// <summary>
    /// Name of a SyslogSeverity member, or empty for the "Any severity" option. A value that does
    /// not parse is saved as null.
    /// </summary>
    private string _minimumLogSeverity = string.Empty;
    /// <summary>
    /// Escalation target shown in the editor, defaulting to Critical when the rule has none. It is
    /// saved only when EscalateAfterSeconds is above zero.
    /// </summary>
    private AlertSeverity _escalationSeverity = AlertSeverity.Critical;
    /// <summary>
    /// Active hours as TimeOnly for the time inputs. The entity stores them as TimeSpan;
    /// ResetEditorFields and ApplyEditorFields convert between the two.
    /// </summary>
    private TimeOnly? _activeFrom;
    private TimeOnly? _activeTo;
    /// <summary>
    /// Ids of the notification rules ticked in the editor. Being a set, it holds each id once. It
    /// is saved to the rule as a comma-separated string.
    /// </summary>
    private readonly HashSet<int> _selectedNotifications = [];

    /// <summary>
    /// Weekday checkboxes in Monday-first order, each with its flag bit in ActiveDaysMask. Sunday
    /// has the lowest bit, so all seven days add up to 1+2+4+8+16+32+64 = 127, the value OpenCreate
    /// sets. Monday, Wednesday and Friday alone give 2+8+32 = 42.
    /// </summary>
    private static readonly DayOption[] Days =
    [
        new(2, "Mon"),
        new(4, "Tue"),
        new(8, "Wed"),
        new(16, "Thu"),
        new(32, "Fri"),
        new(64, "Sat"),
        new(1, "Sun")
    ];

    /// <summary>Rules after the search and the two filters.</summary>
    private IReadOnlyList<AlertRule> Filtered
    {
        // Recomputed into a new array on each read, so the toolbar count and the table rows come
        // from the same filters and the same order. Each render reads it several times.
        get
        {
            IEnumerable<AlertRule> rules = _rules;
            if (_enabledOnly)
            {
                rules = rules.Where(r => r.IsEnabled);
            }
            // An empty _conditionFilter, from the "Any condition" option, does not parse, so no
            // condition filter applies.
            if (Enum.TryParse(_conditionFilter, out AlertConditionType condition))
            {
                rules = rules.Where(r => r.ConditionType == condition);
            }
            // A blank or whitespace-only search counts as no search. The trimmed text is matched
            // case-insensitively against name and description; a rule with a null description can
            // match on its name only.
            if (!string.IsNullOrWhiteSpace(_search))
            {
                string needle = _search.Trim();
                rules = rules.Where(r =>
                    r.Name.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
                    (r.Description?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false));
            }
            // Lower priority comes first, then name ignoring case. Example: rules (10, "b"), (5,
            // "z") and (10, "A") list as (5, "z"), (10, "A"), (10, "b").
            return rules.OrderBy(r => r.Priority).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }

    /// <summary>True when the condition watches a numeric metric.</summary>
    private bool UsesMetric =>
        _editor.ConditionType is AlertConditionType.Threshold or AlertConditionType.NoData
            or AlertConditionType.RateOfChange or AlertConditionType.FlowThreshold;

    /// <summary>
    /// Conditions that compare against a number. SaveAsync requires a threshold for them, and only
    /// they render the operator, threshold, upper bound and clear threshold inputs. NoData uses a
    /// metric but no threshold, so it is in UsesMetric and not here.
    /// </summary>
    private bool UsesThreshold =>
        _editor.ConditionType
            is AlertConditionType.Threshold
            or AlertConditionType.RateOfChange
            or AlertConditionType.FlowThreshold;

    /// <summary>True when the rule can be narrowed to particular interfaces.</summary>
    private bool UsesInterfaceFilter =>
        _editor.Scope == AlertRuleScope.Interface ||
        (_editor.MetricKind.ToString().StartsWith("If", StringComparison.Ordinal) && UsesMetric);

    /// <summary>
    /// Also serves as the refresh after save, toggle and delete, reloading every list. LoadAsync
    /// hands the delegate a service provider and a cancellation token. Rules are kept in stored
    /// order because Filtered does the sorting.
    /// </summary>
    protected override Task OnInitializedAsync()
    {
        return LoadAsync(async (services, ct) =>
        {
            IRepository<AlertRule> rules = services.GetRequiredService<IRepository<AlertRule>>();
            IDeviceRepository devices = services.GetRequiredService<IDeviceRepository>();
            IRepository<DeviceTemplate> templates = services.GetRequiredService<IRepository<DeviceTemplate>>();
            IRepository<NotificationRule> notifications = services.GetRequiredService<IRepository<NotificationRule>>();

            _rules = await rules.ListAsync(ct);
            _templates = (await templates.ListAsync(ct)).OrderBy(t => t.Name).ToArray();
            _notificationRules = (await notifications.ListAsync(ct)).OrderBy(n => n.Name).ToArray();
            _tags = await devices.ListTagsAsync(ct);

            // Only the first page of up to 1000 devices, sorted by name, is read. Devices beyond
            // it appear neither in the picker nor in ScopeLabel.
            PagedResult<Device> page = await devices.SearchAsync(
                new DeviceQuery { PageSize = 1000, SortBy = "Name" }, ct);
            _devices = page.Items;
        }, throwOnError: true);
    }

    // Editing ----------------------------------------------------------

    private void OpenCreate()
    {
        // Defaults for a new rule: enabled, warning severity, a greater-than threshold on every
        // device, raised after two consecutive breaches, auto-resolving, priority 100 and active
        // on all seven days (mask 127). Id stays 0, which SaveAsync and the dialog title read as
        // "not stored yet".
        _editor = new AlertRule
        {
            IsEnabled = true,
            Severity = AlertSeverity.Warning,
            ConditionType = AlertConditionType.Threshold,
            Scope = AlertRuleScope.Global,
            Operator = ComparisonOperator.GreaterThan,
            ConsecutiveBreaches = 2,
            AutoResolve = true,
            Priority = 100,
            ActiveDaysMask = 127
        };
        // Clears the plain fields from the new rule, so values from a previously edited rule do
        // not carry over into this one.
        ResetEditorFields();
        _editorOpen = true;
    }

    /// <summary>
    /// Edits a clone so that cancelling leaves the listed row untouched. ResetEditorFields then
    /// loads the clone's nullable and enum values into the bound fields.
    /// </summary>
    private void OpenEdit(AlertRule rule)
    {
        _editor = Clone(rule);
        ResetEditorFields();
        _editorOpen = true;
    }

    /// <summary>A copy of the rule so cancelling the editor leaves the row alone.</summary>
    private static AlertRule Clone(AlertRule source) => new()
    {
        Id = source.Id,
        Name = source.Name,
        Description = source.Description,
        IsEnabled = source.IsEnabled,
        Priority = source.Priority,
        Scope = source.Scope,
        DeviceId = source.DeviceId,
        InterfaceId = source.InterfaceId,
        TemplateId = source.TemplateId,
        DeviceCategory = source.DeviceCategory,
        Vendor = source.Vendor,
        Tag = source.Tag,
        ExcludedDeviceIds = source.ExcludedDeviceIds,
        InterfaceNamePattern = source.InterfaceNamePattern,
        UplinksOnly = source.UplinksOnly,
        ConditionType = source.ConditionType,
        MetricKind = source.MetricKind,
        MetricKey = source.MetricKey,
        Operator = source.Operator,
        Threshold = source.Threshold,
        SecondaryThreshold = source.SecondaryThreshold,
        ClearThreshold = source.ClearThreshold,
        StateFrom = source.StateFrom,
        StateTo = source.StateTo,
        LogPattern = source.LogPattern,
        MinimumLogSeverity = source.MinimumLogSeverity,
        TrapOid = source.TrapOid,
        ConsecutiveBreaches = source.ConsecutiveBreaches,
        SustainedForSeconds = source.SustainedForSeconds,
        NoDataAfterSeconds = source.NoDataAfterSeconds,
        ClearAfterSeconds = source.ClearAfterSeconds,
        AutoResolve = source.AutoResolve,
        RestrictToActiveHours = source.RestrictToActiveHours,
        ActiveFrom = source.ActiveFrom,
        ActiveTo = source.ActiveTo,
        ActiveDaysMask = source.ActiveDaysMask,
        FlapDampingEnabled = source.FlapDampingEnabled,
        FlapWindowSeconds = source.FlapWindowSeconds,
        FlapMaxTransitions = source.FlapMaxTransitions,
        FlapSuppressSeconds = source.FlapSuppressSeconds,
        Severity = source.Severity,
        MessageTemplate = source.MessageTemplate,
        NotificationRuleIds = source.NotificationRuleIds,
        RenotifyIntervalSeconds = source.RenotifyIntervalSeconds,
        EscalateAfterSeconds = source.EscalateAfterSeconds,
        EscalationSeverity = source.EscalationSeverity,
        IsBuiltIn = source.IsBuiltIn,
        CreatedUtc = source.CreatedUtc,
        TriggerCount = source.TriggerCount,
        LastTriggeredUtc = source.LastTriggeredUtc,
        LastEvaluatedUtc = source.LastEvaluatedUtc
    };

    /// <summary>
    /// Copies _editor into the form's plain fields and clears the error and the delete prompt. It
    /// must run after _editor is replaced, because the inputs for device, template, category,
    /// vendor, thresholds, log severity, escalation, active hours and notifications read these
    /// fields, not _editor.
    /// </summary>
    private void ResetEditorFields()
    {
        _editorError = null;
        _confirmDelete = false;
        // A null id becomes 0, the prompt option's value, so the picker shows "Choose a device" or
        // "Choose a template".
        _deviceId = _editor.DeviceId ?? 0;
        _templateId = _editor.TemplateId ?? 0;
        _category = _editor.DeviceCategory ?? DeviceCategory.Other;
        _vendor = _editor.Vendor ?? DeviceVendor.Generic;
        _threshold = _editor.Threshold;
        _secondaryThreshold = _editor.SecondaryThreshold;
        _clearThreshold = _editor.ClearThreshold;
        _minimumLogSeverity = _editor.MinimumLogSeverity?.ToString() ?? string.Empty;
        _escalationSeverity = _editor.EscalationSeverity ?? AlertSeverity.Critical;
        // Stored active hours must lie within one day, because TimeOnly.FromTimeSpan rejects
        // longer spans. A null stays null and leaves the time input empty.
        _activeFrom = _editor.ActiveFrom is { } from ? TimeOnly.FromTimeSpan(from) : null;
        _activeTo = _editor.ActiveTo is { } to ? TimeOnly.FromTimeSpan(to) : null;
        _selectedNotifications.Clear();
        // Parses the stored comma-separated ids: empty entries are dropped, spaces are trimmed and
        // non-numeric entries are skipped. For example, "3, 7,,x" selects 3 and 7.
        foreach (string id in (_editor.NotificationRuleIds ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(id, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int value))
            {
                _selectedNotifications.Add(value);
            }
        }
    }

    /// <summary>
    /// Hides the dialog but keeps _editor and the plain fields; the next OpenCreate or OpenEdit
    /// replaces them.
    /// </summary>
    private void CloseEditor()
    {
        _editorOpen = false;
        _confirmDelete = false;
    }

    /// <summary>
    /// Condition and scope come through handlers rather than bindings. A value that does not parse
    /// as a member is ignored, and the previous choice stays. Changing the condition only changes
    /// which inputs render; old values stay in the fields until ApplyEditorFields drops them on
    /// save.
    /// </summary>
    private void OnConditionChanged(ChangeEventArgs args)
    {
        if (Enum.TryParse(args.Value?.ToString(), out AlertConditionType condition))
        {
            _editor.ConditionType = condition;
        }
    }

    /// <summary>
    /// Same approach as OnConditionChanged, applied to the scope. The scope-specific picker in
    /// RenderEditor follows the new value on the next render.
    /// </summary>
    private void OnScopeChanged(ChangeEventArgs args)
    {
        if (Enum.TryParse(args.Value?.ToString(), out AlertRuleScope scope))
        {
            _editor.Scope = scope;
        }
    }

    /// <summary>
    /// Tests one weekday bit. With mask 42 (Mon, Wed, Fri), bit 8 is set and bit 4 is not.
    /// </summary>
    private bool IsDaySelected(int bit) => (_editor.ActiveDaysMask & bit) != 0;

    /// <summary>
    /// Sets or clears one bit and leaves the others as they are. From 127, clearing Tuesday's 4
    /// gives 127 &amp; ~4 = 123; setting it again gives back 127.
    /// </summary>
    private void ToggleDay(int bit, bool selected)
    {
        _editor.ActiveDaysMask = selected ? _editor.ActiveDaysMask | bit : _editor.ActiveDaysMask & ~bit;
    }

    /// <summary>
    /// The set ignores adding an id it already holds and removing one it lacks, so repeated change
    /// events do nothing harmful.
    /// </summary>
    private void ToggleNotification(int id, bool selected)
    {
        if (selected)
        {
            _selectedNotifications.Add(id);
        }
        else
        {
            _selectedNotifications.Remove(id);
        }
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, showing one message: name, then a
    /// threshold for threshold conditions, then a pattern for log-pattern rules, then a device for
    /// device or interface scope. The plain fields are written onto _editor only after every check
    /// passes.
    /// </summary>
    private async Task SaveAsync()
    {
        _editorError = null;
        if (string.IsNullOrWhiteSpace(_editor.Name))
        {
            _editorError = "Give the rule a name.";
            return;
        }
        // _threshold is checked, not _editor.Threshold, because the threshold input binds to the
        // plain field until ApplyEditorFields copies it.
        if (UsesThreshold && _threshold is null)
        {
            _editorError = "A threshold rule needs a value to compare against.";
            return;
        }
        if (_editor.ConditionType == AlertConditionType.LogPattern
            && string.IsNullOrWhiteSpace(_editor.LogPattern))
        {
            _editorError = "A log-pattern rule needs a pattern to match.";
            return;
        }
        // Example: scope Interface with the picker left on "Choose a device" gives _deviceId 0 and
        // stops here.
        if (_editor.Scope is AlertRuleScope.Device or AlertRuleScope.Interface
            && _deviceId == 0)
        {
            _editorError = "Choose the device this rule applies to.";
            return;
        }

        // Set before the try, so the finally clears it however the save ends, whether it succeeds
        // or throws.
        _saving = true;
        try
        {
            // Writes the form fields onto _editor and drops values the chosen condition or scope
            // does not use. This happens before Id is read and the rule is stored.
            ApplyEditorFields();
            // Id 0 marks a rule that is not stored yet, as OpenCreate leaves it.
            bool isNew = _editor.Id == 0;

            await InScopeAsync(async (services, ct) =>
            {
                IRepository<AlertRule> rules = services.GetRequiredService<IRepository<AlertRule>>();
                IUnitOfWork unitOfWork = services.GetRequiredService<IUnitOfWork>();
                if (isNew)
                {
                    await rules.AddAsync(_editor, ct);
                }
                else
                {
                    // Only existing rules get UpdatedUtc set here; new rules are added as they
                    // stand.
                    _editor.UpdatedUtc = DateTime.UtcNow;
                    rules.Update(_editor);
                }
                // The engine reload runs only after the changes are saved, so it follows the
                // completed write.
                await unitOfWork.SaveChangesAsync(ct);
                await services.GetRequiredService<IAlertEngine>().ReloadRulesAsync(ct);
            });

            // Reached only when the store and the reload both succeed. An exception from either
            // goes to the catch, which keeps the dialog open with the message so the edits are not
            // lost.
            Toast.Success(isNew ? $"{_editor.Name} was added." : $"{_editor.Name} was saved.");
            _editorOpen = false;
            // Reloads all lists, so the table shows the saved rule with any values the store has
            // set.
            await OnInitializedAsync();
        }
        catch (Exception ex)
        {
            _editorError = ex.Message;
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>Writes the bound form values back onto the editor rule.</summary>
    private void ApplyEditorFields()
    {
        // Each scope keeps only its own target; the rest are nulled. A rule moved from Tag scope
        // to Global is saved with Tag, DeviceId, TemplateId, DeviceCategory and Vendor all null. A
        // picker left at 0 is stored as null.
        _editor.DeviceId = _editor.Scope is AlertRuleScope.Device or AlertRuleScope.Interface
            ? (_deviceId > 0 ? _deviceId : null)
            : null;
        _editor.TemplateId = _editor.Scope == AlertRuleScope.Template && _templateId > 0
            ? _templateId
            : null;
        _editor.DeviceCategory = _editor.Scope == AlertRuleScope.DeviceCategory ? _category : null;
        _editor.Vendor = _editor.Scope == AlertRuleScope.Vendor ? _vendor : null;
        // Tag binds straight to _editor, so here it is only kept or cleared, not copied from a
        // plain field.
        _editor.Tag = _editor.Scope == AlertRuleScope.Tag ? _editor.Tag : null;
        // Threshold and clear threshold are kept only for conditions that compare against a value.
        // Example: a rule switched from Threshold with 80 to LogPattern saves Threshold as null,
        // even though _threshold still holds 80.
        _editor.Threshold = UsesThreshold ? _threshold : null;
        _editor.SecondaryThreshold = _editor.Operator is ComparisonOperator.Between
            or ComparisonOperator.NotBetween
            ? _secondaryThreshold
            : null;
        _editor.ClearThreshold = UsesThreshold ? _clearThreshold : null;
        // An empty string, from the "Any severity" option, does not parse, so the rule is saved
        // with MinimumLogSeverity null.
        _editor.MinimumLogSeverity = Enum.TryParse(_minimumLogSeverity, out SyslogSeverity severity)
            ? severity
            : null;
        // Escalation severity is stored only when escalation is on; with EscalateAfterSeconds at 0
        // it is saved as null.
        _editor.EscalationSeverity = _editor.EscalateAfterSeconds > 0 ? _escalationSeverity : null;
        // Active hours are kept only when the restriction is on and the time input holds a value.
        // ActiveDaysMask is saved as it stands, whether or not the restriction is on.
        _editor.ActiveFrom = _editor.RestrictToActiveHours && _activeFrom is { } from
            ? from.ToTimeSpan()
            : null;
        _editor.ActiveTo = _editor.RestrictToActiveHours && _activeTo is { } to
            ? to.ToTimeSpan()
            : null;
        // No ticked notification rules saves null, not an empty string. Otherwise the ids are
        // joined with commas in invariant form, in the set's enumeration order, which is the
        // format ResetEditorFields parses back.
        _editor.NotificationRuleIds = _selectedNotifications.Count == 0
            ? null
            : string.Join(',', _selectedNotifications.Select(
                id => id.ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Loads the stored rule by id and flips that copy, not the row object, so the write starts
    /// from the stored state rather than from the table's last load. If the id no longer exists,
    /// nothing is written.
    /// </summary>
    private async Task ToggleAsync(AlertRule rule)
    {
        try
        {
            await InScopeAsync(async (services, ct) =>
            {
                IRepository<AlertRule> rules = services.GetRequiredService<IRepository<AlertRule>>();
                IUnitOfWork unitOfWork = services.GetRequiredService<IUnitOfWork>();
                AlertRule? current = await rules.GetByIdAsync(rule.Id, ct);
                if (current is null)
                {
                    return;
                }
                current.IsEnabled = !current.IsEnabled;
                current.UpdatedUtc = DateTime.UtcNow;
                rules.Update(current);
                await unitOfWork.SaveChangesAsync(ct);
                await services.GetRequiredService<IAlertEngine>().ReloadRulesAsync(ct);
            });
            // The message reads the row's state from before the flip: a row that showed as enabled
            // reports that it was disabled.
            Toast.Success(rule.IsEnabled ? $"{rule.Name} was disabled." : $"{rule.Name} was enabled.");
            await OnInitializedAsync();
        }
        catch (Exception ex)
        {
            Toast.Error($"The rule could not be changed: {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes the rule open in the editor, looked up by _editor.Id. The footer offers Delete only
    /// for a stored rule that is not built in, and the confirm dialog calls this method.
    /// _confirmDelete is cleared first, so the dialog goes away whatever the outcome.
    /// </summary>
    private async Task DeleteAsync()
    {
        _confirmDelete = false;
        try
        {
            await InScopeAsync(async (services, ct) =>
            {
                IRepository<AlertRule> rules = services.GetRequiredService<IRepository<AlertRule>>();
                IUnitOfWork unitOfWork = services.GetRequiredService<IUnitOfWork>();
                AlertRule? current = await rules.GetByIdAsync(_editor.Id, ct);
                if (current is null)
                {
                    return;
                }
                rules.Remove(current);
                await unitOfWork.SaveChangesAsync(ct);
                await services.GetRequiredService<IAlertEngine>().ReloadRulesAsync(ct);
            });
            // The name comes from the editor copy, which is still set after the stored entity has
            // been removed.
            Toast.Success($"{_editor.Name} was deleted.");
            _editorOpen = false;
            await OnInitializedAsync();
        }
        catch (Exception ex)
        {
            Toast.Error($"The rule could not be deleted: {ex.Message}");
        }
    }

    // Presentation helpers --------------------------------------------

    private string ScopeLabel(AlertRule rule)
    {
        // Text for the Scope column. Device and template names are looked up in the loaded lists,
        // with a generic word when the id is not found; for example, a DeviceId outside the loaded
        // devices shows "One device".
        return rule.Scope switch
        {
            AlertRuleScope.Global => "Every device",
            AlertRuleScope.Device =>
                _devices.FirstOrDefault(d => d.Id == rule.DeviceId)?.Name ?? "One device",
            AlertRuleScope.DeviceCategory => rule.DeviceCategory?.ToString() ?? "Category",
            AlertRuleScope.Vendor => rule.Vendor?.ToString() ?? "Vendor",
            AlertRuleScope.Tag => $"Tag: {rule.Tag}",
            AlertRuleScope.Interface => "Interfaces",
            AlertRuleScope.Template =>
                _templates.FirstOrDefault(t => t.Id == rule.TemplateId)?.Name ?? "Template",
            _ => "Every device"
        };
    }

    /// <summary>
    /// One-line summary used for both the Condition cell and its tooltip. Threshold-style
    /// conditions read metric, operator symbol and number, so a Threshold rule with operator
    /// GreaterThan and threshold 150 shows its metric name followed by "&gt; 150".
    /// </summary>
    private static string ConditionSummary(AlertRule rule)
    {
        return rule.ConditionType switch
        {
            AlertConditionType.Threshold =>
                $"{rule.MetricKind} {OperatorSymbol(rule.Operator)} {Number(rule.Threshold)}",
            AlertConditionType.RateOfChange =>
                $"Change in {rule.MetricKind} {OperatorSymbol(rule.Operator)} {Number(rule.Threshold)}",
            AlertConditionType.NoData =>
                $"No {rule.MetricKind} for {rule.NoDataAfterSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)} s",
            AlertConditionType.LogPattern => $"Log matches {rule.LogPattern}",
            AlertConditionType.TrapReceived =>
                string.IsNullOrWhiteSpace(rule.TrapOid) ? "Any trap" : $"Trap {rule.TrapOid}",
            AlertConditionType.Unreachable => "Device unreachable",
            AlertConditionType.StateChange => "State changed",
            AlertConditionType.ConfigurationChanged => "Configuration changed",
            AlertConditionType.FlowThreshold =>
                $"Flow {rule.MetricKind} {OperatorSymbol(rule.Operator)} {Number(rule.Threshold)}",
            _ => rule.ConditionType.ToString()
        };
    }

    /// <summary>
    /// Formats with up to three decimals in invariant culture, without trailing zeros: 150 gives
    /// "150", 150.25 gives "150.25" and 1.23456 gives "1.235". Null gives a dash.
    /// </summary>
    private static string Number(double? value) => value?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) ?? "—";

    /// <summary>
    /// Short symbols for the Condition column. The final arm covers NotBetween and any member not
    /// listed above.
    /// </summary>
    private static string OperatorSymbol(ComparisonOperator op) => op switch
    {
        ComparisonOperator.GreaterThan => ">",
        ComparisonOperator.GreaterThanOrEqual => ">=",
        ComparisonOperator.LessThan => "<",
        ComparisonOperator.LessThanOrEqual => "<=",
        ComparisonOperator.Equal => "=",
        ComparisonOperator.NotEqual => "!=",
        ComparisonOperator.Contains => "contains",
        ComparisonOperator.NotContains => "does not contain",
        ComparisonOperator.RegexMatch => "matches",
        ComparisonOperator.Between => "between",
        _ => "not between"
    };

    /// <summary>
    /// Wording for the operator select in the editor. The last arm covers NotBetween and any other
    /// member.
    /// </summary>
    private static string OperatorTitle(ComparisonOperator op) => op switch
    {
        ComparisonOperator.GreaterThan => "is greater than",
        ComparisonOperator.GreaterThanOrEqual => "is at least",
        ComparisonOperator.LessThan => "is less than",
        ComparisonOperator.LessThanOrEqual => "is at most",
        ComparisonOperator.Equal => "equals",
        ComparisonOperator.NotEqual => "does not equal",
        ComparisonOperator.Contains => "contains",
        ComparisonOperator.NotContains => "does not contain",
        ComparisonOperator.RegexMatch => "matches the expression",
        ComparisonOperator.Between => "is between",
        _ => "is not between"
    };

    /// <summary>
    /// Option text for the condition select. The last arm gives the flow title to FlowThreshold and
    /// to any member not named above.
    /// </summary>
    private static string ConditionTitle(AlertConditionType condition) => condition switch
    {
        AlertConditionType.Threshold => "Metric crosses a threshold",
        AlertConditionType.StateChange => "State changes",
        AlertConditionType.NoData => "No data arrives",
        AlertConditionType.RateOfChange => "Metric changes too fast",
        AlertConditionType.LogPattern => "Log message matches a pattern",
        AlertConditionType.TrapReceived => "SNMP trap received",
        AlertConditionType.Unreachable => "Device becomes unreachable",
        AlertConditionType.ConfigurationChanged => "Configuration changes",
        _ => "Flow traffic crosses a threshold"
    };

    /// <summary>
    /// Help line shown under the condition select, chosen from the current condition and changing
    /// when the condition changes.
    /// </summary>
    private static string ConditionHelp(AlertConditionType condition) => condition switch
    {
        AlertConditionType.Threshold => "Compares each collected sample against a fixed value.",
        AlertConditionType.StateChange => "Fires when a device or interface changes operational state.",
        AlertConditionType.NoData => "Fires when a metric stops arriving, which usually means collection has broken.",
        AlertConditionType.RateOfChange => "Compares the change between samples rather than the value itself.",
        AlertConditionType.LogPattern => "Matches incoming syslog against a pattern.",
        AlertConditionType.TrapReceived => "Fires on an SNMP trap or inform.",
        AlertConditionType.Unreachable => "Fires when ICMP and every other probe fail.",
        AlertConditionType.ConfigurationChanged => "Fires when a configuration backup differs from the previous one.",
        _ => "Compares aggregated flow traffic against a value."
    };

    /// <summary>
    /// Option text for the scope select in the editor. ScopeLabel, not this, names a rule's scope
    /// in the table. The default arm covers Template and any other member.
    /// </summary>
    private static string ScopeTitle(AlertRuleScope scope) => scope switch
    {
        AlertRuleScope.Global => "Every device",
        AlertRuleScope.Device => "One device",
        AlertRuleScope.DeviceCategory => "A category of device",
        AlertRuleScope.Vendor => "One vendor",
        AlertRuleScope.Tag => "Devices with a tag",
        AlertRuleScope.Interface => "Interfaces on one device",
        _ => "Devices using a template"
    };

    /// <summary>
    /// Formats with invariant culture so counts, bounds and option values do not vary with the
    /// server's culture, which also keeps them parseable by the invariant binders.
    /// </summary>
    private static string Invariant(int value)
    {
        return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    // Markup -----------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers here are fixed per source position so the renderer can match elements
        // between renders. The helpers called from here wrap their output in regions, which start
        // their own numbering.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Alert rules — NetMon")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "nm-page-head");
        builder.AddMarkupContent(5, "<h1>Alert rules</h1>");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "nm-page-actions");
        // Called as region 8, so the button's own numbers from 0 do not clash with this method's
        // numbering.
        AddRuleButton(builder, 8, "nm-btn nm-btn-primary nm-btn-sm");
        builder.CloseElement();
        builder.CloseElement();

        // LoadError is set by the base page's loading; the banner renders above the toolbar while
        // the table area stays in place.
        if (LoadError != null)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "nm-alert danger");
            builder.AddAttribute(11, "role", "alert");
            builder.AddContent(12, "The rules could not be loaded: ");
            builder.AddContent(13, LoadError);
            builder.CloseElement();
        }

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "nm-toolbar");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "class", "nm-input nm-search");
        builder.AddAttribute(18, "type", "search");
        builder.AddAttribute(19, "placeholder", "Rule name or description");
        builder.AddAttribute(20, "value", _search);
        // oninput updates _search on each keystroke, so the table refilters as the user types
        // rather than on blur.
        builder.AddAttribute(21, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _search = e.Value?.ToString();
        }));
        builder.AddAttribute(22, "aria-label", "Search rules");
        builder.CloseElement();

        builder.OpenElement(23, "select");
        builder.AddAttribute(24, "class", "nm-input");
        // The first option's empty value matches an empty _conditionFilter, which Filtered treats
        // as any condition. The other options use member names, which Enum.TryParse reads back.
        builder.AddAttribute(25, "value", _conditionFilter);
        builder.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _conditionFilter = e.Value?.ToString() ?? string.Empty;
        }));
        builder.AddAttribute(27, "aria-label", "Condition");
        builder.OpenElement(28, "option");
        builder.AddAttribute(29, "value");
        builder.AddContent(30, "Any condition");
        builder.CloseElement();
        foreach (AlertConditionType condition in Enum.GetValues<AlertConditionType>())
        {
            builder.OpenElement(31, "option");
            builder.AddAttribute(32, "value", condition.ToString());
            builder.AddContent(33, condition.ToString());
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(34, "label");
        builder.AddAttribute(35, "class", "nm-check nm-nowrap");
        builder.OpenElement(36, "input");
        builder.AddAttribute(37, "type", "checkbox");
        builder.AddAttribute(38, "checked", _enabledOnly);
        // For checkbox change events the value arrives as a bool; a missing value counts as
        // unchecked.
        builder.AddAttribute(39, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _enabledOnly = (bool?)e.Value ?? false;
        }));
        builder.CloseElement();
        builder.AddMarkupContent(40, " <span>Enabled only</span>");
        builder.CloseElement();

        builder.AddMarkupContent(41, "<span class=\"nm-spacer\"></span>");
        builder.OpenElement(42, "span");
        builder.AddAttribute(43, "class", "nm-small nm-muted");
        // Shows matching rules against the total, for example "4 of 27 rules".
        builder.AddContent(44, Invariant(Filtered.Count));
        builder.AddContent(45, " of ");
        builder.AddContent(46, Invariant(_rules.Count));
        builder.AddContent(47, " rules");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<LoadingBlock>(48);
        // The loading block takes over only while nothing has been loaded yet, so refreshes after
        // save, toggle or delete keep the table on screen.
        builder.AddComponentParameter(49, "Loading", Loading && _rules.Count == 0);
        builder.AddComponentParameter(50, "Message", "Reading the rule set");
        builder.AddAttribute(51, "ChildContent", (RenderFragment)RenderRules);
        builder.CloseComponent();

        builder.OpenComponent<Modal>(52);
        builder.AddComponentParameter(53, "Visible", _editorOpen);
        builder.AddComponentParameter(54, "Size", "xwide");
        // Id 0 means a new rule, so the title offers to add one; otherwise the title names the
        // rule being edited.
        builder.AddComponentParameter(55, "Title", _editor.Id == 0 ? "Add an alert rule" : "Edit " + _editor.Name);
        builder.AddComponentParameter(56, "OnClose", EventCallback.Factory.Create(this, CloseEditor));
        builder.AddAttribute(57, "ChildContent", (RenderFragment)RenderEditor);
        builder.CloseComponent();

        // The confirm dialog exists only while _confirmDelete is set. Cancelling just clears the
        // flag and leaves the editor open with its edits.
        if (_confirmDelete)
        {
            builder.OpenComponent<ConfirmDialog>(58);
            builder.AddComponentParameter(59, "Title", "Delete this rule?");
            builder.AddComponentParameter(60, "Message", _editor.Name + " will stop evaluating. Alerts it has already raised are kept.");
            builder.AddComponentParameter(61, "ConfirmText", "Delete rule");
            builder.AddComponentParameter(62, "Danger", true);
            builder.AddComponentParameter(63, "OnConfirm", EventCallback.Factory.Create(this, DeleteAsync));
            builder.AddComponentParameter(64, "OnCancel", EventCallback.Factory.Create(this, () =>
            {
                _confirmDelete = false;
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>The rule table, or an empty state when nothing matches.</summary>
    private void RenderRules(RenderTreeBuilder builder)
    {
        // An empty result, whether no rules exist or the filters exclude them all, shows the empty
        // state with its own Add rule button.
        if (Filtered.Count == 0)
        {
            builder.OpenComponent<EmptyState>(0);
            builder.AddComponentParameter(1, "Title", "No rules match");
            builder.AddComponentParameter(2, "Description",
                "NetMon ships with a built-in rule set. Add a rule to cover something specific to your network.");
            builder.AddAttribute(3, "Actions", (RenderFragment)(actions => AddRuleButton(actions, 4, "nm-btn nm-btn-primary")));
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "nm-table-wrap");
        builder.OpenElement(7, "table");
        builder.AddAttribute(8, "class", "nm-table");
        builder.AddMarkupContent(9,
            "<thead><tr><th>Rule</th><th>Scope</th><th>Condition</th><th>Severity</th>"
            + "<th class=\"nm-right\">Priority</th><th class=\"nm-right\">Triggered</th>"
            + "<th class=\"nm-right\">Last fired</th><th></th></tr></thead>");
        builder.OpenElement(10, "tbody");
        // Each iteration has its own rule variable, so the buttons' handlers act on the row they
        // were drawn for.
        foreach (AlertRule rule in Filtered)
        {
            builder.OpenElement(11, "tr");
            // A null class leaves the attribute off, so only disabled rules are dimmed.
            builder.AddAttribute(12, "class", rule.IsEnabled ? null : "nm-faint");

            builder.OpenElement(13, "td");
            builder.AddAttribute(14, "class", "nm-truncate");
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "class", "nm-btn nm-btn-ghost nm-btn-sm nm-bold");
            // Clicking the name opens the editor the same way as the row's Edit button.
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEdit(rule)));
            builder.AddContent(19, rule.Name);
            builder.CloseElement();
            if (rule.IsBuiltIn)
            {
                builder.AddMarkupContent(20, "<span class=\"nm-chip\" title=\"Shipped with NetMon\">Built in</span>");
            }
            if (!rule.IsEnabled)
            {
                builder.AddMarkupContent(21, "<span class=\"nm-chip\">Disabled</span>");
            }
            if (!string.IsNullOrWhiteSpace(rule.Description))
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "nm-small nm-muted nm-truncate");
                builder.AddContent(24, rule.Description);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(25, "td");
            builder.AddAttribute(26, "class", "nm-nowrap");
            builder.AddContent(27, ScopeLabel(rule));
            builder.CloseElement();

            builder.OpenElement(28, "td");
            builder.AddAttribute(29, "class", "nm-truncate");
            builder.AddAttribute(30, "title", ConditionSummary(rule));
            builder.AddContent(31, ConditionSummary(rule));
            builder.CloseElement();

            builder.OpenElement(32, "td");
            builder.OpenComponent<SeverityBadge>(33);
            builder.AddComponentParameter(34, "Severity", rule.Severity);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(35, "td");
            builder.AddAttribute(36, "class", "nm-right nm-num");
            builder.AddContent(37, Invariant(rule.Priority));
            builder.CloseElement();

            builder.OpenElement(38, "td");
            builder.AddAttribute(39, "class", "nm-right nm-num");
            builder.AddContent(40, Invariant(rule.TriggerCount));
            builder.CloseElement();

            builder.OpenElement(41, "td");
            builder.AddAttribute(42, "class", "nm-right nm-nowrap nm-small nm-muted");
            // The tooltip shows the exact time and the cell shows the relative time; both come
            // from Formatting using the same LastTriggeredUtc.
            builder.AddAttribute(43, "title", Formatting.FormatUtc(rule.LastTriggeredUtc));
            builder.AddContent(44, Formatting.FormatRelative(rule.LastTriggeredUtc));
            builder.CloseElement();

            builder.OpenElement(45, "td");
            builder.AddAttribute(46, "class", "nm-right nm-nowrap");
            builder.OpenElement(47, "span");
            builder.AddAttribute(48, "class", "nm-btn-group");
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "type", "button");
            builder.AddAttribute(51, "class", "nm-btn nm-btn-sm");
            // Toggle works on the stored rule, not through the editor, so it leaves an open dialog
            // and its edits alone.
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAsync(rule)));
            builder.AddContent(53, rule.IsEnabled ? "Disable" : "Enable");
            builder.CloseElement();
            builder.OpenElement(54, "button");
            builder.AddAttribute(55, "type", "button");
            builder.AddAttribute(56, "class", "nm-btn nm-btn-sm");
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEdit(rule)));
            builder.AddContent(58, "Edit");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The body of the editor dialog.</summary>
    private void RenderEditor(RenderTreeBuilder builder)
    {
        // Shows the last validation or save error above the form until the next save attempt or
        // the next opening of the editor.
        if (_editorError != null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "nm-alert danger");
            builder.AddAttribute(2, "role", "alert");
            builder.AddContent(3, _editorError);
            builder.CloseElement();
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "nm-form-grid");
        TextField(builder, 6, "rule-name", "Name", null, "WAN latency above 150 ms",
            _editor.Name, value => _editor.Name = value);
        EnumSelect(builder, 7, "rule-severity", "Severity", _editor.Severity,
            value => _editor.Severity = value, severity => Formatting.SeverityLabel(severity));
        builder.CloseElement();

        TextField(builder, 8, "rule-description", "Description", null,
            "What this rule is for, so the next operator understands it",
            _editor.Description, value => _editor.Description = value);

        builder.AddMarkupContent(9, "<h3>What it watches</h3>");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "nm-form-grid");
        // Condition and scope use handler-based selects, and the hint under the condition select
        // explains the current choice.
        ChoiceSelect(builder, 12, "rule-condition", "Condition", _editor.ConditionType,
            OnConditionChanged, ConditionTitle, ConditionHelp(_editor.ConditionType));
        ChoiceSelect(builder, 13, "rule-scope", "Applies to", _editor.Scope, OnScopeChanged, ScopeTitle);
        builder.CloseElement();

        // Only the picker for the current scope renders; Global has none. Values picked under
        // another scope stay in their fields until ApplyEditorFields clears them from the entity
        // on save.
        switch (_editor.Scope)
        {
            case AlertRuleScope.Device:
            case AlertRuleScope.Interface:
                IdSelect(builder, 14, "rule-device", "Device", _deviceId, value => _deviceId = value,
                    "Choose a device", _devices.Select(d => (d.Id, d.Name)));
                break;
            case AlertRuleScope.DeviceCategory:
                EnumSelect(builder, 15, "rule-category", "Category", _category,
                    value => _category = value, value => value.ToString());
                break;
            case AlertRuleScope.Vendor:
                EnumSelect(builder, 16, "rule-vendor", "Vendor", _vendor,
                    value => _vendor = value, value => value.ToString());
                break;
            case AlertRuleScope.Tag:
                // Built inline in a region because the input binds to _editor.Tag and needs a
                // datalist. Its numbers start at 10, after OpenField's 0 to 9.
                builder.OpenRegion(17);
                OpenField(builder, "rule-tag", "Tag", null);
                builder.OpenElement(10, "input");
                builder.AddAttribute(11, "id", "rule-tag");
                builder.AddAttribute(12, "class", "nm-input");
                builder.AddAttribute(13, "placeholder", "wan");
                // The list attribute links the input to the datalist below, so known tags are
                // suggested while any other text is still accepted.
                builder.AddAttribute(14, "list", "netmon-rule-tags");
                builder.AddAttribute(15, "value", BindConverter.FormatValue(_editor.Tag));
                builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, value => _editor.Tag = value, _editor.Tag));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.OpenElement(17, "datalist");
                builder.AddAttribute(18, "id", "netmon-rule-tags");
                foreach (string tag in _tags)
                {
                    builder.OpenElement(19, "option");
                    builder.AddAttribute(20, "value", tag);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseRegion();
                break;
            case AlertRuleScope.Template:
                IdSelect(builder, 18, "rule-template", "Template", _templateId, value => _templateId = value,
                    "Choose a template", _templates.Select(t => (t.Id, t.Name)));
                break;
        }

        // Interface pattern and uplink filter appear for Interface scope, or for metric conditions
        // whose metric kind name starts with "If". They bind straight to _editor and are not
        // cleared on save.
        if (UsesInterfaceFilter)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "nm-form-grid");
            TextField(builder, 21, "rule-interface-pattern", "Interface name pattern", "(optional)", "Gi1/0/*",
                _editor.InterfaceNamePattern, value => _editor.InterfaceNamePattern = value);
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "nm-field");
            CheckField(builder, 24, "nm-check nm-mt", _editor.UplinksOnly,
                value => _editor.UplinksOnly = value, "Uplink interfaces only");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Metric kind and key appear for every condition in UsesMetric, including NoData, which
        // has no threshold.
        if (UsesMetric)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "nm-form-grid");
            EnumSelect(builder, 27, "rule-metric", "Metric", _editor.MetricKind,
                value => _editor.MetricKind = value, value => value.ToString());
            TextField(builder, 28, "rule-metric-key", "Metric key", "(for keyed metrics such as a custom OID)", null,
                _editor.MetricKey, value => _editor.MetricKey = value);
            builder.CloseElement();
        }

        // The operator, threshold and clear threshold inputs appear only for threshold-style
        // conditions, matching what ApplyEditorFields keeps.
        if (UsesThreshold)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "nm-form-grid");
            EnumSelect(builder, 31, "rule-operator", "Operator", _editor.Operator,
                value => _editor.Operator = value, OperatorTitle);
            DecimalField(builder, 32, "rule-threshold", "Threshold", null, _threshold, value => _threshold = value);
            builder.CloseElement();

            // The upper bound appears only for range operators, the same condition
            // ApplyEditorFields uses to keep SecondaryThreshold.
            if (_editor.Operator is ComparisonOperator.Between or ComparisonOperator.NotBetween)
            {
                DecimalField(builder, 33, "rule-threshold-2", "Upper bound", null,
                    _secondaryThreshold, value => _secondaryThreshold = value);
            }

            // A blank clear threshold binds as null and is saved as null.
            DecimalField(builder, 34, "rule-clear", "Clear threshold", "(hysteresis, blank to clear at the trigger value)",
                _clearThreshold, value => _clearThreshold = value,
                "A separate clearing value stops a metric hovering on the threshold from raising and resolving the same alert repeatedly.");
        }

        // A log-pattern rule gets the pattern input, which SaveAsync requires, and a severity
        // select whose empty option means any severity.
        if (_editor.ConditionType == AlertConditionType.LogPattern)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "nm-form-grid");
            TextField(builder, 37, "rule-pattern", "Pattern", null, "%LINK-3-UPDOWN",
                _editor.LogPattern, value => _editor.LogPattern = value,
                "Matched against the message text. A regular expression works here too.");

            // Region numbering lets this inline select reuse OpenField's layout, with its control
            // numbered from 10.
            builder.OpenRegion(38);
            OpenField(builder, "rule-log-severity", "Minimum log severity", null);
            builder.OpenElement(10, "select");
            builder.AddAttribute(11, "id", "rule-log-severity");
            builder.AddAttribute(12, "class", "nm-input");
            builder.AddAttribute(13, "value", BindConverter.FormatValue(_minimumLogSeverity));
            builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this,
                value => _minimumLogSeverity = value ?? string.Empty, _minimumLogSeverity));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(15, "option");
            builder.AddAttribute(16, "value");
            builder.AddContent(17, "Any severity");
            builder.CloseElement();
            foreach (SyslogSeverity severity in Enum.GetValues<SyslogSeverity>())
            {
                builder.OpenElement(18, "option");
                builder.AddAttribute(19, "value", severity.ToString());
                builder.AddContent(20, severity.ToString());
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();

            builder.CloseElement();
        }

        // A blank trap OID is allowed; ConditionSummary then shows "Any trap".
        if (_editor.ConditionType == AlertConditionType.TrapReceived)
        {
            TextField(builder, 39, "rule-trap", "Trap OID", null, "1.3.6.1.6.3.1.1.5.3",
                _editor.TrapOid, value => _editor.TrapOid = value,
                "Leave blank to match any trap from the devices in scope.", "nm-input nm-num");
        }

        // The no-data delay is offered only for NoData rules, with browser limits of 30 to 86400
        // seconds.
        if (_editor.ConditionType == AlertConditionType.NoData)
        {
            NumberField(builder, 40, "rule-nodata", "Raise after no data for", "(seconds)", 30, 86400,
                _editor.NoDataAfterSeconds, value => _editor.NoDataAfterSeconds = value);
        }

        // Breach count, sustain time, clear delay and priority apply to every condition, so they
        // render whatever condition is chosen.
        builder.AddMarkupContent(41, "<h3>How it behaves</h3>");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "nm-form-grid");
        NumberField(builder, 44, "rule-breaches", "Consecutive breaches before raising", null, 1, 100,
            _editor.ConsecutiveBreaches, value => _editor.ConsecutiveBreaches = value);
        NumberField(builder, 45, "rule-sustained", "Sustained for", "(seconds, 0 to ignore)", 0, 86400,
            _editor.SustainedForSeconds, value => _editor.SustainedForSeconds = value);
        builder.CloseElement();

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "nm-form-grid");
        NumberField(builder, 48, "rule-clear-after", "Clear after", "(seconds below the clear threshold)", 0, 86400,
            _editor.ClearAfterSeconds, value => _editor.ClearAfterSeconds = value);
        // Priority also sets the table order, where the lowest value lists first.
        NumberField(builder, 49, "rule-priority", "Priority", "(lower wins when rules overlap)", 1, 1000,
            _editor.Priority, value => _editor.Priority = value);
        builder.CloseElement();

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "nm-field");
        CheckField(builder, 52, "nm-check", _editor.AutoResolve,
            value => _editor.AutoResolve = value, "Resolve automatically when the condition clears");
        CheckField(builder, 53, "nm-check", _editor.IsEnabled,
            value => _editor.IsEnabled = value, "Rule is enabled");
        builder.CloseElement();

        builder.AddMarkupContent(54, "<h3>Flap damping</h3>");
        CheckField(builder, 55, "nm-check", _editor.FlapDampingEnabled,
            value => _editor.FlapDampingEnabled = value, "Suppress this rule while the condition is flapping");
        // Flap settings show only while damping is on. Hidden values are still saved as they
        // stand, because ApplyEditorFields does not clear them.
        if (_editor.FlapDampingEnabled)
        {
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "nm-form-grid");
            NumberField(builder, 58, "rule-flap-window", "Window", "(seconds)", 60, 86400,
                _editor.FlapWindowSeconds, value => _editor.FlapWindowSeconds = value);
            NumberField(builder, 59, "rule-flap-max", "Transitions before damping", null, 2, 100,
                _editor.FlapMaxTransitions, value => _editor.FlapMaxTransitions = value);
            builder.CloseElement();
            NumberField(builder, 60, "rule-flap-suppress", "Suppress for", "(seconds)", 60, 86400,
                _editor.FlapSuppressSeconds, value => _editor.FlapSuppressSeconds = value);
        }

        builder.AddMarkupContent(61, "<h3>Active hours</h3>");
        CheckField(builder, 62, "nm-check", _editor.RestrictToActiveHours,
            value => _editor.RestrictToActiveHours = value, "Only apply this rule during set hours");
        // The times and days show only while the restriction is on. On save, the times are dropped
        // when it is off, but the days mask is kept.
        if (_editor.RestrictToActiveHours)
        {
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "nm-form-grid");
            TimeField(builder, 65, "rule-active-from", "From", _activeFrom, value => _activeFrom = value);
            TimeField(builder, 66, "rule-active-to", "To", _activeTo, value => _activeTo = value);
            builder.CloseElement();

            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "nm-field");
            builder.AddMarkupContent(69, "<label class=\"nm-label\">Days</label>");
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "nm-row");
            foreach (DayOption day in Days)
            {
                builder.OpenElement(72, "label");
                builder.AddAttribute(73, "class", "nm-check nm-nowrap");
                builder.OpenElement(74, "input");
                builder.AddAttribute(75, "type", "checkbox");
                builder.AddAttribute(76, "checked", IsDaySelected(day.Bit));
                // Each checkbox sets or clears only its own bit in ActiveDaysMask through
                // ToggleDay.
                builder.AddAttribute(77, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => ToggleDay(day.Bit, (bool?)e.Value ?? false)));
                builder.CloseElement();
                builder.AddContent(78, " ");
                builder.OpenElement(79, "span");
                builder.AddContent(80, day.Title);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(81, "<h3>Notification</h3>");
        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "nm-field");
        builder.AddMarkupContent(84, "<label class=\"nm-label\">Send through</label>");
        // With no notification rules configured, a hint replaces the checkboxes, and an empty
        // selection is saved as null.
        if (_notificationRules.Count == 0)
        {
            builder.AddMarkupContent(85,
                "<p class=\"nm-hint\">No notification rules are configured yet. Alerts will still be raised and shown "
                + "here; add a rule under Settings to have them delivered.</p>");
        }
        else
        {
            foreach (NotificationRule notification in _notificationRules)
            {
                builder.OpenElement(86, "label");
                builder.AddAttribute(87, "class", "nm-check");
                builder.OpenElement(88, "input");
                builder.AddAttribute(89, "type", "checkbox");
                // The checked state comes from _selectedNotifications, which ResetEditorFields
                // filled from the rule's stored ids.
                builder.AddAttribute(90, "checked", _selectedNotifications.Contains(notification.Id));
                builder.AddAttribute(91, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => ToggleNotification(notification.Id, (bool?)e.Value ?? false)));
                builder.CloseElement();
                builder.AddContent(92, " ");
                builder.OpenElement(93, "span");
                builder.AddContent(94, notification.Name);
                builder.AddContent(95, " ");
                builder.OpenElement(96, "span");
                builder.AddAttribute(97, "class", "nm-muted nm-small");
                builder.AddContent(98, "(");
                builder.AddContent(99, notification.Channel);
                builder.AddContent(100, ")");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "nm-form-grid");
        NumberField(builder, 103, "rule-renotify", "Re-notify every", "(seconds, 0 for once only)", 0, 86400,
            _editor.RenotifyIntervalSeconds, value => _editor.RenotifyIntervalSeconds = value);
        NumberField(builder, 104, "rule-escalate", "Escalate after", "(seconds, 0 to never)", 0, 86400,
            _editor.EscalateAfterSeconds, value => _editor.EscalateAfterSeconds = value);
        builder.CloseElement();

        // The escalation target appears only when a delay above zero is set, the same condition
        // ApplyEditorFields uses when saving it.
        if (_editor.EscalateAfterSeconds > 0)
        {
            EnumSelect(builder, 105, "rule-escalation-severity", "Escalate to", _escalationSeverity,
                value => _escalationSeverity = value, severity => Formatting.SeverityLabel(severity));
        }

        // The textarea binds on change straight to _editor.MessageTemplate. A blank value binds as
        // whatever the string binder gives, with nothing applied in ApplyEditorFields.
        builder.OpenRegion(106);
        OpenField(builder, "rule-message", "Message template", "(optional)");
        builder.OpenElement(10, "textarea");
        builder.AddAttribute(11, "id", "rule-message");
        builder.AddAttribute(12, "class", "nm-textarea");
        builder.AddAttribute(13, "rows", "2");
        builder.AddAttribute(14, "placeholder", "{device} {metric} is {value}, above {threshold}");
        builder.AddAttribute(15, "value", BindConverter.FormatValue(_editor.MessageTemplate));
        builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this,
            value => _editor.MessageTemplate = value, _editor.MessageTemplate));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();

        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "nm-modal-foot");
        // Delete is offered only for stored rules that are not built in. New rules and built-in
        // rules show only Cancel and Save.
        if (_editor.Id != 0 && !_editor.IsBuiltIn)
        {
            builder.OpenElement(109, "button");
            builder.AddAttribute(110, "type", "button");
            builder.AddAttribute(111, "class", "nm-btn nm-btn-danger");
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _confirmDelete = true;
            }));
            builder.AddContent(113, "Delete");
            builder.CloseElement();
        }
        builder.AddMarkupContent(114, "<span class=\"nm-spacer\"></span>");
        builder.OpenElement(115, "button");
        builder.AddAttribute(116, "type", "button");
        builder.AddAttribute(117, "class", "nm-btn");
        builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditor));
        builder.AddContent(119, "Cancel");
        builder.CloseElement();
        builder.OpenElement(120, "button");
        builder.AddAttribute(121, "type", "button");
        builder.AddAttribute(122, "class", "nm-btn nm-btn-primary");
        builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // Disabled while a save is in progress, so the same rule cannot be submitted twice at
        // once.
        builder.AddAttribute(124, "disabled", _saving);
        builder.AddContent(125, _saving ? "Saving" : "Save rule");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Wrapped in a region so the same button can sit at sequence 8 in the page head and at 4 in
    /// the empty state without its inner numbers clashing.
    /// </summary>
    private void AddRuleButton(RenderTreeBuilder builder, int sequence, string cssClass)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreate));
        builder.AddContent(4, "Add rule");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>Opens an <c>nm-field</c> block with its label; the caller adds the control and closes it.</summary>
    private static void OpenField(RenderTreeBuilder builder, string id, string label, string? hint)
    {
        // Uses sequence numbers 0 to 9 and leaves the div open, so callers call it inside their
        // own region, number their control from 10, and close the div themselves.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nm-field");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "nm-label");
        builder.AddAttribute(4, "for", id);
        builder.AddContent(5, label);
        if (hint is not null)
        {
            builder.AddContent(6, " ");
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "nm-muted");
            builder.AddContent(9, hint);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders nothing for null text. Otherwise it uses sequence, sequence+1 and sequence+2, so
    /// callers pass a number with two free numbers after it.
    /// </summary>
    private static void Hint(RenderTreeBuilder builder, int sequence, string? text)
    {
        if (text is null)
        {
            return;
        }
        builder.OpenElement(sequence, "p");
        builder.AddAttribute(sequence + 1, "class", "nm-hint");
        builder.AddContent(sequence + 2, text);
        builder.CloseElement();
    }

    /// <summary>
    /// OpenField, the input and an optional note sit in one region, so every call can use the same
    /// inner numbers. The binder passes the typed text to setter on change, and
    /// SetUpdatesAttributeName tells the renderer which attribute that event updates.
    /// </summary>
    private void TextField(RenderTreeBuilder builder, int sequence, string id, string label, string? hint,
        string? placeholder, string? value, Action<string?> setter, string? note = null, string inputClass = "nm-input")
    {
        builder.OpenRegion(sequence);
        OpenField(builder, id, label, hint);
        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "id", id);
        builder.AddAttribute(12, "class", inputClass);
        builder.AddAttribute(13, "placeholder", placeholder);
        builder.AddAttribute(14, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        Hint(builder, 16, note);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// min and max are sent only as input attributes for the browser. The value reaches setter
    /// through an invariant-culture binder, so typing 300 sets 300 whatever the server's culture.
    /// </summary>
    private void NumberField(RenderTreeBuilder builder, int sequence, string id, string label, string? hint,
        int min, int max, int value, Action<int> setter)
    {
        builder.OpenRegion(sequence);
        OpenField(builder, id, label, hint);
        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "id", id);
        builder.AddAttribute(12, "class", "nm-input");
        builder.AddAttribute(13, "type", "number");
        builder.AddAttribute(14, "min", Invariant(min));
        builder.AddAttribute(15, "max", Invariant(max));
        builder.AddAttribute(16, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        builder.AddAttribute(17, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// step "any" lets the browser accept fractions. The invariant binder parses "0.5" as 0.5 in
    /// any server culture, and an empty box binds as null.
    /// </summary>
    private void DecimalField(RenderTreeBuilder builder, int sequence, string id, string label, string? hint,
        double? value, Action<double?> setter, string? note = null)
    {
        builder.OpenRegion(sequence);
        OpenField(builder, id, label, hint);
        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "id", id);
        builder.AddAttribute(12, "class", "nm-input");
        builder.AddAttribute(13, "type", "number");
        builder.AddAttribute(14, "step", "any");
        builder.AddAttribute(15, "value", BindConverter.FormatValue(value, CultureInfo.InvariantCulture));
        builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        Hint(builder, 17, note);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Formats and parses as "HH:mm:ss", so 08:30 shows as "08:30:00"; clearing the input binds as
    /// null.
    /// </summary>
    private void TimeField(RenderTreeBuilder builder, int sequence, string id, string label,
        TimeOnly? value, Action<TimeOnly?> setter)
    {
        builder.OpenRegion(sequence);
        OpenField(builder, id, label, null);
        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "id", id);
        builder.AddAttribute(12, "class", "nm-input");
        builder.AddAttribute(13, "type", "time");
        builder.AddAttribute(14, "value", BindConverter.FormatValue(value, "HH:mm:ss", CultureInfo.InvariantCulture));
        builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, "HH:mm:ss", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Binds the checkbox's checked attribute rather than value, as SetUpdatesAttributeName states,
    /// so setter receives the new bool on each change.
    /// </summary>
    private void CheckField(RenderTreeBuilder builder, int sequence, string cssClass, bool value,
        Action<bool> setter, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", cssClass);
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "checkbox");
        builder.AddAttribute(4, "checked", BindConverter.FormatValue(value));
        builder.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(6, " ");
        builder.OpenElement(7, "span");
        builder.AddContent(8, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>A select bound to an enum value, one option per member.</summary>
    private void EnumSelect<TEnum>(RenderTreeBuilder builder, int sequence, string id, string label,
        TEnum value, Action<TEnum> setter, Func<TEnum, string> title) where TEnum : struct, Enum
    {
        // Options carry member names, which the binder parses back into TEnum on change; title
        // supplies the visible text.
        builder.OpenRegion(sequence);
        OpenField(builder, id, label, null);
        builder.OpenElement(10, "select");
        builder.AddAttribute(11, "id", id);
        builder.AddAttribute(12, "class", "nm-input");
        builder.AddAttribute(13, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
        EnumOptions(builder, 15, title);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>A select over an enum that reports changes through a handler instead of a binding.</summary>
    private void ChoiceSelect<TEnum>(RenderTreeBuilder builder, int sequence, string id, string label,
        TEnum value, Action<ChangeEventArgs> onChange, Func<TEnum, string> title, string? help = null)
        where TEnum : struct, Enum
    {
        // The select's value is the member name, so the matching option shows as selected. The
        // change goes to onChange, which parses it itself, unlike EnumSelect's binder.
        builder.OpenRegion(sequence);
        OpenField(builder, id, label, null);
        builder.OpenElement(10, "select");
        builder.AddAttribute(11, "id", id);
        builder.AddAttribute(12, "class", "nm-input");
        builder.AddAttribute(13, "value", value.ToString());
        builder.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, onChange));
        EnumOptions(builder, 15, title);
        builder.CloseElement();
        Hint(builder, 16, help);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// One option per member, in Enum.GetValues order, with the member name as value and
    /// title(member) as text. The region keeps option numbering apart from the caller's select.
    /// </summary>
    private static void EnumOptions<TEnum>(RenderTreeBuilder builder, int sequence, Func<TEnum, string> title)
        where TEnum : struct, Enum
    {
        builder.OpenRegion(sequence);
        foreach (TEnum option in Enum.GetValues<TEnum>())
        {
            builder.OpenElement(0, "option");
            builder.AddAttribute(1, "value", option.ToString());
            builder.AddContent(2, title(option));
            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    /// <summary>A select over entity ids with a "choose" option worth zero.</summary>
    private void IdSelect(RenderTreeBuilder builder, int sequence, string id, string label, int value,
        Action<int> setter, string prompt, IEnumerable<(int Id, string Name)> options)
    {
        // The prompt option has value 0, the "nothing chosen" value that SaveAsync's device check
        // and ApplyEditorFields both look for. The other options use invariant ids, which the
        // binder parses back into an int.
        builder.OpenRegion(sequence);
        OpenField(builder, id, label, null);
        builder.OpenElement(10, "select");
        builder.AddAttribute(11, "id", id);
        builder.AddAttribute(12, "class", "nm-input");
        builder.AddAttribute(13, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(15, "option");
        builder.AddAttribute(16, "value", "0");
        builder.AddContent(17, prompt);
        builder.CloseElement();
        foreach ((int optionId, string name) in options)
        {
            builder.OpenElement(18, "option");
            builder.AddAttribute(19, "value", Invariant(optionId));
            builder.AddContent(20, name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Bit is the day's flag in ActiveDaysMask, and Title is the checkbox text.
    /// </summary>
    private sealed record DayOption(int Bit, string Title);

    /// <summary>Runs the page interactively on the server.</summary>
    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Gives the nested attribute applied to the class at the top, so the page runs in
        /// interactive server mode.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
