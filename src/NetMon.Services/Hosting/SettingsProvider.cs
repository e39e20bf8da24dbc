using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;

namespace NetMon.Services.Hosting;

/// <summary>
/// <see cref="ISettingsProvider"/> over the settings table: a singleton that keeps every row's
/// stored value in memory, loaded on first use and again by <see cref="ReloadAsync"/>. The scoped
/// <see cref="ISettingRepository"/> is taken from a scope of its own per load or write. A known
/// setting whose environment override (<see cref="SettingDefinition.EnvironmentVariable"/>) is set
/// reads the override in every getter, secrets included, whatever the table holds.
/// </summary>
public sealed class SettingsProvider : ISettingsProvider
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ISecretProtector _protector;
    private readonly ILogger<SettingsProvider> _logger;
    private readonly Lock _gate = new();

    /// <summary>Key to stored value; replaced as a whole, never changed in place. Null until loaded.</summary>
    private volatile IReadOnlyDictionary<string, string?>? _values;

    public SettingsProvider(IServiceScopeFactory scopeFactory, ISecretProtector protector, ILogger<SettingsProvider> logger)
    {
        _scopeFactory = scopeFactory;
        _protector = protector;
        _logger = logger;
    }

    public event EventHandler<string>? SettingChanged;

    [return: NotNullIfNotNull(nameof(defaultValue))]
    public string? GetString(string key, string? defaultValue = null) => Read(key) ?? defaultValue;

    public int GetInt(string key, int defaultValue) =>
        int.TryParse(Read(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

    public long GetLong(string key, long defaultValue) =>
        long.TryParse(Read(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

    public double GetDouble(string key, double defaultValue) =>
        double.TryParse(Read(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

    /// <summary>"true" and "false" in any case; anything else gives the default.</summary>
    public bool GetBool(string key, bool defaultValue) =>
        bool.TryParse(Read(key)?.Trim(), out var value) ? value : defaultValue;

    /// <summary>Invariant TimeSpan text, such as "02:00" for two hours.</summary>
    public TimeSpan GetTimeSpan(string key, TimeSpan defaultValue) =>
        TimeSpan.TryParse(Read(key), CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

    /// <summary>
    /// The stored value unprotected; a value the protector does not recognise as protected (a
    /// seeded default, say) is returned as stored. Null when the key is absent or holds no value.
    /// </summary>
    public string? GetSecret(string key)
    {
        var value = Read(key);
        if (value is null || HasOverride(key))
        {
            return value;
        }

        return _protector.IsProtected(value) ? _protector.Unprotect(value) : value;
    }

    /// <summary>Creates the row when the key has none, taking its category and flags from the catalogue.</summary>
    public Task SetAsync(string key, string value, CancellationToken ct = default) => WriteAsync(key, value, secret: false, ct);

    /// <summary>An empty value is stored as null, i.e. the secret is cleared.</summary>
    public Task SetSecretAsync(string key, string value, CancellationToken ct = default) =>
        WriteAsync(key, string.IsNullOrEmpty(value) ? null : _protector.Protect(value), secret: true, ct);

    /// <summary>
    /// Replaces the cache with the table's rows and raises <see cref="SettingChanged"/> for every key
    /// whose stored value differs from the cached one (none on the first load).
    /// </summary>
    public async Task ReloadAsync(CancellationToken ct = default)
    {
        IReadOnlyList<Setting> rows;
        using (var scope = _scopeFactory.CreateScope())
        {
            rows = await scope.ServiceProvider.GetRequiredService<ISettingRepository>().ListAsync(null, ct);
        }

        var loaded = rows.ToDictionary(s => s.Key, s => s.Value, StringComparer.Ordinal);
        IReadOnlyDictionary<string, string?>? previous;
        lock (_gate)
        {
            previous = _values;
            _values = loaded;
        }

        if (previous is null)
        {
            return;
        }

        var changed = loaded.Keys.Union(previous.Keys)
            .Where(k => !previous.TryGetValue(k, out var old) || !loaded.TryGetValue(k, out var now) || old != now)
            .ToList();
        foreach (var key in changed)
        {
            SettingChanged?.Invoke(this, key);
        }
    }

    private async Task WriteAsync(string key, string? value, bool secret, CancellationToken ct)
    {
        using (var scope = _scopeFactory.CreateScope())
        {
            var repository = scope.ServiceProvider.GetRequiredService<ISettingRepository>();
            var setting = await repository.GetAsync(key, ct);
            if (setting is null)
            {
                setting = SettingDefinitions.TryGet(key, out var definition)
                    ? new Setting
                    {
                        Key = key,
                        Category = definition.Category,
                        Description = definition.Description,
                        DataType = definition.DataType,
                        IsSecret = definition.IsSecret,
                        RequiresRestart = definition.RequiresRestart,
                    }
                    : new Setting { Key = key, Category = key.Contains('.') ? key[..key.IndexOf('.')] : key, IsSecret = secret };
            }

            setting.Value = value;
            await repository.UpsertAsync(setting, ct);
            await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync(ct);
        }

        lock (_gate)
        {
            // A cache that was never loaded stays unloaded, so the first read loads every row.
            if (_values is { } values)
            {
                _values = new Dictionary<string, string?>(values, StringComparer.Ordinal) { [key] = value };
            }
        }

        _logger.LogDebug("Setting {Key} changed.", key);
        SettingChanged?.Invoke(this, key);
    }

    /// <summary>The environment override of a known key, else the cached stored value.</summary>
    private string? Read(string key)
    {
        if (SettingDefinitions.TryGet(key, out var definition) && definition.EnvironmentValue is { } overridden)
        {
            return overridden;
        }

        var values = _values;
        if (values is null)
        {
            // The getters are synchronous, so the first read loads the cache in place.
            ReloadAsync().GetAwaiter().GetResult();
            values = _values!;
        }

        return values.TryGetValue(key, out var value) ? value : null;
    }

    private static bool HasOverride(string key) =>
        SettingDefinitions.TryGet(key, out var definition) && definition.HasEnvironmentOverride;
}
