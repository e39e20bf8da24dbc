/*
 * Flat records for flow data. FlowRecordDto.From copies a NetFlowRecord entity field by field,
 * takes the device name through its Device reference, and rounds the two derived metrics.
 * FlowTrendDto pairs a list of trend points with one bucket width in seconds.
 */
using System;
using System.Collections.Generic;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>
/// DeviceName is null whenever the source record's Device is null, even if DeviceId is set.
/// </summary>
public sealed record FlowRecordDto(
    long Id,
    string ExporterIp,
    int? DeviceId,
    string? DeviceName,
    FlowProtocol Protocol,
    DateTime ReceivedUtc,
    DateTime FlowStartUtc,
    DateTime FlowEndUtc,
    string SourceIp,
    string DestinationIp,
    int SourcePort,
    int DestinationPort,
    int IpProtocol,
    long Packets,
    long Bytes,
    int SamplingRate,
    int? InputIfIndex,
    int? OutputIfIndex,
    int? InputInterfaceId,
    int? OutputInterfaceId,
    FlowDirection Direction,
    int? TypeOfService,
    int? TcpFlags,
    string? NextHopIp,
    int? SourceAsn,
    int? DestinationAsn,
    int? VlanId,
    string? ApplicationName,
    string? SourceHostname,
    string? DestinationHostname,
    double DurationSeconds,
    double BitsPerSecond)
{
    /// <summary>
    /// Arguments are positional and must follow the constructor's parameter order. Swapping two
    /// same-typed values, such as the two ports or the two ASNs, still compiles. Duration is
    /// rounded to three decimals (1.23456 becomes 1.235) and the rate to two (1234.5678 becomes
    /// 1234.57).
    /// </summary>
    public static FlowRecordDto From(NetFlowRecord record) => new(
        record.Id,
        record.ExporterIp,
        record.DeviceId,
        record.Device?.Name,
        record.Protocol,
        record.ReceivedUtc,
        record.FlowStartUtc,
        record.FlowEndUtc,
        record.SourceIp,
        record.DestinationIp,
        record.SourcePort,
        record.DestinationPort,
        record.IpProtocol,
        record.Packets,
        record.Bytes,
        record.SamplingRate,
        record.InputIfIndex,
        record.OutputIfIndex,
        record.InputInterfaceId,
        record.OutputInterfaceId,
        record.Direction,
        record.TypeOfService,
        record.TcpFlags,
        record.NextHopIp,
        record.SourceAsn,
        record.DestinationAsn,
        record.VlanId,
        record.ApplicationName,
        record.SourceHostname,
        record.DestinationHostname,
        Math.Round(record.DurationSeconds, 3),
        Math.Round(record.BitsPerSecond, 2));
}

/// <summary>
/// BucketSeconds is the single bucket width stated for the whole Points list.
/// </summary>
public sealed record FlowTrendDto(
    int BucketSeconds,
    IReadOnlyList<FlowTrendPointDto> Points);

/// <summary>
/// One trend bucket: its start, the bytes and flows counted in it, and the bytes as an average
/// rate over the bucket.
/// </summary>
public sealed record FlowTrendPointDto(
    DateTime BucketStartUtc,
    long Bytes,
    long Flows,
    double BitsPerSecond);
