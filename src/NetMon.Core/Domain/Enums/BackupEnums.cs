namespace NetMon.Core.Domain.Enums;

public enum ConfigBackupMethod
{
    Ssh,
    RouterOsApi,
    Telnet,
    HttpApi,
    SnmpTftp
}

public enum ConfigBackupStatus
{
    /// <summary>
    /// Unchanged and Changed both follow a successful fetch; they record whether the content
    /// differed from the previous backup.
    /// </summary>
    Pending,
    Succeeded,
    Failed,
    Unchanged,
    Changed,
    Skipped,

    /// <summary>The fetch ran but the device returned no configuration, so nothing was stored.</summary>
    NoConfigReturned
}

public enum ConfigKind
{
    /// <summary>
    /// Which configuration was fetched; not every backup method can supply every kind.
    /// </summary>
    Running,
    Startup,
    Export,
    Backup
}
