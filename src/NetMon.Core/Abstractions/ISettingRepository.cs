/*
 * Persistence contract for settings rows keyed by string: fetch one, list by optional category,
 * upsert, or delete by key.
 */
using NetMon.Core.Domain.Entities;

namespace NetMon.Core.Abstractions;

public interface ISettingRepository
{
    Task<Setting?> GetAsync(string key, CancellationToken ct = default);
    Task<IReadOnlyList<Setting>> ListAsync(string? category = null, CancellationToken ct = default);
    Task UpsertAsync(Setting setting, CancellationToken ct = default);
    Task DeleteAsync(string key, CancellationToken ct = default);
}
