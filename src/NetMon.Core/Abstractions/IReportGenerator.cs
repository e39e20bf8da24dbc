/*
 * Contract for producing the output of one report type over a time range in a chosen format.
 */
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>One generator per report type.</summary>
public interface IReportGenerator
{
    /// <summary>
    /// The report type this generator produces.
    /// </summary>
    ReportType Type { get; }

    Task<ReportOutput> GenerateAsync(Report report, DateTime fromUtc, DateTime toUtc, ReportFormat format,
        CancellationToken ct = default);
}
