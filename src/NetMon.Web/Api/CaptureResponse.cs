/*
 * Shapes a packet capture entity into an API response record. From copies the settings, status,
 * counts and timestamps across, and flattens the linked instance and device into their names. It
 * also derives three values: a bare file name from the stored path, an analysis flag from the
 * analysis JSON, and a duration in seconds. The capture bytes, the full file path and the analysis
 * JSON itself are not carried into the response.
 */
using System;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>
/// API projection of a packet capture. The capture data itself is not included.
/// </summary>
public sealed record CaptureResponse
{
    public int Id { get; init; }
    public required string Name { get; init; }
    public string? Description { get; init; }

    /// <summary>
    /// InstanceName and DeviceName come from the entity's Instance and Device references. Each is
    /// null when its reference is null, even if the matching id is set.
    /// </summary>
    public int? InstanceId { get; init; }
    public string? InstanceName { get; init; }
    public int? DeviceId { get; init; }
    public string? DeviceName { get; init; }

    /// <summary>
    /// Defaults to empty so the property is never null when an initializer omits it. From always
    /// overwrites it with the entity's value.
    /// </summary>
    public string InterfaceId { get; init; } = string.Empty;
    public string? InterfaceName { get; init; }

    public string? CaptureFilter { get; init; }
    public string? DisplayFilter { get; init; }
    public int SnapshotLength { get; init; }
    public bool Promiscuous { get; init; }
    public bool ResolveNames { get; init; }
    public int DurationLimitSeconds { get; init; }
    public int PacketLimit { get; init; }
    public int FileSizeLimitKb { get; init; }
    public int RingBufferFiles { get; init; }

    public CaptureEngine Engine { get; init; }
    public CaptureFileFormat Format { get; init; }
    public CaptureTrigger Trigger { get; init; }
    public CaptureStatus Status { get; init; }

    public DateTime? StartedUtc { get; init; }
    public DateTime? StoppedUtc { get; init; }

    /// <summary>
    /// Holds only the last path segment of the entity's FilePath, so the storage directory is not
    /// exposed. For example, "/data/caps/a.pcapng" becomes "a.pcapng". A null, empty or whitespace
    /// path gives null.
    /// </summary>
    public string? FileName { get; init; }
    public bool HasFile { get; init; }
    public long FileSizeBytes { get; init; }
    public long PacketCount { get; init; }
    public long DroppedCount { get; init; }

    public string? ErrorMessage { get; init; }
    /// <summary>The command line used for the capture.</summary>
    public string? CommandLine { get; init; }
    /// <summary>Version information reported by the capture engine.</summary>
    public string? EngineVersion { get; init; }

    /// <summary>
    /// True when the entity's AnalysisJson contains any non-whitespace text. The JSON itself is not
    /// copied into the response.
    /// </summary>
    public bool HasAnalysis { get; init; }
    public DateTime? AnalyzedUtc { get; init; }
    public long? TriggerAlertId { get; init; }
    public bool IsPinned { get; init; }
    public string? StartedByUsername { get; init; }
    public bool IsActive { get; init; }
    /// <summary>
    /// Taken from the entity's Duration as total seconds, so 1 minute 30.5 seconds gives 90.5. It
    /// is null when Duration is null.
    /// </summary>
    public double? DurationSeconds { get; init; }

    public DateTime CreatedUtc { get; init; }

    /// <summary>
    /// Reads Instance and Device through null-conditional access. The entity must therefore have
    /// those references populated for their names to appear in the response.
    /// </summary>
    public static CaptureResponse From(PacketCapture capture) => new()
    {
        Id = capture.Id,
        Name = capture.Name,
        Description = capture.Description,
        InstanceId = capture.InstanceId,
        InstanceName = capture.Instance?.Name,
        DeviceId = capture.DeviceId,
        DeviceName = capture.Device?.Name,
        InterfaceId = capture.InterfaceId,
        InterfaceName = capture.InterfaceName,
        CaptureFilter = capture.CaptureFilter,
        DisplayFilter = capture.DisplayFilter,
        SnapshotLength = capture.SnapshotLength,
        Promiscuous = capture.Promiscuous,
        ResolveNames = capture.ResolveNames,
        DurationLimitSeconds = capture.DurationLimitSeconds,
        PacketLimit = capture.PacketLimit,
        FileSizeLimitKb = capture.FileSizeLimitKb,
        RingBufferFiles = capture.RingBufferFiles,
        Engine = capture.Engine,
        Format = capture.Format,
        Trigger = capture.Trigger,
        Status = capture.Status,
        StartedUtc = capture.StartedUtc,
        StoppedUtc = capture.StoppedUtc,
        FileName = string.IsNullOrWhiteSpace(capture.FilePath) ? null : System.IO.Path.GetFileName(capture.FilePath),
        HasFile = capture.HasFile,
        FileSizeBytes = capture.FileSizeBytes,
        PacketCount = capture.PacketCount,
        DroppedCount = capture.DroppedCount,
        ErrorMessage = capture.ErrorMessage,
        CommandLine = capture.CommandLine,
        EngineVersion = capture.EngineVersion,
        HasAnalysis = !string.IsNullOrWhiteSpace(capture.AnalysisJson),
        AnalyzedUtc = capture.AnalyzedUtc,
        TriggerAlertId = capture.TriggerAlertId,
        IsPinned = capture.IsPinned,
        StartedByUsername = capture.StartedByUsername,
        IsActive = capture.IsActive,
        DurationSeconds = capture.Duration?.TotalSeconds,
        CreatedUtc = capture.CreatedUtc,
    };
}
