/*
 * Holds the API request and response shapes for packet captures. StartCaptureRequest carries a
 * client's start settings and turns them into a core CaptureRequest, adding who started it. The
 * smaller records wrap a filter to check, the result of that check, and a display filter and
 * optional file name for an export.
 */
using System.Security.Claims;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;
using NetMon.Core.Abstractions;

namespace NetMon.Web.Api;

public sealed record StartCaptureRequest
{
    /// <summary>
    /// Required, so a request cannot be built without an interface id.
    /// </summary>
    public required string InterfaceId { get; init; }
    public string? InterfaceName { get; init; }
    public string? Name { get; init; }
    public string? Description { get; init; }
    public int? InstanceId { get; init; }
    public int? DeviceId { get; init; }
    public string? CaptureFilter { get; init; }
    public int SnapshotLength { get; init; }
    /// <summary>
    /// Defaults to true when not set.
    /// </summary>
    public bool Promiscuous { get; init; } = true;
    public int DurationLimitSeconds { get; init; }
    public int PacketLimit { get; init; }
    public int FileSizeLimitKb { get; init; }
    public int RingBufferFiles { get; init; }
    public CaptureFileFormat Format { get; init; }
    /// <summary>
    /// Defaults to Manual when not set.
    /// </summary>
    public CaptureTrigger Trigger { get; init; } = CaptureTrigger.Manual;
    public long? TriggerAlertId { get; init; }

    /// <summary>
    /// Copies each field one to one; the starting user's name and id come from currentUser, since
    /// the request itself has no fields for them.
    /// </summary>
    public CaptureRequest ToCaptureRequest(ICurrentUser currentUser) => new()
    {
        InterfaceId = InterfaceId,
        InterfaceName = InterfaceName,
        Name = Name,
        Description = Description,
        InstanceId = InstanceId,
        DeviceId = DeviceId,
        CaptureFilter = CaptureFilter,
        SnapshotLength = SnapshotLength,
        Promiscuous = Promiscuous,
        DurationLimitSeconds = DurationLimitSeconds,
        PacketLimit = PacketLimit,
        FileSizeLimitKb = FileSizeLimitKb,
        RingBufferFiles = RingBufferFiles,
        Format = Format,
        Trigger = Trigger,
        TriggerAlertId = TriggerAlertId,
        StartedByUsername = currentUser.Username,
        CreatedByUserId = currentUser.UserId
    };
}

public sealed record CaptureFilterRequest(string Filter);
public sealed record CaptureFilterValidationResponse(bool IsValid, string? Error);
public sealed record ExportFilteredCaptureRequest(string DisplayFilter, string? FileName);
