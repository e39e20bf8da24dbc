namespace NetMon.Core.Domain.Enums;

/// <summary>
/// Implicit numbering; new actions belong at the end so stored audit rows keep their meaning.
/// </summary>
public enum AuditAction
{
    Login,
    LoginFailed,
    Logout,
    Create,
    Update,
    Delete,
    AcknowledgeAlert,
    RunDiscovery,
    RunBackup,
    ExportData,
    ChangePassword,
    ChangeSettings,
    ServiceStart,
    ServiceStop,
    AuthorizationAccepted,
    PermissionDenied,
    RunTool,

    /// <summary>An alert was closed by a user.</summary>
    CloseAlert,

    /// <summary>A device was probed over ICMP and SNMP.</summary>
    ConnectivityTested,

    /// <summary>An SSH terminal session to a device was opened.</summary>
    TerminalOpened,

    /// <summary>An SSH terminal session to a device could not be opened.</summary>
    TerminalRefused,

    /// <summary>An SSH terminal session to a device was closed.</summary>
    TerminalClosed
}

public enum Permission
{
    /// <summary>
    /// Values are implicit, so any persisted grant depends on this order; append rather than
    /// insert.
    /// </summary>
    DeviceView,
    DeviceEdit,
    DeviceDelete,
    DiscoveryRun,
    CredentialView,
    CredentialEdit,
    AlertView,
    AlertAcknowledge,
    AlertRuleEdit,
    MaintenanceEdit,
    NotificationEdit,
    ConfigBackupView,
    ConfigBackupRun,
    SyslogView,
    FlowView,
    ReportView,
    ReportEdit,
    SettingsView,
    SettingsEdit,
    UserView,
    UserEdit,
    AuditView,
    ToolsRun,
    TemplateEdit
}

public enum BuiltInRole
{
    /// <summary>
    /// Listed from most to least privileged.
    /// </summary>
    SuperAdmin,
    Administrator,
    Operator,
    ReadOnly
}

/// <summary>
/// Changing the mode does not re-encrypt existing secrets, so data written under one mode needs
/// that mode to read it.
/// </summary>
public enum SecretProtectionMode
{
    /// <summary>Encrypt with Windows DPAPI (CurrentUser / LocalMachine).</summary>
    WindowsDpapi,
    /// <summary>Encrypt with 256-bit AES using a key file kept outside the database.</summary>
    AesKeyFile
}
