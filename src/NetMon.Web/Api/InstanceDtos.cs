/*
 * Carries request and response bodies for the monitoring-instance API: InstanceRequest holds the
 * editable instance fields and becomes a MonitoringInstance entity through ToEntity, while the
 * smaller records cover a state change and moving devices between instances.
 */
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>Request body for creating/updating a monitoring instance.</summary>
public sealed record InstanceRequest
{
    /// <summary>
    /// Because Name is required, any object initializer that builds this record must set it.
    /// </summary>
    public required string Name { get; init; }
    public string? Description { get; init; }
    public string? Code { get; init; }
    public InstanceKind Kind { get; init; }
    public InstanceState State { get; init; }
    public string? StateReason { get; init; }
    public bool IsDefault { get; init; }
    public string? Color { get; init; }
    public int SortOrder { get; init; }
    /// <summary>
    /// Omitted interval and failure counts stay 0, and nothing here checks their range.
    /// </summary>
    public int DefaultPollIntervalSeconds { get; init; }
    public int DefaultPingIntervalSeconds { get; init; }
    public int DownAfterFailures { get; init; }
    public bool SuppressNotifications { get; init; }

    public string? Location { get; init; }
    public string? ContactName { get; init; }
    public string? ContactEmail { get; init; }

    /// <summary>
    /// Copies each field across with no validation; id stays 0 unless the caller passes an existing
    /// one, as in ToEntity(5) for an update.
    /// </summary>
    public MonitoringInstance ToEntity(int id = 0) => new()
    {
        Id = id,
        Name = Name,
        Description = Description,
        Code = Code,
        Kind = Kind,
        State = State,
        StateReason = StateReason,
        IsDefault = IsDefault,
        Color = Color,
        SortOrder = SortOrder,
        DefaultPollIntervalSeconds = DefaultPollIntervalSeconds,
        DefaultPingIntervalSeconds = DefaultPingIntervalSeconds,
        DownAfterFailures = DownAfterFailures,
        SuppressNotifications = SuppressNotifications,
        Location = Location,
        ContactName = ContactName,
        ContactEmail = ContactEmail
    };
}

/// <summary>Request body for a state change.</summary>
public sealed record InstanceStateRequest(InstanceState State, string? Reason);

/// <summary>Request body for moving devices to an instance.</summary>
public sealed record AssignDevicesRequest
{
    /// <summary>
    /// Starts as an empty list, so a body without DeviceIds gives no ids rather than null.
    /// </summary>
    public IReadOnlyList<int> DeviceIds { get; init; } = [];
}

/// <summary>Result of a device-instance assignment.</summary>
public sealed record AssignDevicesResponse(int Moved);
