using System.Globalization;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Infrastructure.Data;

/// <summary>
/// <see cref="ISettingService"/> over the settings table. Values are checked against their
/// <see cref="SettingDefinitions"/> entry; secrets are stored through <see cref="ISecretProtector"/>.
/// The settings provider and the audit trail are used when they are registered (both live in the
/// services layer), so this class also works without them.
/// </summary>
public sealed class SettingService(
    ISettingRepository settings,
    IUnitOfWork unitOfWork,
    ISecretProtector protector,
    ISettingsProvider? provider = null,
    IAuditService? audit = null) : ISettingService
{
    public SettingValidationError? Validate(IEnumerable<KeyValuePair<string, string?>> values)
    {
        foreach (var (key, value) in values)
        {
            if (Check(key, value) is { } error)
            {
                return error;
            }
        }
        return null;
    }

    public async Task<SettingUpdateResult> UpdateAsync(string key, string? value, string reason, CancellationToken ct = default)
    {
        if (Check(key, value) is { } error)
        {
            return SettingUpdateResult.Failed(error);
        }

        var definition = SettingDefinitions.Get(key);
        var setting = await settings.GetAsync(key, ct) ?? new Setting { Key = key };
        var oldValue = setting.Value;

        // The row's description and flags follow the catalogue, so a row from an older catalogue is
        // brought up to date by its next write.
        setting.Category = definition.Category;
        setting.Description = definition.Description;
        setting.DataType = definition.DataType;
        setting.IsSecret = definition.IsSecret;
        setting.RequiresRestart = definition.RequiresRestart;
        setting.Value = Normalize(definition, value);

        await settings.UpsertAsync(setting, ct);
        await unitOfWork.SaveChangesAsync(ct);

        if (provider is not null)
        {
            await provider.ReloadAsync(ct);
        }

        if (audit is not null)
        {
            // Secret values never reach the audit trail, in either form.
            await audit.RecordAsync(AuditAction.ChangeSettings, $"Setting {key} changed: {reason}",
                nameof(Setting), key, key,
                definition.IsSecret ? null : new { Value = oldValue },
                definition.IsSecret ? null : new { Value = setting.Value },
                ct: ct);
        }

        var effective = definition.EnvironmentValue ?? (definition.IsSecret ? null : setting.Value);
        return SettingUpdateResult.Success(key, effective);
    }

    /// <summary>
    /// Null when the value suits the key's definition. Typed values (int, bool, time of day) must be
    /// present and parse with the invariant culture; text and secrets take anything, null included.
    /// </summary>
    private static SettingValidationError? Check(string key, string? value)
    {
        if (!SettingDefinitions.TryGet(key, out var definition))
        {
            return new SettingValidationError(key, $"'{key}' is not a known setting.");
        }

        var text = value?.Trim() ?? string.Empty;
        switch (definition.DataType)
        {
            case SettingDataTypes.Int:
                if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
                    || number is < int.MinValue or > int.MaxValue)
                {
                    return new SettingValidationError(key, $"{key} must be a whole number{RangeText(definition)}.");
                }
                if (number < definition.Minimum || number > definition.Maximum)
                {
                    return new SettingValidationError(key, $"{key} must be{RangeText(definition)}.");
                }
                return null;

            case SettingDataTypes.Bool:
                return bool.TryParse(text, out _)
                    ? null
                    : new SettingValidationError(key, $"{key} must be true or false.");

            case SettingDataTypes.TimeSpan:
                return TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var time)
                       && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1)
                    ? null
                    : new SettingValidationError(key, $"{key} must be a time of day such as 02:00.");

            default:
                return null;
        }
    }

    private static string RangeText(SettingDefinition definition) => (definition.Minimum, definition.Maximum) switch
    {
        ({ } min, { } max) => $" between {min} and {max}",
        ({ } min, null) => $" of at least {min}",
        (null, { } max) => $" of at most {max}",
        _ => string.Empty,
    };

    /// <summary>
    /// What is stored: typed values trimmed, text as given, a secret protected (an empty secret is
    /// stored as null, i.e. cleared).
    /// </summary>
    private string? Normalize(SettingDefinition definition, string? value) => definition.DataType switch
    {
        SettingDataTypes.Secret => string.IsNullOrEmpty(value) ? null : protector.Protect(value),
        SettingDataTypes.String => value,
        _ => value?.Trim(),
    };
}
