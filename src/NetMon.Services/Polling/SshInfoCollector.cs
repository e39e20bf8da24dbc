using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;
namespace NetMon.Services.Polling;

/// <summary>
/// Logs into devices over SSH with the configured CLI credential and reads the identity from the shell itself.
///
/// <para>It connects to the device's SSH port, or to port 22 when none is set.</para>
///
/// <para>It collects only what the connection actually says -- hostname, model, the version and (where the software prints one) serial, uptime -- and simply declines when the
/// credential does not get a shell.</para>
/// </summary>
internal sealed class SshInfoCollector : IMetricCollector
{
    private readonly ISshIdentityProbe _probe;
    private readonly Microsoft.Extensions.Logging.ILogger<SshInfoCollector> _logger;
    private const int TimeoutMs = 12_000;

    public SshInfoCollector(ISshIdentityProbe probe, Microsoft.Extensions.Logging.ILogger<SshInfoCollector> logger)
    {
        _probe = probe;
        _logger = logger;
    }

    public string Name => "ssh-info";

    public int Order => 15;

    public bool AppliesTo(CollectorContext context)
    {
        // A device with an SNMP target is left to the SNMP collectors; this is the CLI fallback for the rest.
        if (context.SnmpTarget is not null)
        {
            return false;
        }

        var cli = context.CliCredential;
        // Needs a username plus a password or a private key; an enable password alone does not
        // qualify.
        return cli is not null && !string.IsNullOrWhiteSpace(cli.Username) && (!string.IsNullOrEmpty(cli.Password) || !string.IsNullOrEmpty(cli.PrivateKeyPem));
    }

    public async Task CollectAsync(CollectorContext context)
    {
        var device = context.Device;
        // Non-null only because AppliesTo already required a credential; calling this without
        // AppliesTo returning true breaks that.
        var cli = context.CliCredential!;

        // A port of zero or less falls back to 22.
        var endpoint = new SshConnection(device.IpAddress, device.SshPort > 0 ? device.SshPort : 22,
            cli.Username, cli.Password, cli.PrivateKeyPem, cli.PrivateKeyPassphrase, cli.EnablePassword, TimeoutMs);

        SshIdentity? identity;
        try
        {
            identity = await _probe.IdentifyAsync(endpoint, context.CancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that a stopped poll is not recorded as a device failure
            // note.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is recorded as a note under this collector's name and leaves Facts
            // and metrics untouched.
            context.Result.CollectorNotes[Name] = $"ssh unavailable: {ex.Message}";
            _logger.LogDebug(ex, "SSH information collection failed for {Device}.", device.Name);
            return;
        }

        // A null identity, unlike an exception, means the connection worked but the credential did
        // not get a shell.
        if (identity is null)
        {
            context.Result.CollectorNotes[Name] = "the CLI credential did not authenticate";
            return;
        }

        var result = context.Result;
        // Facts are replaced as a whole; Unknown vendor or category becomes null rather than a
        // reported value.
        result.Facts = new DeviceFacts
        {
            SysName = identity.Hostname,
            SysDescription = Describe(identity),
            Vendor = identity.Vendor == DeviceVendor.Unknown ? null : identity.Vendor,
            VendorName = identity.VendorName,
            Model = identity.Model,
            SerialNumber = identity.SerialNumber,
            SoftwareVersion = identity.SoftwareVersion,
            Category = identity.Category == DeviceCategory.Unknown ? null : identity.Category,
            UptimeSeconds = identity.UptimeSeconds
        };

        if (identity.CpuPercent is { } cpu)
        {
            result.AddMetric(MetricKind.CpuUtilizationPercent, cpu, MetricValueSemantics.Gauge, MetricUnit.Percent);
        }
        if (identity.MemoryUsedPercent is { } memory)
        {
            result.AddMetric(MetricKind.MemoryUsedPercent, memory, MetricValueSemantics.Gauge, MetricUnit.Percent);
        }
        // Uptime goes out both as a fact and as a metric.
        if (identity.UptimeSeconds is { } uptime)
        {
            result.AddMetric(MetricKind.UptimeSeconds, uptime, MetricValueSemantics.Gauge, MetricUnit.Seconds);
        }

        result.CollectorNotes[Name] = identity.Evidence ?? "read over SSH";
    }

    private static string? Describe(SshIdentity identity)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(identity.VendorName)) parts.Add(identity.VendorName!);
        if (!string.IsNullOrWhiteSpace(identity.Model)) parts.Add(identity.Model!);
        if (!string.IsNullOrWhiteSpace(identity.SoftwareVersion)) parts.Add(identity.SoftwareVersion!);

        // For example, vendor "V", model "M1" and version "2.0" give "V M1 2.0 (read over SSH)";
        // when all three are blank the result is null.
        return parts.Count == 0 ? null : string.Join(" ", parts) + " (read over SSH)";
    }
}
