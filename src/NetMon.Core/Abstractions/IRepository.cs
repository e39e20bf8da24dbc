using System.Linq.Expressions;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Generic persistence for an entity. Results are tracked by the scope's unit of work, and nothing
/// is written until <see cref="IUnitOfWork.SaveChangesAsync"/>. <see cref="Update"/> and
/// <see cref="Remove"/> also accept entities loaded in another scope.
/// </summary>
public interface IRepository<T> where T : class
{
    Task<T?> GetByIdAsync(int id, CancellationToken ct = default);
    Task<IReadOnlyList<T>> ListAsync(CancellationToken ct = default);
    Task<IReadOnlyList<T>> FindAsync(Expression<Func<T, bool>> predicate, CancellationToken ct = default);
    Task<bool> AnyAsync(Expression<Func<T, bool>> predicate, CancellationToken ct = default);
    Task<T?> FirstOrDefaultAsync(Expression<Func<T, bool>> predicate, CancellationToken ct = default);
    Task AddAsync(T entity, CancellationToken ct = default);
    Task AddRangeAsync(IEnumerable<T> entities, CancellationToken ct = default);
    void Update(T entity);
    void Remove(T entity);
}
