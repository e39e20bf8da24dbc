using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Live snapshot of PollingEngineService metrics.
/// </summary>
public sealed record PollingEngineStatus(
    bool IsRunning,
    int ScheduledDevices,
    int ActivePolls,
    int MaxConcurrency,
    long TotalPolls,
    long FailedPolls,
    double AveragePollMs,
    DateTime? LastCycleUtc,
    int QueueDepth);

/// <summary>
/// Renderable, channel-agnostic notification payload (subject/body + rich context).
/// </summary>
public sealed record NotificationMessage(
    string Subject,
    string Body,
    string? HtmlBody,
    AlertSeverity Severity,
    NotificationTrigger Trigger,
    Alert? Alert,
    Device? Device,
    IReadOnlyDictionary<string, string> Placeholders);

/// <summary>
/// Outcome of delivering one notification to one target; ResponseCode and Error are nullable and
/// may be left empty.
/// </summary>
public sealed record NotificationDeliveryResult(
    bool Success,
    string Target,
    int? ResponseCode,
    string? Error,
    TimeSpan Elapsed);

/// <summary>
/// Diff of two config versions.
/// </summary>
public sealed record ConfigDiff(
    long LeftId,
    long RightId,
    IReadOnlyList<ConfigDiffLine> Lines,
    int Added,
    int Removed)
{
    /// <summary>
    /// Reads only the counts, never Lines, so Added 0 and Removed 0 give false whatever Lines
    /// holds; Removed 3 alone gives true.
    /// </summary>
    public bool HasChanges => Added > 0 || Removed > 0;
}
