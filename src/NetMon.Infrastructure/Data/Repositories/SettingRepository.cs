using Microsoft.EntityFrameworkCore;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;

namespace NetMon.Infrastructure.Data;

/// <summary>
/// Settings rows keyed by <see cref="Setting.Key"/>. Reads are tracked. Like the other
/// repositories, nothing here saves: upserts and deletes are written by the caller's
/// <see cref="IUnitOfWork.SaveChangesAsync"/>.
/// </summary>
public sealed class SettingRepository(NetMonDbContext db) : ISettingRepository
{
    public async Task<Setting?> GetAsync(string key, CancellationToken ct = default) =>
        await db.Settings.FindAsync([key], ct);

    /// <summary>All rows, or those of one category (exact match), ordered by category and key.</summary>
    public async Task<IReadOnlyList<Setting>> ListAsync(string? category = null, CancellationToken ct = default)
    {
        var settings = db.Settings.AsQueryable();
        if (category is not null)
        {
            settings = settings.Where(s => s.Category == category);
        }

        return await settings.OrderBy(s => s.Category).ThenBy(s => s.Key).ToListAsync(ct);
    }

    /// <summary>
    /// Adds the row, or copies every field of <paramref name="setting"/> onto the stored row with
    /// the same key (a row loaded from this scope is already tracked and needs nothing).
    /// </summary>
    public async Task UpsertAsync(Setting setting, CancellationToken ct = default)
    {
        var stored = await db.Settings.FindAsync([setting.Key], ct);
        if (stored is null)
        {
            await db.Settings.AddAsync(setting, ct);
        }
        else if (!ReferenceEquals(stored, setting))
        {
            db.Entry(stored).CurrentValues.SetValues(setting);
        }
    }

    /// <summary>Marks the row for deletion; a missing key does nothing.</summary>
    public async Task DeleteAsync(string key, CancellationToken ct = default)
    {
        if (await db.Settings.FindAsync([key], ct) is { } stored)
        {
            db.Settings.Remove(stored);
        }
    }
}
