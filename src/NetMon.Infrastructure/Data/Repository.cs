using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using NetMon.Core.Abstractions;

namespace NetMon.Infrastructure.Data;

/// <summary>
/// <see cref="IRepository{T}"/> over the scope's <see cref="NetMonDbContext"/>. Reads are tracked,
/// so a caller can change what it loaded and save through <see cref="IUnitOfWork"/>; nothing here
/// saves.
/// </summary>
public class Repository<T>(NetMonDbContext db) : IRepository<T> where T : class
{
    protected NetMonDbContext Db { get; } = db;

    protected DbSet<T> Set => Db.Set<T>();

    /// <summary>The query that the list and find members start from.</summary>
    protected virtual IQueryable<T> Query => Set;

    public virtual async Task<T?> GetByIdAsync(int id, CancellationToken ct = default) =>
        await Set.FindAsync([id], ct);

    public async Task<IReadOnlyList<T>> ListAsync(CancellationToken ct = default) =>
        await Query.ToListAsync(ct);

    public async Task<IReadOnlyList<T>> FindAsync(Expression<Func<T, bool>> predicate, CancellationToken ct = default) =>
        await Query.Where(predicate).ToListAsync(ct);

    public Task<bool> AnyAsync(Expression<Func<T, bool>> predicate, CancellationToken ct = default) =>
        Set.AnyAsync(predicate, ct);

    public Task<T?> FirstOrDefaultAsync(Expression<Func<T, bool>> predicate, CancellationToken ct = default) =>
        Query.FirstOrDefaultAsync(predicate, ct);

    public async Task AddAsync(T entity, CancellationToken ct = default) => await Set.AddAsync(entity, ct);

    public Task AddRangeAsync(IEnumerable<T> entities, CancellationToken ct = default) => Set.AddRangeAsync(entities, ct);

    /// <summary>Marks the entity, which may come from another scope, as changed.</summary>
    public virtual void Update(T entity) => Set.Update(entity);

    public void Remove(T entity) => Set.Remove(entity);
}

/// <summary>Commits the scope's <see cref="NetMonDbContext"/>.</summary>
public sealed class UnitOfWork(NetMonDbContext db) : IUnitOfWork
{
    public Task<int> SaveChangesAsync(CancellationToken ct = default) => db.SaveChangesAsync(ct);

    public async Task ExecuteInTransactionAsync(Func<CancellationToken, Task> action, CancellationToken ct = default)
    {
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        await action(ct);
        await transaction.CommitAsync(ct);
    }
}
