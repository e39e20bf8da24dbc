namespace NetMon.Core.Abstractions;

/// <summary>
/// Checked writes to the settings table: each value is validated against its entry in
/// <see cref="Common.SettingDefinitions"/> (type and range) before it is stored, secrets are
/// stored protected, and the cached <see cref="ISettingsProvider"/> is reloaded after a write.
/// </summary>
public interface ISettingService
{
    /// <summary>
    /// Validates every pair without storing anything, so a batch can be refused as a whole; returns
    /// the first problem found, or null when every value is acceptable. An unknown key is a problem.
    /// </summary>
    SettingValidationError? Validate(IEnumerable<KeyValuePair<string, string?>> values);

    /// <summary>
    /// Validates and stores one value. <paramref name="reason"/> is recorded in the audit trail
    /// with the change. An invalid value is returned as <see cref="SettingUpdateResult.Failure"/>,
    /// not thrown, and nothing is stored then.
    /// </summary>
    Task<SettingUpdateResult> UpdateAsync(string key, string? value, string reason, CancellationToken ct = default);
}

/// <summary>Why a value was refused, in words fit for the operator.</summary>
public sealed record SettingValidationError(string Key, string Message);

/// <summary>
/// The outcome of <see cref="ISettingService.UpdateAsync"/>. EffectiveValue is the value now in
/// use: the environment override when one is set, otherwise the stored value; it is always null
/// for a secret.
/// </summary>
public sealed record SettingUpdateResult(string Key, string? EffectiveValue, SettingValidationError? Failure)
{
    public bool Succeeded => Failure is null;

    public static SettingUpdateResult Success(string key, string? effectiveValue) => new(key, effectiveValue, null);

    public static SettingUpdateResult Failed(SettingValidationError failure) => new(failure.Key, null, failure);
}
