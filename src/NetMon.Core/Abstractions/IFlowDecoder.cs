using NetMon.Core.Domain.Entities;

namespace NetMon.Core.Abstractions;

/// <summary>Decodes one received flow export datagram into flow records.</summary>
public interface IFlowDecoder
{
    /// <summary>
    /// A ReadOnlySpan cannot outlive the call, so decoded records must copy any bytes they keep.
    /// </summary>
    IReadOnlyList<NetFlowRecord> Decode(ReadOnlySpan<byte> datagram, string exporterIp, DateTime receivedUtc);
}
