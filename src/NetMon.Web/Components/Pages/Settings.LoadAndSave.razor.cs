/*
 * Settings page logic that loads each tab's data on first view and saves or deletes settings,
 * device credentials, notification rules, log profiles and device templates. Each data call runs
 * through the page's LoadAsync, InScopeAsync or ActAsync helpers, which hand the callback a
 * service provider and a cancellation token. Setting edits are held in the shared _edits
 * dictionary until SaveSettingsAsync stores them together. Rules and profiles are edited as copies
 * in a dialog, and after each successful write the list is read back from the store. The shared
 * _busy flag is set for the length of every write and cleared in a finally block.
 */
using System.Net;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Web.Components.Pages;

public partial class Settings : NetMonPage, IDisposable
{
    // The settings are split over tabs, and each tab loads the first time it is opened.
    private async Task LoadTabAsync(Tab tab)
    {
        // An empty list doubles as the "not loaded yet" marker, so a tab whose store really is
        // empty is queried again each time it is opened.
        switch (tab)
        {
            case Tab.System:
                // The null argument is passed as the repository's filter; the same call is used
                // again after saving.
                if (_settings.Count == 0)
                {
                    // Assigning inside the callback replaces the whole list, so the markup never
                    // sees a partly filled collection.
                    await LoadAsync(async (services, ct) =>
                        _settings = await services.GetRequiredService<ISettingRepository>().ListAsync(null, ct));
                }
                break;

            // The true argument is the same one ReloadCredentialsAsync passes, so the first load
            // and later reloads return the same set.
            case Tab.Credentials:
                if (_credentials.Count == 0)
                    await LoadAsync(async (services, ct) =>
                        _credentials = await services.GetRequiredService<ICredentialService>().ListAsync(true, ct));
                break;

            case Tab.Notifications:
                // Rules are shown sorted by name ignoring case, matching ReloadNotificationsAsync.
                if (_notifications.Count == 0)
                    await LoadAsync(async (services, ct) => _notifications = (await services
                            .GetRequiredService<IRepository<NotificationRule>>().ListAsync(ct))
                        .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToArray());
                break;

            case Tab.LogProfiles:
                // Only the profile list decides whether to load, so instances and time zones are
                // fetched again together with the profiles whenever the profile list is empty.
                if (_profiles.Count == 0)
                    await LoadAsync(async (services, ct) =>
                    {
                        // The profiles are read and sorted first; the instances and time zones
                        // that the profile dialog offers follow in the same scope.
                        IReadOnlyList<MonitorLogProfile> profiles = await services
                            .GetRequiredService<IRepository<MonitorLogProfile>>().ListAsync(ct);
                        _profiles = profiles.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToArray();

                        // The monitoring instances a profile can be assigned.
                        IReadOnlyList<MonitoringInstance> instances = await services
                            .GetRequiredService<IMonitoringInstanceService>().ListAsync(true, ct);
                        // Instances are ordered by SortOrder first and then by name ignoring case,
                        // so equal sort orders still list alphabetically.
                        _logProfileInstances = instances
                            .OrderBy(i => i.SortOrder).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                            .ToArray();
                        // Time zones come from the host operating system, so the offered IDs
                        // depend on where the server runs.
                        _timeZones = TimeZoneInfo.GetSystemTimeZones();
                    });
                break;

            // Templates and MIB modules load together because the template list is the only check;
            // an empty template store also reloads the MIBs.
            case Tab.Templates:
                if (_templates.Count == 0)
                    await LoadAsync(async (services, ct) =>
                    {
                        IReadOnlyList<DeviceTemplate> templates =
                            await services.GetRequiredService<IRepository<DeviceTemplate>>().ListAsync(ct);
                        // Vendor is sorted with its default comparison, while names within a
                        // vendor ignore case.
                        _templates = templates.OrderBy(t => t.Vendor).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                            .ToArray();

                        // MIB modules are sorted by name ignoring case, like the other lists on
                        // this page.
                        IReadOnlyList<MibModule> mibs = await services.GetRequiredService<IRepository<MibModule>>().ListAsync(ct);
                        _mibs = mibs.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToArray();
                    });
                break;

            case Tab.Capture:
                // A null detection result means detection has not run yet, so it runs once per
                // page instance unless it leaves the field null.
                if (_wireshark is null)
                    await DetectWiresharkAsync();
                break;

            case Tab.Account:
                // The rules only depend on the hasher, so they are described once and kept for the
                // page's lifetime.
                if (_passwordRules.Count == 0)
                    await LoadAsync((services, _) =>
                    {
                        // The work is synchronous; returning Task.CompletedTask lets it use the
                        // same LoadAsync path as the other tabs.
                        _passwordRules = DescribePasswordPolicy(services.GetRequiredService<IPasswordHasher>());
                        return Task.CompletedTask;
                    });
                break;
        }
    }

    // ---- settings ---------------------------------------------------------

    private static string FieldId(string key) => "setting-" + key.Replace('.', '-');

    /// <summary>The value to show for a setting — the pending edit if there is one, else what is stored.</summary>
    private string TextValue(Setting setting) =>
        _edits.TryGetValue(setting.Key, out string? edit) ? edit ?? string.Empty : setting.Value ?? string.Empty;

    /// <summary>
    /// Only a case-insensitive match with "True" counts as on; an empty, missing or any other text
    /// reads as off.
    /// </summary>
    private bool BoolValue(Setting setting) =>
        string.Equals(TextValue(setting), bool.TrueString, StringComparison.OrdinalIgnoreCase);

    /// <summary>A secret that is already set, so it can be shown as set without being shown.</summary>
    private static bool HasSecret(Setting setting) => !string.IsNullOrEmpty(setting.Value);

    /// <summary>
    /// Records an edit. A value that is back to what is stored, or an empty secret that was never
    /// set, is dropped rather than saved — otherwise merely opening the page would produce a batch.
    /// </summary>
    private void SetText(string key, object? value)
    {
        // A null value stays null here and is later compared as an empty string.
        string? text = value?.ToString();
        // The key may not be in the loaded list; then neither check below applies and the edit is
        // always recorded.
        Setting? setting = _settings.FirstOrDefault(s => s.Key == key);

        // Example: a stored value of "30" typed back as "30" removes the pending edit, and a
        // stored null equals an empty box.
        if (setting is not null && !setting.IsSecret
            && string.Equals(setting.Value ?? string.Empty, text ?? string.Empty, StringComparison.Ordinal))
        {
            _edits.Remove(key);
            return;
        }
        // A blank secret box keeps the stored secret, since no edit is recorded for it.
        if (setting is not null && setting.IsSecret && string.IsNullOrEmpty(text))
        {
            _edits.Remove(key);
            return;
        }

        // Anything else replaces an earlier edit for the same key, so each key has at most one
        // pending value.
        _edits[key] = text;
    }

    /// <summary>
    /// The value must be a bool or null; null and false both store "False".
    /// </summary>
    private void SetBool(string key, object? value) =>
        SetText(key, (bool?)value == true ? bool.TrueString : bool.FalseString);

    /// <summary>
    /// Clearing the dictionary is enough because TextValue falls back to the stored value for any
    /// key without an edit.
    /// </summary>
    private void DiscardEdits() => _edits.Clear();

    private async Task SaveSettingsAsync()
    {
        // With nothing pending no scope is created and no toast is shown.
        if (_edits.Count == 0)
            return;

        _busy = true;
        try
        {
            // The snapshot fixes the set of edits before the await, so changes typed during the
            // save do not alter this batch.
            KeyValuePair<string, string?>[] pending = _edits.ToArray();
            // Set inside the callback and read after it returns, to pick the toast text.
            var restartNeeded = false;

            await InScopeAsync(async (services, ct) =>
            {
                ISettingService service = services.GetRequiredService<ISettingService>();

                // Every value has to be validated before any is stored, so a bad one cannot leave
                // the rest half-applied.
                SettingValidationError? invalid = service.Validate(pending);
                // Throwing ends the callback before anything is stored; the catch below shows the
                // message as an error toast.
                if (invalid is not null)
                    throw new InvalidOperationException(invalid.Message);

                // Each key is stored by its own call; if one fails, the earlier keys stay stored
                // and all edits remain pending because _edits is only cleared after the loop.
                foreach ((string key, string? value) in pending)
                {
                    SettingDefinition definition = SettingDefinitions.Get(key);
                    // The fixed reason text is passed with every update this page makes.
                    SettingUpdateResult result = await service.UpdateAsync(key, value, "Configured from Settings", ct);
                    if (result.Failure is not null)
                        throw new InvalidOperationException(result.Failure.Message);

                    // Settings that need no restart, or whose value comes from an environment
                    // override, never raise the restart notice.
                    if (!definition.RequiresRestart || definition.HasEnvironmentOverride)
                        continue;
                    // A changed secret always asks for a restart; other settings ask only when the
                    // new or effective value differs from the default, e.g. default "5" saved as
                    // "5" and effective "5" does not, "10" does.
                    if (definition.IsSecret)
                        restartNeeded = true;
                    else if (!string.Equals(value ?? string.Empty, definition.DefaultValue, StringComparison.Ordinal)
                        || !string.Equals(result.EffectiveValue, definition.DefaultValue, StringComparison.Ordinal))
                        restartNeeded = true;
                }

                // Reading the list back makes TextValue show what was stored once the edits are
                // cleared.
                _settings = await services.GetRequiredService<ISettingRepository>().ListAsync(null, ct);
            });

            _edits.Clear();
            Toast.Success(restartNeeded
                ? "The settings were saved. One or more of them need a service restart before they take effect."
                : "The settings were saved.");
        }
        catch (Exception exception)
        {
            Toast.Error(exception.Message);
        }
        finally
        {
            // Runs on success and failure alike, so the page is never left busy.
            _busy = false;
        }
    }

    // ---- credentials ------------------------------------------------------

    private void OpenCredentialCreate()
    {
        // A fresh form carries Id 0, which SaveCredentialAsync uses to tell a create from an
        // update.
        _credential = new CredentialForm();
        _credentialError = null;
        _credentialOpen = true;
    }

    private void OpenCredentialEdit(DeviceCredential credential)
    {
        // The dialog edits a form built from the credential, not the listed credential itself.
        _credential = CredentialForm.From(credential);
        _credentialError = null;
        _credentialOpen = true;
    }

    private async Task SaveCredentialAsync()
    {
        _credentialError = null;
        // Name validation happens before _busy is set, so an empty name never reaches the service.
        if (string.IsNullOrWhiteSpace(_credential.Name))
        {
            _credentialError = "Give the profile a name.";
            return;
        }

        _busy = true;
        try
        {
            // The input and id are taken before the await so the callback works on fixed values.
            bool isNew = _credential.Id == 0;
            CredentialInput input = _credential.ToInput();
            int id = _credential.Id;

            Result<DeviceCredential> result = await InScopeAsync(async (services, ct) =>
            {
                ICredentialService service = services.GetRequiredService<ICredentialService>();
                // Creates and updates both return a Result carrying the saved credential's name
                // for the toast.
                return isNew ? await service.CreateAsync(input, ct) : await service.UpdateAsync(id, input, ct);
            });

            // A failed Result keeps the dialog open and shows the service's message in it.
            if (result.IsFailure)
            {
                _credentialError = result.Error;
                return;
            }

            Toast.Success(isNew ? result.Value.Name + " was added." : result.Value.Name + " was saved.");
            _credentialOpen = false;
            // The list is reloaded only after a successful save, and the dialog is closed first.
            await ReloadCredentialsAsync();
        }
        catch (Exception exception)
        {
            _credentialError = exception.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task DeleteCredentialAsync()
    {
        // The id is captured so the callback does not read the form field later.
        int id = _credential.Id;
        _busy = true;
        try
        {
            // ActAsync takes the success message and returns a bool; the dialog closes and the
            // list reloads only when it returns true.
            if (await ActAsync(async (services, ct) => await services.GetRequiredService<ICredentialService>().DeleteAsync(id, ct),
                _credential.Name + " was deleted."))
            {
                _credentialOpen = false;
                await ReloadCredentialsAsync();
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Uses the same call and argument as the first Credentials tab load.
    /// </summary>
    private Task ReloadCredentialsAsync() => LoadAsync(async (services, ct) =>
        _credentials = await services.GetRequiredService<ICredentialService>().ListAsync(true, ct));

    private void OpenCredentialTest(DeviceCredential credential)
    {
        // The id and name of the credential under test are kept so the dialog can run and label
        // the test later.
        _testCredentialId = credential.Id;
        _testCredentialName = credential.Name;
        // Clearing the outcome hides the result of a previous test.
        _testOutcome = null;
        _credentialTestOpen = true;
    }

    private async Task RunCredentialTestAsync()
    {
        _testOutcome = null;
        // Trimming is normally the form component's job on commit; this string is bound directly, so it
        // is checked (and sent) as typed otherwise and a trailing space turns into an invalid address.
        string address = _testAddress?.Trim() ?? string.Empty;
        // The check runs before _busy is set, so an invalid address shows its message without
        // calling the service.
        if (!IPAddress.TryParse(address, out _))
        {
            _testSucceeded = false;
            _testOutcome = "Type a valid IP address.";
            return;
        }

        _busy = true;
        try
        {
            // The id is copied so the callback does not read the field after the await.
            int id = _testCredentialId;
            Result<string> result = await InScopeAsync((services, ct) =>
                services.GetRequiredService<ICredentialService>().TestAsync(id, address, ct));

            // On success the service's returned text is shown; on failure its error, both in the
            // same outcome field.
            _testSucceeded = result.IsSuccess;
            _testOutcome = result.IsSuccess ? result.Value : result.Error;
        }
        catch (Exception exception)
        {
            _testSucceeded = false;
            _testOutcome = exception.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    // ---- notifications ----------------------------------------------------

    private void OpenNotificationCreate()
    {
        // TriggerMask 1 sets bit 0, i.e. the trigger whose numeric value is 0, because
        // ToggleTrigger uses 1 << trigger.
        _notification = new NotificationRule
        {
            IsEnabled = true,
            Channel = NotificationChannel.Email,
            TriggerMask = 1,
            MinimumSeverity = AlertSeverity.Warning,
            QuietHoursOverrideOnCritical = true
        };
        // -1 stands for no device category and is mapped back to null on save.
        _notificationCategory = -1;
        _notificationError = null;
        _notificationOpen = true;
    }

    private void OpenNotificationEdit(NotificationRule rule)
    {
        // The dialog edits a copy, so a cancel or a failed save leaves the listed rule alone.
        _notification = Clone(rule);
        // A null category maps to -1; any other is stored as its numeric value.
        _notificationCategory = rule.DeviceCategory is null ? -1 : (int)rule.DeviceCategory;
        _notificationError = null;
        _notificationOpen = true;
    }

    /// <summary>A copy of the rule so cancelling the dialog leaves the row alone.</summary>
    private static NotificationRule Clone(NotificationRule source) => new()
    {
        Id = source.Id,
        Name = source.Name,
        Description = source.Description,
        Channel = source.Channel,
        IsEnabled = source.IsEnabled,
        TriggerMask = source.TriggerMask,
        MinimumSeverity = source.MinimumSeverity,
        QuietHoursOverrideOnCritical = source.QuietHoursOverrideOnCritical,
        DeviceIds = source.DeviceIds,
        Tags = source.Tags,
        DeviceCategory = source.DeviceCategory,
        Sites = source.Sites,
        EmailTo = source.EmailTo,
        EmailCc = source.EmailCc,
        SubjectTemplate = source.SubjectTemplate,
        WebhookUrl = source.WebhookUrl,
        HttpMethod = source.HttpMethod,
        HeadersJson = source.HeadersJson,
        BodyTemplate = source.BodyTemplate,
        AllowUntrustedCertificate = source.AllowUntrustedCertificate,
        SmsProvider = source.SmsProvider,
        SmsTo = source.SmsTo,
        ThrottleSeconds = source.ThrottleSeconds,
        MaxPerHour = source.MaxPerHour,
        RespectQuietHours = source.RespectQuietHours,
        QuietHoursStart = source.QuietHoursStart,
        QuietHoursEnd = source.QuietHoursEnd,
        LastSentUtc = source.LastSentUtc,
        SentCount = source.SentCount,
        FailureCount = source.FailureCount,
        LastError = source.LastError,
        CreatedByUserId = source.CreatedByUserId,
        UpdatedByUserId = source.UpdatedByUserId,
        CreatedUtc = source.CreatedUtc
    };

    private void ToggleTrigger(NotificationTrigger trigger, object? value)
    {
        // Example: a trigger with value 2 gives flag 4, so checking it turns mask 1 into 5 and
        // unchecking turns 5 back into 1.
        int flag = 1 << (int)trigger;
        if ((bool?)value == true)
            _notification.TriggerMask |= flag;
        else
            _notification.TriggerMask &= ~flag;
    }

    private async Task SaveNotificationAsync()
    {
        _notificationError = null;
        if (string.IsNullOrWhiteSpace(_notification.Name))
        {
            _notificationError = "Give the rule a name.";
            return;
        }
        // A mask of 0 means no trigger bit is set.
        if (_notification.TriggerMask == 0)
        {
            _notificationError = "Choose at least one trigger, or the rule can never fire.";
            return;
        }
        // LogOnly needs no destination; any channel not listed is treated as a webhook and
        // needs a URL.
        bool missingDestination = _notification.Channel switch
        {
            NotificationChannel.Email => string.IsNullOrWhiteSpace(_notification.EmailTo),
            NotificationChannel.Sms => string.IsNullOrWhiteSpace(_notification.SmsTo),
            NotificationChannel.LogOnly => false,
            _ => string.IsNullOrWhiteSpace(_notification.WebhookUrl)
        };
        if (missingDestination)
        {
            _notificationError = "Give the rule somewhere to send to.";
            return;
        }

        _busy = true;
        try
        {
            // The category is written onto the rule only after validation passes.
            _notification.DeviceCategory = _notificationCategory == -1 ? null : (DeviceCategory)_notificationCategory;
            bool isNew = _notification.Id == 0;

            await InScopeAsync(async (services, ct) =>
            {
                IRepository<NotificationRule> repository = services.GetRequiredService<IRepository<NotificationRule>>();
                IUnitOfWork unitOfWork = services.GetRequiredService<IUnitOfWork>();
                // Id 0 marks a new rule; only existing rules get UpdatedUtc set.
                if (isNew)
                    await repository.AddAsync(_notification, ct);
                else
                {
                    _notification.UpdatedUtc = DateTime.UtcNow;
                    repository.Update(_notification);
                }
                // Nothing is written until SaveChangesAsync runs after the add or update.
                await unitOfWork.SaveChangesAsync(ct);
                // The dispatcher reloads its rules after the commit, so the saved rule is used
                // without waiting.
                await services.GetRequiredService<INotificationDispatcher>().ReloadRulesAsync(ct);
            });

            Toast.Success(isNew ? _notification.Name + " was added." : _notification.Name + " was saved.");
            _notificationOpen = false;
            // The list is read back, so the table shows the stored rule rather than the dialog's
            // copy.
            await ReloadNotificationsAsync();
        }
        catch (Exception exception)
        {
            _notificationError = exception.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task DeleteNotificationAsync()
    {
        _busy = true;
        try
        {
            // The rule is captured before the await so the callback removes that object.
            NotificationRule rule = _notification;
            await InScopeAsync(async (services, ct) =>
            {
                IRepository<NotificationRule> repository = services.GetRequiredService<IRepository<NotificationRule>>();
                repository.Remove(rule);
                await services.GetRequiredService<IUnitOfWork>().SaveChangesAsync(ct);
                // As with saving, the dispatcher reloads so a deleted rule stops being used.
                await services.GetRequiredService<INotificationDispatcher>().ReloadRulesAsync(ct);
            });
            Toast.Success(rule.Name + " was deleted.");
            _notificationOpen = false;
            await ReloadNotificationsAsync();
        }
        catch (Exception exception)
        {
            // Errors are shown in the dialog, which stays open.
            _notificationError = exception.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task SendTestAsync(NotificationRule rule)
    {
        _busy = true;
        // Clearing first means a failed send leaves no earlier delivery result on screen.
        _testDelivery = null;
        try
        {
            // The rule is sent as passed in, so a test uses the rule as listed, not unsaved dialog
            // edits.
            _testDelivery = await InScopeAsync((services, ct) =>
                services.GetRequiredService<INotificationDispatcher>().SendTestAsync(rule, ct));
        }
        catch (Exception exception)
        {
            Toast.Error(exception.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Same query and ordering as the first Notifications tab load.
    /// </summary>
    private Task ReloadNotificationsAsync() => LoadAsync(async (services, ct) =>
    {
        IReadOnlyList<NotificationRule> rules = await services.GetRequiredService<IRepository<NotificationRule>>().ListAsync(ct);
        _notifications = rules.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    });

    // ---- log profiles -----------------------------------------------------

    private void OpenProfileCreate()
    {
        // A new profile keeps whatever defaults the entity itself sets.
        _profile = new MonitorLogProfile();
        _profileError = null;
        _profileOpen = true;
    }

    private void OpenProfileEdit(MonitorLogProfile profile)
    {
        // Like notification rules, the dialog edits a copy of the profile in the list.
        _profile = Clone(profile);
        _profileError = null;
        _profileOpen = true;
    }

    /// <summary>A copy of the profile so cancelling the dialog leaves the row alone.</summary>
    private static MonitorLogProfile Clone(MonitorLogProfile source) => new()
    {
        Id = source.Id,
        Name = source.Name,
        Description = source.Description,
        IsEnabled = source.IsEnabled,
        InstanceId = source.InstanceId,
        AppliesToAllDevices = source.AppliesToAllDevices,
        DeviceIds = source.DeviceIds,
        Tags = source.Tags,
        Site = source.Site,
        LogFailuresOnly = source.LogFailuresOnly,
        LogEveryProbe = source.LogEveryProbe,
        LogSnmpPolls = source.LogSnmpPolls,
        LogStatusChanges = source.LogStatusChanges,
        LogThresholdBreaches = source.LogThresholdBreaches,
        LogConfigBackups = source.LogConfigBackups,
        LogDiscoveryEvents = source.LogDiscoveryEvents,
        ProbeCount = source.ProbeCount,
        ProbeIntervalSeconds = source.ProbeIntervalSeconds,
        ProbePayloadBytes = source.ProbePayloadBytes,
        ProbeTimeoutMs = source.ProbeTimeoutMs,
        RttWarningMs = source.RttWarningMs,
        JitterWarningMs = source.JitterWarningMs,
        LossWarningPercent = source.LossWarningPercent,
        TtlMinimum = source.TtlMinimum,
        ColumnTimestamp = source.ColumnTimestamp,
        ColumnDevice = source.ColumnDevice,
        ColumnIpAddress = source.ColumnIpAddress,
        ColumnEntryType = source.ColumnEntryType,
        ColumnStatus = source.ColumnStatus,
        ColumnRtt = source.ColumnRtt,
        ColumnJitter = source.ColumnJitter,
        ColumnPacketLoss = source.ColumnPacketLoss,
        ColumnTtl = source.ColumnTtl,
        ColumnMinMaxAvg = source.ColumnMinMaxAvg,
        ColumnSentReceived = source.ColumnSentReceived,
        ColumnMessage = source.ColumnMessage,
        TimestampFormat = source.TimestampFormat,
        TimeZoneId = source.TimeZoneId,
        Delimiter = source.Delimiter,
        WriteToFile = source.WriteToFile,
        FileNameTemplate = source.FileNameTemplate,
        RetentionDays = source.RetentionDays,
        CreatedByUserId = source.CreatedByUserId,
        UpdatedByUserId = source.UpdatedByUserId,
        CreatedUtc = source.CreatedUtc
    };

    /// <summary>
    /// Only the name is checked here; any other rules depend on the store and surface through the
    /// catch.
    /// </summary>
    private async Task SaveProfileAsync()
    {
        _profileError = null;
        if (string.IsNullOrWhiteSpace(_profile.Name))
        {
            _profileError = "Give the profile a name.";
            return;
        }

        _busy = true;
        try
        {
            // Id 0 marks a new profile; only existing ones get UpdatedUtc.
            bool isNew = _profile.Id == 0;
            await InScopeAsync(async (services, ct) =>
            {
                IRepository<MonitorLogProfile> repository = services.GetRequiredService<IRepository<MonitorLogProfile>>();
                if (isNew)
                    await repository.AddAsync(_profile, ct);
                else
                {
                    _profile.UpdatedUtc = DateTime.UtcNow;
                    repository.Update(_profile);
                }
                // Commits the add or update; a failure lands in the catch and keeps the dialog
                // open.
                await services.GetRequiredService<IUnitOfWork>().SaveChangesAsync(ct);
            });

            Toast.Success(isNew ? _profile.Name + " was added." : _profile.Name + " was saved.");
            _profileOpen = false;
            // Only profiles are reloaded; the instance and time zone lists from the first load are
            // kept.
            await ReloadProfilesAsync();
        }
        catch (Exception exception)
        {
            _profileError = exception.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task DeleteProfileAsync()
    {
        _busy = true;
        try
        {
            // The profile is captured before the await so the callback removes that object.
            MonitorLogProfile profile = _profile;
            await InScopeAsync(async (services, ct) =>
            {
                // Removal is only recorded until SaveChangesAsync commits it on the next line.
                services.GetRequiredService<IRepository<MonitorLogProfile>>().Remove(profile);
                await services.GetRequiredService<IUnitOfWork>().SaveChangesAsync(ct);
            });
            Toast.Success(profile.Name + " was deleted.");
            _profileOpen = false;
            await ReloadProfilesAsync();
        }
        catch (Exception exception)
        {
            _profileError = exception.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Same query and ordering as the first Log profiles tab load.
    /// </summary>
    private Task ReloadProfilesAsync() => LoadAsync(async (services, ct) =>
    {
        IReadOnlyList<MonitorLogProfile> profiles = await services.GetRequiredService<IRepository<MonitorLogProfile>>().ListAsync(ct);
        _profiles = profiles.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    });

    // ---- templates --------------------------------------------------------

    private async Task ToggleTemplateAsync(DeviceTemplate template)
    {
        // The template passed in is the row from the list, so the flag change shows in the table
        // directly.
        _busy = true;
        try
        {
            // The new state is worked out before the scope and used for both the write and the
            // toast.
            bool enabling = !template.IsEnabled;
            await InScopeAsync(async (services, ct) =>
            {
                IRepository<DeviceTemplate> repository = services.GetRequiredService<IRepository<DeviceTemplate>>();
                // The flag and timestamp are changed on the row object itself before it is marked
                // updated.
                template.IsEnabled = enabling;
                template.UpdatedUtc = DateTime.UtcNow;
                repository.Update(template);
                await services.GetRequiredService<IUnitOfWork>().SaveChangesAsync(ct);
            });
            Toast.Success(enabling ? template.Name + " is enabled." : template.Name + " is disabled.");
        }
        catch (Exception exception)
        {
            // Errors go to a toast because the toggle has no dialog to show them in.
            Toast.Error(exception.Message);
        }
        finally
        {
            _busy = false;
        }
    }
}
