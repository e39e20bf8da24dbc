using NetMon.Core.Domain.Entities;

namespace NetMon.Core.Abstractions;

/// <summary>Parses a received syslog datagram into a normalized event.</summary>
public interface ISyslogParser
{
    /// <summary>
    /// The receive time is passed in rather than read here, so parsing does not depend on the
    /// clock.
    /// </summary>
    SyslogEntry Parse(string raw, string sourceIp, DateTime receivedUtc);
}
