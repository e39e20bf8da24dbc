namespace NetMon.Core.Common;

/// <summary>
/// Which credential a device-scoped SSH terminal session authenticates with —
/// <see cref="StoredCredential"/> uses the device's saved SSH credential;
/// <see cref="TypedPassword"/> uses a one-time password typed at session start instead,
/// for this session only and never persisted.
/// </summary>
public enum SshTerminalLogin
{
    /// <summary>
    /// TypedPassword is zero, so an unset value defaults to the password prompt.
    /// </summary>
    TypedPassword = 0,
    StoredCredential = 1,
}
