/*
 * Turns a monitoring instance entity into an immutable record for the web API. From copies each
 * property one to one, with no conversion, lookup or recomputation, so the response shows the
 * entity's values as they were at the time of the call.
 */
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>
/// As a record it has value equality, and init-only properties mean each value is fixed once the
/// object initializer finishes.
/// </summary>
public sealed record InstanceResponse
{
    public int Id { get; init; }
    /// <summary>
    /// Marked required, so any object initializer must set Name or the code will not compile; From
    /// sets it from the entity.
    /// </summary>
    public required string Name { get; init; }
    public string? Description { get; init; }
    public string? Code { get; init; }
    /// <summary>
    /// The empty-string default keeps DisplayName non-null when an initializer leaves it out.
    /// </summary>
    public string DisplayName { get; init; } = string.Empty;
    public InstanceKind Kind { get; init; }
    public InstanceState State { get; init; }
    public DateTime? StateChangedUtc { get; init; }
    public string? StateReason { get; init; }
    public bool IsDefault { get; init; }
    public string? Color { get; init; }
    public int SortOrder { get; init; }
    public int DefaultPollIntervalSeconds { get; init; }
    public int DefaultPingIntervalSeconds { get; init; }
    public int DownAfterFailures { get; init; }
    public bool SuppressNotifications { get; init; }
    public string? Location { get; init; }
    public string? ContactName { get; init; }
    public string? ContactEmail { get; init; }
    /// <summary>
    /// These device counters and their timestamp are copied as stored on the entity, not counted
    /// here, so they are only as current as CountersUpdatedUtc.
    /// </summary>
    public int DeviceCount { get; init; }
    public int DevicesUp { get; init; }
    public int DevicesDown { get; init; }
    public DateTime? CountersUpdatedUtc { get; init; }
    public bool IsPollingActive { get; init; }
    public bool AreNotificationsActive { get; init; }
    public DateTime CreatedUtc { get; init; }
    public DateTime? UpdatedUtc { get; init; }

    /// <summary>
    /// The instance must not be null, because every member is read from it directly. A property
    /// added to the record keeps its default value unless a matching assignment is added here.
    /// </summary>
    public static InstanceResponse From(MonitoringInstance instance) => new()
    {
        Id                        = instance.Id,
        Name                      = instance.Name,
        Description               = instance.Description,
        Code                      = instance.Code,
        DisplayName               = instance.DisplayName,
        Kind                      = instance.Kind,
        State                     = instance.State,
        StateChangedUtc           = instance.StateChangedUtc,
        StateReason               = instance.StateReason,
        IsDefault                 = instance.IsDefault,
        Color                     = instance.Color,
        SortOrder                 = instance.SortOrder,
        DefaultPollIntervalSeconds = instance.DefaultPollIntervalSeconds,
        DefaultPingIntervalSeconds = instance.DefaultPingIntervalSeconds,
        DownAfterFailures         = instance.DownAfterFailures,
        SuppressNotifications     = instance.SuppressNotifications,
        Location                  = instance.Location,
        ContactName               = instance.ContactName,
        ContactEmail              = instance.ContactEmail,
        DeviceCount               = instance.DeviceCount,
        DevicesUp                 = instance.DevicesUp,
        DevicesDown               = instance.DevicesDown,
        CountersUpdatedUtc        = instance.CountersUpdatedUtc,
        IsPollingActive           = instance.IsPollingActive,
        AreNotificationsActive    = instance.AreNotificationsActive,
        CreatedUtc                = instance.CreatedUtc,
        UpdatedUtc                = instance.UpdatedUtc,
    };
}
