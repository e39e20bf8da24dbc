using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;
using NetMon.Infrastructure.Snmp;

namespace NetMon.Infrastructure.Listeners;

/// <summary>
/// Receives SNMP notifications on UDP: v1 Trap-PDUs, v2c traps and informs (each inform is answered
/// with a Response PDU as soon as it decodes), and v3 traps sent noAuthNoPriv. Authenticated or
/// encrypted v3 notifications and v3 informs are dropped: no USM user is configured for a
/// receiver. Each notification becomes a <see cref="TrapEntry"/>: the device is the one whose
/// address is the datagram's source, the trap OID is snmpTrapOID.0, or for v1 the OID RFC 3584
/// derives from enterprise, generic and specific trap, and the name comes from an
/// <see cref="IMibResolver"/> when one is registered. The entry goes through
/// <see cref="IAlertEngine.EvaluateTrapAsync"/> first (when registered), which sets
/// <see cref="TrapEntry.AlertId"/> in memory, then is stored and announced as a
/// <see cref="TrapReceivedEvent"/>.
/// <para>
/// Configuration <c>Listeners:Traps</c>: <c>Enabled</c> (default true), <c>UdpPort</c> (default
/// 162), <c>BindAddress</c> (default all IPv4 addresses), as the other listeners. The socket is
/// bound when the host starts, so notifications sent once it has started are received; a port that
/// cannot be bound is logged and leaves the listener off. A queue decouples the socket from
/// storage; when it is full, new datagrams are dropped.
/// </para>
/// </summary>
public sealed class TrapListener(
    IConfiguration configuration,
    IServiceScopeFactory scopeFactory,
    IEventBus events,
    IClock clock,
    ILogger<TrapListener> logger) : BackgroundService
{
    private const int DefaultPort = 162;
    private const string SysUpTime = "1.3.6.1.2.1.1.3.0";
    private const string SnmpTrapOid = "1.3.6.1.6.3.1.1.4.1.0";
    private const string SnmpTrapEnterprise = "1.3.6.1.6.3.1.1.4.3.0";
    /// <summary>snmpTraps: the generic traps are its arcs 1 to 6 (coldStart to egpNeighborLoss).</summary>
    private const string SnmpTraps = "1.3.6.1.6.3.1.1.5";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly Channel<UdpReceiveResult> _queue = Channel.CreateBounded<UdpReceiveResult>(
        new BoundedChannelOptions(10_000) { FullMode = BoundedChannelFullMode.DropWrite, SingleReader = true });

    private UdpClient? _udp;

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        var section = configuration.GetSection("Listeners:Traps");
        if (!section.GetValue("Enabled", true))
        {
            return Task.CompletedTask;
        }
        _udp = UdpListening.Bind(section, "UdpPort", DefaultPort, "SNMP trap", logger);
        return _udp is null ? Task.CompletedTask : base.StartAsync(cancellationToken);
    }

    public override void Dispose()
    {
        _udp?.Dispose();
        base.Dispose();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var udp = _udp!;
        var consumer = ConsumeAsync(udp, stoppingToken);
        await UdpListening.ReceiveAsync(udp, result => _queue.Writer.TryWrite(result), "SNMP trap", logger, stoppingToken);
        _queue.Writer.TryComplete();
        await consumer;
    }

    private async Task ConsumeAsync(UdpClient udp, CancellationToken ct)
    {
        try
        {
            while (await _queue.Reader.WaitToReadAsync(ct))
            {
                while (_queue.Reader.TryRead(out var datagram))
                {
                    try
                    {
                        await HandleAsync(udp, datagram.Buffer, datagram.RemoteEndPoint, ct);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        logger.LogWarning(ex, "A notification from {Source} could not be processed.", datagram.RemoteEndPoint.Address);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private async Task HandleAsync(UdpClient udp, byte[] datagram, IPEndPoint source, CancellationToken ct)
    {
        SnmpMessage message;
        try
        {
            message = SnmpMessage.Decode(datagram);
        }
        catch (BerException ex)
        {
            logger.LogDebug("A datagram from {Source} is not an SNMP message: {Reason}", source.Address, ex.Message);
            return;
        }

        var pdu = message.Pdu;
        var accepted = message.Version switch
        {
            SnmpVersion.V1 => pdu?.Type == SnmpPduType.TrapV1,
            SnmpVersion.V2c => pdu?.Type is SnmpPduType.TrapV2 or SnmpPduType.Inform,
            _ => pdu?.Type == SnmpPduType.TrapV2 && (message.Flags & (SnmpMessage.FlagAuth | SnmpMessage.FlagPriv)) == 0
        };
        if (!accepted)
        {
            logger.LogDebug("Dropped a {Version} {Pdu} from {Source}: not a notification this listener takes.",
                message.Version, pdu?.Type.ToString() ?? "encrypted PDU", source.Address);
            return;
        }

        if (pdu!.Type == SnmpPduType.Inform)
        {
            var response = new SnmpMessage
            {
                Version = message.Version,
                Community = message.Community,
                Pdu = new SnmpPdu { Type = SnmpPduType.Response, RequestId = pdu.RequestId, VarBinds = pdu.VarBinds }
            };
            await udp.SendAsync(response.Encode(), source, ct);
        }

        using var scope = scopeFactory.CreateScope();
        var services = scope.ServiceProvider;
        var entry = Build(message, pdu, source, services.GetService<IMibResolver>());

        var device = await services.GetRequiredService<IDeviceRepository>().GetByIpAsync(entry.SourceIp, ct);
        entry.DeviceId = device?.Id;
        entry.DeviceName = device?.Name;

        if (services.GetService<IAlertEngine>() is { } alerts)
        {
            try
            {
                await alerts.EvaluateTrapAsync(entry, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "Alert evaluation failed for the trap {TrapOid} from {Source}.", entry.TrapOid, entry.SourceIp);
            }
        }

        await services.GetRequiredService<ITrapRepository>().AppendAsync([entry], ct);
        events.Publish(new TrapReceivedEvent(entry.Id, entry.DeviceId, entry.SourceIp, entry.TrapOid ?? string.Empty));
    }

    private TrapEntry Build(SnmpMessage message, SnmpPdu pdu, IPEndPoint source, IMibResolver? mib)
    {
        var address = source.Address.IsIPv4MappedToIPv6 ? source.Address.MapToIPv4() : source.Address;
        var entry = new TrapEntry
        {
            ReceivedUtc = clock.UtcNow,
            SourceIp = address.ToString(),
            Version = message.Version,
            SecurityName = Encoding.UTF8.GetString(message.Version == SnmpVersion.V3 ? message.UserName : message.Community),
            IsInform = pdu.Type == SnmpPduType.Inform
        };

        List<SnmpVarBind> payload;
        if (pdu.Type == SnmpPduType.TrapV1)
        {
            // RFC 3584 3.1: a generic trap maps to snmpTraps.(generic + 1); an enterprise-specific
            // one (generic 6) to enterprise.0.specific.
            entry.TrapOid = pdu.GenericTrap is >= 0 and < 6
                ? $"{SnmpTraps}.{pdu.GenericTrap + 1}"
                : $"{pdu.Enterprise}.0.{pdu.SpecificTrap.ToString(CultureInfo.InvariantCulture)}";
            entry.EnterpriseOid = pdu.Enterprise;
            entry.GenericTrap = pdu.GenericTrap;
            entry.SpecificTrap = pdu.SpecificTrap;
            entry.UptimeTicks = pdu.TimeStamp;
            payload = pdu.VarBinds;
        }
        else
        {
            entry.UptimeTicks = pdu.VarBinds.FirstOrDefault(v => v.Oid == SysUpTime)?.AsInt64();
            entry.TrapOid = pdu.VarBinds.FirstOrDefault(v => v.Oid == SnmpTrapOid)?.AsString();
            entry.EnterpriseOid = pdu.VarBinds.FirstOrDefault(v => v.Oid == SnmpTrapEnterprise)?.AsString();
            payload = pdu.VarBinds.Where(v => v.Oid is not (SysUpTime or SnmpTrapOid or SnmpTrapEnterprise)).ToList();
        }

        entry.TrapName = entry.TrapOid is null ? null : mib?.ResolveName(entry.TrapOid);
        var items = payload.Select(v => new VarBindItem(v.Oid, mib?.ResolveName(v.Oid), v.Type.ToString(),
            v.IsError ? null : v.AsString())).ToList();
        entry.VarBindsJson = JsonSerializer.Serialize(items, Json);

        var values = string.Join(", ", items.Select(i => $"{i.Name ?? i.Oid}={i.Value}"));
        entry.Summary = (entry.TrapName ?? entry.TrapOid ?? "trap") + (values.Length > 0 ? ": " + values : string.Empty);
        entry.MappedSeverity = Severity(entry.TrapOid);
        return entry;
    }

    /// <summary>The generic traps by their weight; every other trap is informational.</summary>
    private static AlertSeverity Severity(string? trapOid) => trapOid switch
    {
        SnmpTraps + ".3" => AlertSeverity.Major,                                   // linkDown
        SnmpTraps + ".1" or SnmpTraps + ".2" or SnmpTraps + ".5" => AlertSeverity.Warning, // cold/warm start, authenticationFailure
        SnmpTraps + ".6" => AlertSeverity.Minor,                                   // egpNeighborLoss
        _ => AlertSeverity.Info
    };

    /// <summary>One var bind in <see cref="TrapEntry.VarBindsJson"/>: name only when a MIB resolves it, value as text.</summary>
    private sealed record VarBindItem(string Oid, string? Name, string Type, string? Value);
}
