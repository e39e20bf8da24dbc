using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Discovery job lifecycle; writes return a Result, so a rejected job or unknown id surfaces there.
/// </summary>
public interface IDiscoveryService
{
    Task<Result<DiscoveryJob>> StartAsync(DiscoveryJob job, CancellationToken ct = default);
    /// <summary>
    /// Cancels a job by id. Jobs left Running or Queued after a restart are handled by
    /// ReconcileInterruptedAsync instead.
    /// </summary>
    Task<Result> CancelAsync(int jobId, CancellationToken ct = default);
    Task<DiscoveryJob?> GetAsync(int jobId, CancellationToken ct = default);
    /// <summary>
    /// count caps the number of jobs returned.
    /// </summary>
    Task<IReadOnlyList<DiscoveryJob>> ListRecentAsync(int count, CancellationToken ct = default);
    Task<Result> RenameAsync(int jobId, string name, CancellationToken ct = default);
    Task<Result> DeleteAsync(int jobId, CancellationToken ct = default);

    /// <summary>Marks jobs stranded in Running/Queued state as Interrupted (called at start-up).</summary>
    Task<int> ReconcileInterruptedAsync(CancellationToken ct = default);

    /// <summary>Probes a single IP once, without persisting anything.</summary>
    Task<DiscoveryResult> ProbeSingleAsync(string ipAddress, IReadOnlyList<int> credentialIds, CancellationToken ct = default);

    /// <summary>Expands one scan target (bare IP, CIDR or first–last range) into concrete addresses.</summary>
    IReadOnlyList<string> ExpandTarget(string target, int maxAddresses);
}
