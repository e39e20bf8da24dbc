namespace NetMon.Services.Terminal;

/// <summary>
/// Where an SSH connection to a device is dialled.
/// </summary>
public static class TunnelSession
{
    /// <summary>
    /// The host as a socket dials it: trimmed, and an IPv6 literal without its brackets. Null when
    /// it is blank or neither an IP address nor a DNS host name, so nothing else is dialled.
    /// </summary>
    public static string? DialHost(string? host)
    {
        var trimmed = host?.Trim();
        if (trimmed is ['[', .., ']']) trimmed = trimmed[1..^1];
        return Uri.CheckHostName(trimmed) is UriHostNameType.IPv4 or UriHostNameType.IPv6 or UriHostNameType.Dns
            ? trimmed
            : null;
    }
}
