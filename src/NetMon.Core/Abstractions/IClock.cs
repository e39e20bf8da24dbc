/*
 * Exposes the current UTC time behind an interface so callers can substitute it.
 */
namespace NetMon.Core.Abstractions;

public interface IClock
{
    DateTime UtcNow { get; }
}
