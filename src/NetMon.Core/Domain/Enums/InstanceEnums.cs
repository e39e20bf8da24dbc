namespace NetMon.Core.Domain.Enums;

/// <summary>Lifecycle state. A disabled instance keeps its data but collects nothing.</summary>
public enum InstanceState
{
    /// <summary>
    /// Enabled is zero, so a new instance collects by default.
    /// </summary>
    Enabled,
    Disabled,
    Paused
}

/// <summary>What an instance represents, so the UI can pick an appropriate icon and label.</summary>
public enum InstanceKind
{
    /// <summary>Catch-all for ad-hoc monitoring sets.</summary>
    General,
    /// <summary>
    /// Members have no explicit values; append new kinds to keep stored values stable.
    /// </summary>
    Site,
    Tenant,
    Segment,
    Lab
}
