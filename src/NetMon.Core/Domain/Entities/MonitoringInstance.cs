using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Domain.Entities;

/// <summary>A named monitoring instance - an isolated collection of devices with its own monitoring settings and its own working state (paused, maintenance,
/// etc.). Customers, sites and departments all need this kind of multi-tenancy; a busy department or a paused customer mustn't take its neighbours silent
/// too.</summary>
public class MonitoringInstance : EntityBase, IAuditableEntity
{
    /// <summary>
    /// Not required to be unique; Code and DisplayName are what tell instances with the same name
    /// apart.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>A short account/site code, for when several instances share one name. Appended to <see cref="DisplayName"/> when set.</summary>
    public string? Code { get; set; }

    /// <summary>
    /// Kind only labels the instance; all the polling and notification gating below reads State
    /// alone.
    /// </summary>
    public InstanceKind Kind { get; set; }
    /// <summary>
    /// New instances start Active, so they poll and notify straight away unless
    /// SuppressNotifications is set.
    /// </summary>
    public InstanceState State { get; set; } = InstanceState.Enabled;

    /// <summary>True for the shared instance everything belongs to until someone creates a separate one.</summary>
    public bool IsDefault { get; set; }

    /// <summary>
    /// Set together with StateReason when State changes; both stay null for an instance that has
    /// never left its initial state.
    /// </summary>
    public DateTime? StateChangedUtc { get; set; }
    public string? StateReason { get; set; }

    /// <summary>An explicit display Color for this instance, as a CSS colour (#38bdf8, gold, rgb(...)). Null means "derive one from Name".</summary>
    public string? Color { get; set; }

    /// <summary>The order instances list in the switcher and the Instance Manager; new instances land at the end.</summary>
    public int SortOrder { get; set; }

    /// <summary>
    /// Defaults for devices in this instance. A value of 0 here is stored as-is, and nothing in
    /// this class enforces a minimum.
    /// </summary>
    public int DefaultPollIntervalSeconds { get; set; }
    public int DefaultPingIntervalSeconds { get; set; }

    /// <summary>The "down" threshold for ordinary failure - how many consecutive missed pings/polls to wait before calling a device Down
    /// rather than blipping.</summary>
    public int DownAfterFailures { get; set; }

    /// <summary>Keep everything running but send nothing at all - useful for a dev/test instance you want data from without the notifications.</summary>
    public bool SuppressNotifications { get; set; }

    /// <summary>A free-text location (a building, a city) used to group devices by "site" for rollup views.</summary>
    public string? Location { get; set; }

    /// <summary>An account manager / NOC contact for an instance, as free text.</summary>
    public string? ContactName { get; set; }
    /// <summary>See <see cref="ContactName"/>.</summary>
    public string? ContactEmail { get; set; }

    /// <summary>Runtime counters the worker refreshes after every poll cycle and that the UI cards read without recomputing per page load.</summary>
    public int DeviceCount { get; set; }
    /// <summary>
    /// DevicesUp plus DevicesDown can be less than DeviceCount, because devices in any other state
    /// are counted in neither.
    /// </summary>
    public int DevicesUp { get; set; }
    public int DevicesDown { get; set; }
    /// <summary>When the rollup above was last computed (worker cycle); null until the first refresh runs, same as
    /// <see cref="NetworkInterface.LastCounterUtc"/>.</summary>
    public DateTime? CountersUpdatedUtc { get; set; }

    /// <summary>
    /// Audit fields from IAuditableEntity; null when the row was created by the system rather than
    /// by a user.
    /// </summary>
    public int? CreatedByUserId { get; set; }
    public int? UpdatedByUserId { get; set; }

    /// <summary>
    /// Devices belong to exactly one instance, and that is what keeps the tenants isolated.
    /// </summary>
    public ICollection<Device> Devices { get; set; } = new List<Device>();
    public ICollection<InstanceChart> Charts { get; set; } = new List<InstanceChart>();

    /// <summary>True while the instance is Active or Paused.</summary>
    public bool IsPollingActive => State is InstanceState.Enabled or InstanceState.Paused;

    /// <summary>True only when Active AND not SuppressNotifications - one obvious expression for "is this instance allowed to generate anything".</summary>
    public bool AreNotificationsActive => State == InstanceState.Enabled && !SuppressNotifications;

    /// <summary>Live computed display name - Name with the account/site <see cref="Code"/> appended as " (Code)" when one is set.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Code) ? Name : $"{Name} ({Code})";
}
