/*
 * Runs up to three UDP receive loops that feed one bounded queue, and one consumer that drains it.
 * Each receive callback only enqueues the raw datagram with its source address and the clock's
 * time. Decoding happens on the consumer, in batches of datagrams. Each batch is stored through a
 * fresh DI scope, in which the flow-source devices are looked up once. The consumer is started
 * before the receive loops and awaited after the writer is completed, so it ends once the queue is
 * empty or the token is cancelled.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;

namespace NetMon.Infrastructure.Listeners;

/// <summary>
/// Receives flow exports over UDP (<c>Listeners:Flow</c>: <c>Enabled</c>, default true;
/// <c>NetFlowPort</c> 2055, <c>IpfixPort</c> 4739, <c>SFlowPort</c> 6343, the ports the Traffic
/// page names, 0 turning one off; <c>BindAddress</c>, default all addresses). The decoder tells
/// the protocols apart by their version field, so any port takes any of them. Whatever has
/// arrived is decoded and stored as one batch; only records from an exporter whose address is
/// that of a device enabled as a flow source are kept, with the device's id and the interface
/// rows their ifIndexes resolve to. When the queue is full, new datagrams are dropped.
/// </summary>
public sealed class FlowListener(
    IConfiguration configuration,
    IFlowDecoder decoder,
    IServiceScopeFactory scopeFactory,
    IClock clock,
    ILogger<FlowListener> logger) : BackgroundService
{
    /// <summary>
    /// Counts datagrams, not records: 200 datagrams carrying 30 records each reach StoreAsync as
    /// 6,000 records.
    /// </summary>
    private const int MaxBatch = 200;

    /// <summary>
    /// Items hold undecoded bytes, so a datagram dropped on a full queue costs no decoding;
    /// SingleReader matches the one ConsumeAsync loop.
    /// </summary>
    private readonly Channel<(byte[] Datagram, string ExporterIp, DateTime ReceivedUtc)> _queue =
        Channel.CreateBounded<(byte[], string, DateTime)>(new BoundedChannelOptions(10_000)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
            SingleReader = true,
        });

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var section = configuration.GetSection("Listeners:Flow");
        if (!section.GetValue("Enabled", true))
        {
            return;
        }

        // Sockets for which Bind returns null are left out; with none left, the listener does
        // nothing.
        var sockets = new (string PortKey, int DefaultPort, string Name)[] { ("NetFlowPort", 2055, "NetFlow"), ("IpfixPort", 4739, "IPFIX"), ("SFlowPort", 6343, "sFlow") }
            .Select(p => (Udp: UdpListening.Bind(section, p.PortKey, p.DefaultPort, p.Name, logger), p.Name))
            .Where(s => s.Udp is not null)
            .ToList();
        if (sockets.Count == 0)
        {
            return;
        }

        try
        {
            // Started first, so the queue is drained while the receive loops run.
            var consumer = ConsumeAsync(stoppingToken);
            await Task.WhenAll(sockets.Select(s => UdpListening.ReceiveAsync(s.Udp!, result =>
                _queue.Writer.TryWrite((result.Buffer, UdpListening.SourceIp(result), clock.UtcNow)),
                s.Name, logger, stoppingToken)));
            // Completing the writer makes WaitToReadAsync return false once the queue is empty,
            // which ends the consumer awaited next.
            _queue.Writer.TryComplete();
            await consumer;
        }
        finally
        {
            foreach (var socket in sockets) socket.Udp!.Dispose();
        }
    }

    private async Task ConsumeAsync(CancellationToken ct)
    {
        try
        {
            while (await _queue.Reader.WaitToReadAsync(ct))
            {
                var records = new List<NetFlowRecord>();
                // Stops at 200 datagrams or when the queue is empty, whichever comes first.
                for (var i = 0; i < MaxBatch && _queue.Reader.TryRead(out var item); i++)
                {
                    records.AddRange(decoder.Decode(item.Datagram, item.ExporterIp, item.ReceivedUtc));
                }
                try
                {
                    await StoreAsync(records, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The batch is lost, and the loop goes on with the next one.
                    logger.LogError(ex, "Storing {Count} flow records failed.", records.Count);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private async Task StoreAsync(List<NetFlowRecord> records, CancellationToken ct)
    {
        if (records.Count == 0)
        {
            return;
        }
        using var scope = scopeFactory.CreateScope();
        var devices = scope.ServiceProvider.GetRequiredService<IDeviceRepository>();
        var interfaces = scope.ServiceProvider.GetRequiredService<IInterfaceRepository>();

        var sources = new Dictionary<string, int>();
        // Loaded once per batch; TryAdd keeps the first device when two share an address.
        foreach (var device in await devices.FindAsync(d => d.IsFlowSourceEnabled && !d.IsDeleted, ct))
        {
            sources.TryAdd(device.IpAddress, device.Id);
        }

        var kept = new List<NetFlowRecord>();
        var ifIndexes = new Dictionary<int, Dictionary<int, int>>();
        foreach (var record in records)
        {
            if (!sources.TryGetValue(record.ExporterIp, out var deviceId))
            {
                continue;
            }
            if (!ifIndexes.TryGetValue(deviceId, out var rows))
            {
                rows = new Dictionary<int, int>();
                // Rows are fetched once per device per batch; for a repeated IfIndex the first row
                // wins, and an ifIndex with no row leaves its interface id null.
                foreach (var row in await interfaces.ListByDeviceAsync(deviceId, includeAbsent: false, ct)) rows.TryAdd(row.IfIndex, row.Id);
                ifIndexes[deviceId] = rows;
            }
            record.DeviceId = deviceId;
            record.InputInterfaceId = record.InputIfIndex is { } input && rows.TryGetValue(input, out var inputId) ? inputId : null;
            record.OutputInterfaceId = record.OutputIfIndex is { } output && rows.TryGetValue(output, out var outputId) ? outputId : null;
            kept.Add(record);
        }
        await scope.ServiceProvider.GetRequiredService<IFlowRepository>().AppendAsync(kept, ct);
    }
}
