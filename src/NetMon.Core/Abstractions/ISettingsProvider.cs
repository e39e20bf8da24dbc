using System.Diagnostics.CodeAnalysis;

namespace NetMon.Core.Abstractions;

/// <summary>DB-backed, cached settings store. Changing a value takes effect without restart.</summary>
public interface ISettingsProvider
{
    /// <summary>
    /// The result is non-null whenever a non-null default is passed, so callers can skip the null
    /// check.
    /// </summary>
    [return: NotNullIfNotNull(nameof(defaultValue))]
    string? GetString(string key, string? defaultValue = null);
    /// <summary>
    /// The typed getters return the supplied default when the key is absent.
    /// </summary>
    int GetInt(string key, int defaultValue);
    long GetLong(string key, long defaultValue);
    double GetDouble(string key, double defaultValue);
    bool GetBool(string key, bool defaultValue);
    TimeSpan GetTimeSpan(string key, TimeSpan defaultValue);

    /// <summary>Decrypts secret settings transparently.</summary>
    string? GetSecret(string key);

    /// <summary>
    /// Writes take effect without a restart and raise SettingChanged with the key.
    /// </summary>
    Task SetAsync(string key, string value, CancellationToken ct = default);
    /// <summary>
    /// Stores the value protected at rest; read it back through GetSecret, not GetString.
    /// </summary>
    Task SetSecretAsync(string key, string value, CancellationToken ct = default);

    /// <summary>
    /// Re-reads the store into the cache.
    /// </summary>
    Task ReloadAsync(CancellationToken ct = default);

    /// <summary>Raised with the key whenever a setting changes (live reload).</summary>
    event EventHandler<string>? SettingChanged;
}
