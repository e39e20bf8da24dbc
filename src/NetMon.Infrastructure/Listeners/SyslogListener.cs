using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;

namespace NetMon.Infrastructure.Listeners;

/// <summary>
/// Receives syslog over UDP (<c>Listeners:Syslog</c>: <c>Enabled</c>, default true;
/// <c>UdpPort</c>, default 514; <c>BindAddress</c>, default all addresses). Each datagram is one
/// message, read as UTF-8 and stamped with the receive time. A queue decouples the socket from
/// storage: whatever has arrived is parsed and handled as one batch, matched to a device by source
/// address, appended, then run through <see cref="IAlertEngine.EvaluateSyslogAsync"/> when the
/// alert engine is registered (it needs the stored id, and sets <see cref="SyslogEntry.AlertId"/>,
/// which is then saved), and finally announced with a <see cref="SyslogReceivedEvent"/>. When the
/// queue is full, new datagrams are dropped. A port that cannot be bound is logged, and the
/// listener stays off.
/// </summary>
public sealed class SyslogListener(
    IConfiguration configuration,
    ISyslogParser parser,
    IServiceScopeFactory scopeFactory,
    IServiceProvider services,
    IEventBus events,
    IClock clock,
    ILogger<SyslogListener> logger) : BackgroundService
{
    private const int DefaultPort = 514;
    private const int MaxBatch = 500;

    private readonly Channel<(string Raw, string SourceIp, DateTime ReceivedUtc)> _queue =
        Channel.CreateBounded<(string, string, DateTime)>(new BoundedChannelOptions(10_000)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
            SingleReader = true,
        });

    /// <summary>Registered by the Services layer; null without it.</summary>
    private IAlertEngine? _alertEngine;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var section = configuration.GetSection("Listeners:Syslog");
        if (!section.GetValue("Enabled", true))
        {
            return;
        }

        using var udp = UdpListening.Bind(section, "UdpPort", DefaultPort, "syslog", logger);
        if (udp is null)
        {
            return;
        }

        _alertEngine = services.GetService<IAlertEngine>();
        var consumer = ConsumeAsync(stoppingToken);
        await UdpListening.ReceiveAsync(udp, result =>
            _queue.Writer.TryWrite((Encoding.UTF8.GetString(result.Buffer), UdpListening.SourceIp(result), clock.UtcNow)),
            "syslog", logger, stoppingToken);
        _queue.Writer.TryComplete();
        await consumer;
    }

    private async Task ConsumeAsync(CancellationToken ct)
    {
        try
        {
            while (await _queue.Reader.WaitToReadAsync(ct))
            {
                var batch = new List<SyslogEntry>();
                while (batch.Count < MaxBatch && _queue.Reader.TryRead(out var item))
                {
                    batch.Add(parser.Parse(item.Raw, item.SourceIp, item.ReceivedUtc));
                }
                try
                {
                    await StoreAsync(batch, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogError(ex, "Storing {Count} syslog messages failed.", batch.Count);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private async Task StoreAsync(List<SyslogEntry> batch, CancellationToken ct)
    {
        using (var scope = scopeFactory.CreateScope())
        {
            var devices = scope.ServiceProvider.GetRequiredService<IDeviceRepository>();
            foreach (var source in batch.GroupBy(e => e.SourceIp))
            {
                var device = await devices.GetByIpAsync(source.Key, ct);
                foreach (var entry in source)
                {
                    entry.DeviceId = device?.Id;
                    entry.DeviceName = device?.Name;
                }
            }
            await scope.ServiceProvider.GetRequiredService<ISyslogRepository>().AppendAsync(batch, ct);
        }

        if (_alertEngine is { } alertEngine)
        {
            var tagged = new List<SyslogEntry>();
            foreach (var entry in batch)
            {
                try
                {
                    await alertEngine.EvaluateSyslogAsync(entry, ct);
                    if (entry.AlertId is not null) tagged.Add(entry);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogError(ex, "Alert evaluation of syslog message {Id} failed.", entry.Id);
                }
            }

            if (tagged.Count > 0)
            {
                // A fresh scope: the entries are saved whole, without the device the first scope
                // attached to them.
                using var scope = scopeFactory.CreateScope();
                var entries = scope.ServiceProvider.GetRequiredService<IRepository<SyslogEntry>>();
                foreach (var entry in tagged)
                {
                    entry.Device = null;
                    entries.Update(entry);
                }
                await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync(ct);
            }
        }

        foreach (var entry in batch)
        {
            events.Publish(new SyslogReceivedEvent(entry.Id, entry.DeviceId, entry.SourceIp, entry.Severity, entry.Message));
        }
    }
}
