using NetMon.Core.Abstractions;

namespace NetMon.Infrastructure;

/// <summary>The system clock.</summary>
public sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}
