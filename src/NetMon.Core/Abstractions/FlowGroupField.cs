namespace NetMon.Core.Abstractions;

/// <summary>
/// Field by which flow records are grouped.
/// </summary>
public enum FlowGroupField
{
    /// <summary>
    /// Explicit values keep the grouping stable if members are reordered or persisted as numbers.
    /// </summary>
    SourceIp = 0,
    DestinationIp = 1,
    Conversation = 2,
    Protocol = 3,
    Application = 4,
    DestinationPort = 5,
    SourceAsn = 6,
    DestinationAsn = 7,
}
