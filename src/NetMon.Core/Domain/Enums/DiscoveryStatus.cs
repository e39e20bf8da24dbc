/*
 * Lists the five states a discovery can report: waiting, running, or one of three end states.
 */
namespace NetMon.Core.Domain.Enums;

public enum DiscoveryStatus
{
    Pending,
    Running,
    Completed,
    Failed,
    Cancelled
}
