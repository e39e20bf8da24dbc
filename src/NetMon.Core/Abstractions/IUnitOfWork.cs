namespace NetMon.Core.Abstractions;

/// <summary>
/// Commits the change-tracker's pending entity changes. Defined here so the core layer stays
/// free of any EF Core dependency.
/// </summary>
public interface IUnitOfWork
{
    /// <summary>Saves all pending changes; returns the number of state entries written.</summary>
    Task<int> SaveChangesAsync(CancellationToken ct = default);

    /// <summary>Runs <paramref name="action"/> in a single database transaction.</summary>
    Task ExecuteInTransactionAsync(Func<CancellationToken, Task> action, CancellationToken ct = default);
}
