/*
 * Maps discovery job entities into immutable API records. One record is a flat summary of a job's
 * settings, status and counters, and the other pairs that summary with the job's per-address
 * results.
 */
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

public sealed record DiscoveryJobDto(
    int Id,
    string Name,
    string Target,
    DiscoveryStatus Status,
    DateTime CreatedUtc,
    DateTime? StartedUtc,
    DateTime? CompletedUtc,
    bool UseIcmp,
    bool UseSnmp,
    bool ProbeTcpPorts,
    bool AutoAddDevices,
    bool RequireSnmpForAdd,
    string? AssignSite,
    string? AssignTags,
    int TotalAddresses,
    int ScannedCount,
    int RespondedCount,
    int SnmpCount,
    int CreatedCount,
    int DuplicateCount,
    int SkippedCount,
    string? CurrentAddress,
    double ProgressPercent,
    string? ErrorMessage)
{
    /// <summary>
    /// Arguments are positional, so their order must match the record's parameter list; the
    /// adjacent counter ints share a type, so a swapped pair would still compile but misreport.
    /// </summary>
    public static DiscoveryJobDto From(DiscoveryJob job) => new(
        job.Id, job.Name, job.Target, job.Status, job.CreatedUtc, job.StartedUtc, job.CompletedUtc,
        job.UseIcmp, job.UseSnmp, job.ProbeTcpPorts, job.AutoAddDevices, job.RequireSnmpForAdd,
        job.AssignSite, job.AssignTags,
        job.TotalAddresses, job.ScannedCount, job.RespondedCount, job.SnmpCount, job.CreatedCount,
        job.DuplicateCount, job.SkippedCount, job.CurrentAddress, job.ProgressPercent, job.ErrorMessage);
}

public sealed record DiscoveryJobDetailDto(
    DiscoveryJobDto Job,
    IReadOnlyList<DiscoveryResultDto> Results)
{
    /// <summary>
    /// Results are sorted by ProbedUtc ascending, earliest probe first, and materialized into a
    /// list.
    /// </summary>
    public static DiscoveryJobDetailDto From(DiscoveryJob job) => new(
        DiscoveryJobDto.From(job),
        job.Results.OrderBy(r => r.ProbedUtc).Select(DiscoveryResultDto.From).ToList());
}
