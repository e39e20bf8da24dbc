/*
 * Immutable record bundling one chart's title, UTC window, rollup and series.
 */
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

public sealed record ChartData(
    int ChartId,
    string Title,
    DateTime FromUtc,
    DateTime ToUtc,
    RollupInterval Rollup,
    IReadOnlyList<ChartSeriesData> Series);
