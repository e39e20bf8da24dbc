/*
 * Immutable records for reading settings and for sending a batch of key/value changes through the
 * API.
 */
namespace NetMon.Web.Api;

public sealed record SettingResponse(
    string Key,
    string? Value,
    string Category,
    string DataType,
    string? Description,
    bool IsSecret,
    bool HasSecretValue,
    bool RequiresRestart,
    DateTime UpdatedUtc);

public sealed record SettingsUpdateRequest(IReadOnlyList<SettingUpdate> Settings);

/// <summary>
/// Value is nullable, so an update may carry no value at all.
/// </summary>
public sealed record SettingUpdate(string Key, string? Value);
