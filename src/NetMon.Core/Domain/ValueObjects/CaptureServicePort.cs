/*
 * Immutable record, compared by value, of a port's protocol, service name, packet count and byte
 * count.
 */
namespace NetMon.Core.Domain.ValueObjects;

public sealed record CaptureServicePort(
    int Port,
    string Protocol,
    string ServiceName,
    long Packets,
    long Bytes);
