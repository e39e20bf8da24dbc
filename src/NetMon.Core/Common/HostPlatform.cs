namespace NetMon.Core.Common;

/// <summary>
/// Operating system family for cross-platform UI. Define it here, in Core,
/// rather than describing the host through a platform/UI framework's own OS identification
/// type. Compute once at startup and inject it — do not call RuntimeInformation per access.
/// </summary>
public enum HostPlatform
{
    /// <summary>
    /// Unknown is zero, so a default value means the platform was not determined.
    /// </summary>
    Unknown = 0,
    Windows = 1,
    Linux = 2,
    MacOs = 3
}
