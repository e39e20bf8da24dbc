namespace NetMon.Core.Domain.ValueObjects;

/// <summary>
/// Why an SNMP operation failed, so a caller can do more than log a generic error: a timeout is worth a retry and a
/// suspect address, an authentication failure is not, and differs depending on which credential step rejected the
/// request.
/// </summary>
public enum SnmpErrorKind
{
    /// <summary>
    /// Unknown is fixed at 99 so kinds added later below it keep their numbers.
    /// </summary>
    None,
    /// <summary>Nothing answered within the timeout and retry budget.</summary>
    Timeout,
    /// <summary>The agent answered with a security failure.</summary>
    Authentication,
    /// <summary>The agent does not implement the requested OID.</summary>
    NoSuchObject,
    /// <summary>The agent answered with a real error (read-only community, encoding the agent rejected, etc).</summary>
    AgentError,
    /// <summary>The request could not be sent at all (bad address, unreachable, network error).</summary>
    Network,
    /// <summary>
    /// Cancelled means the caller stopped the operation; it is not a device failure and needs no
    /// retry.
    /// </summary>
    Cancelled,
    Unknown = 99
}
