/*
 * Turns one finished poll of a device into stored rows and then into notifications, all inside the
 * caller's scope. PersistAsync first changes the tracked device (facts, status) and its interface
 * rows, and saves once so that new interface rows get ids. It then builds metric samples and
 * replaces the network tables against those ids, saves again if any table was written, and stores
 * neighbour links. The status and interface changes found along the way are held in a returned
 * tuple and local lists. They are sent as events, alert checks and monitor log entries only after
 * the saves, ending with a DevicePolled event.
 */
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Services.Polling;

/// <summary>
/// Stores one <see cref="DeviceCollectionResult"/> (scoped; only <see cref="PollingEngine"/> calls
/// it, from the scope it loaded the device in): the facts and the up/down status onto the device,
/// the interface rows with their counter-to-rate deltas, the metric samples, the ARP, route, VLAN
/// and routing-neighbour tables, and the LLDP/CDP neighbours as topology links. Then it tells the
/// rest of NetMon: DeviceStatusChanged, InterfaceStatusChanged and DevicePolled events, the alert
/// engine (used when one is registered) and the monitor log.
/// </summary>
public sealed class CollectionPersister
{
    /// <summary>
    /// The number of values a 32-bit counter can hold (2^32); Delta adds it when a 32-bit counter
    /// has wrapped past its maximum.
    /// </summary>
    private const double Counter32Span = 4294967296d;

    private readonly IDeviceRepository _devices;
    private readonly IInterfaceRepository _interfaces;
    private readonly IMetricRepository _metrics;
    private readonly INetworkTableRepository _tables;
    private readonly ITopologyRepository _topology;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMonitorLogWriter _monitorLog;
    private readonly IEventBus _events;
    private readonly ILogger<CollectionPersister> _logger;
    /// <summary>
    /// Null when no alert engine is registered; PersistAsync then skips every alert evaluation.
    /// </summary>
    private readonly IAlertEngine? _alerts;

    public CollectionPersister(IDeviceRepository devices, IInterfaceRepository interfaces, IMetricRepository metrics,
        INetworkTableRepository tables, ITopologyRepository topology, IUnitOfWork unitOfWork,
        IMonitorLogWriter monitorLog, IEventBus events, ILogger<CollectionPersister> logger, IAlertEngine? alerts = null)
    {
        _devices = devices;
        _interfaces = interfaces;
        _metrics = metrics;
        _tables = tables;
        _topology = topology;
        _unitOfWork = unitOfWork;
        _monitorLog = monitorLog;
        _events = events;
        _logger = logger;
        _alerts = alerts;
    }

    /// <summary>
    /// <paramref name="device"/> is the row this scope loaded (tracked), so its changes, and those the
    /// collectors made to tracked rows such as custom OIDs, are saved here.
    /// <paramref name="downAfterFailures"/> is how many failed polls in a row mark the device Down.
    /// </summary>
    public async Task PersistAsync(Device device, DeviceCollectionResult result, int downAfterFailures, CancellationToken ct = default)
    {
        // An unset completion time falls back to the clock. This one timestamp is then used for
        // the device, interfaces, samples and tables, so they all carry the same poll time.
        var now = result.CompletedUtc == default ? DateTime.UtcNow : result.CompletedUtc;

        ApplyFacts(device, result, now);
        // A zero or negative threshold is raised to 1, so with such a setting the first failed
        // poll marks the device Down.
        var statusChange = ApplyStatus(device, result, Math.Max(1, downAfterFailures), now);

        var interfaceChanges = new List<(NetworkInterface Interface, InterfaceOperStatus From, InterfaceOperStatus To)>();
        var interfaceSamples = new List<(NetworkInterface Interface, MetricKind Kind, double Value)>();
        // Absent rows are loaded too, so an ifIndex that reappears reuses its old row and totals.
        // UpsertInterfacesAsync appends new rows to this same list, so the lookups built below
        // include them.
        var rows = (await _interfaces.ListByDeviceAsync(device.Id, includeAbsent: true, ct)).ToList();
        // When interfaces were not collected, no row is touched, none is marked absent and no
        // interface status change is recorded.
        if (result.InterfacesCollected)
        {
            await UpsertInterfacesAsync(device, result.Interfaces, rows, now, interfaceChanges, interfaceSamples, ct);
        }

        // Saved before the samples and tables, so a new interface row has the id they refer to.
        await _unitOfWork.SaveChangesAsync(ct);

        // Built after the save so rows added this poll already carry their database ids; for a
        // duplicated ifIndex the first row wins.
        var byIfIndex = rows.GroupBy(i => i.IfIndex).ToDictionary(g => g.Key, g => g.First());
        // The same sample list is appended to storage and later handed to the alert engine, so
        // alerts judge exactly what was stored.
        var samples = BuildSamples(device, result, byIfIndex, interfaceSamples, now);
        await _metrics.AppendAsync(samples, ct);

        await StoreTablesAsync(device, result, byIfIndex, rows, now, ct);

        // Events go out only after the rows and tables are saved.
        if (statusChange is { } change)
        {
            _events.Publish(new DeviceStatusChangedEvent(device.Id, device.Name, device.IpAddress, change.From, change.To, change.Reason));
        }
        foreach (var (iface, from, to) in interfaceChanges)
        {
            _events.Publish(new InterfaceStatusChangedEvent(device.Id, iface.Id, iface.DisplayName, from, to));
        }

        if (_alerts is not null)
        {
            if (statusChange is { } alertChange)
            {
                await _alerts.EvaluateDeviceStatusAsync(device, alertChange.From, alertChange.To, alertChange.Reason, ct);
            }
            // Alerts run only for monitored interfaces, while the InterfaceStatusChanged events
            // above are published for every change.
            foreach (var (iface, from, to) in interfaceChanges.Where(c => c.Interface.IsMonitored))
            {
                await _alerts.EvaluateInterfaceStatusAsync(device, iface, from, to, ct);
            }
            // Runs for every persisted result whenever an alert engine exists, whether or not a
            // status changed.
            await _alerts.EvaluateCollectionAsync(device, result, samples, ct);
        }

        if (result.Ping is { } ping)
        {
            // The ping is logged with the status as ApplyStatus left it, so a poll that turned the
            // device Down logs the ping as Down.
            await _monitorLog.WritePingAsync(device, ping, device.Status, ct);
        }
        if (statusChange is { } logChange)
        {
            await _monitorLog.WriteStatusChangeAsync(device, logChange.From, logChange.To, logChange.Reason, ct);
        }

        // Published for every persisted result, including skipped and failed ones.
        _events.Publish(new DevicePolledEvent(device.Id, result.Outcome, result.Duration, result.Metrics.Count));
    }

    /// <summary>Copies what the collectors learned onto the device; a fact they did not report keeps its stored value.</summary>
    private static void ApplyFacts(Device device, DeviceCollectionResult result, DateTime now)
    {
        // Set whatever the outcome, so a failed or skipped poll still counts as polled.
        device.LastPolledUtc = now;
        if (result.SnmpReachable)
        {
            device.LastSnmpSuccessUtc = now;
        }

        if (result.Ping is { } ping)
        {
            // Copied from any ping result that is present, whether the device answered or not.
            device.LastResponseMs = ping.AvgRttMs;
            device.LastPacketLossPercent = ping.PacketLossPercent;
            device.LastJitterMs = ping.JitterMs;
            device.LastTtl = ping.Ttl;
        }

        // With several readings of one kind, for example two CPUs at 12 and 87, the highest (87)
        // is stored; with none, the stored value stays.
        if (Highest(result, MetricKind.CpuUtilizationPercent) is { } cpu) device.LastCpuPercent = cpu;
        if (Highest(result, MetricKind.MemoryUsedPercent) is { } memory) device.LastMemoryPercent = memory;
        if (Highest(result, MetricKind.TemperatureCelsius) is { } temperature) device.LastTemperatureCelsius = temperature;

        if (result.Facts is not { } facts)
        {
            return;
        }

        device.SysName = facts.SysName ?? device.SysName;
        device.SysDescription = facts.SysDescription ?? device.SysDescription;
        device.SysObjectId = facts.SysObjectId ?? device.SysObjectId;
        device.SysContact = facts.SysContact ?? device.SysContact;
        device.SysLocation = facts.SysLocation ?? device.SysLocation;
        if (facts.UptimeSeconds is { } uptime)
        {
            device.UptimeSeconds = uptime;
            // Boot time is derived from the poll time; a poll ending at 12:00:00 with an uptime of
            // 3600 gives 11:00:00.
            device.LastBootUtc = now.AddSeconds(-uptime);
        }
        device.SerialNumber = facts.SerialNumber ?? device.SerialNumber;
        device.Model = facts.Model ?? device.Model;
        device.FirmwareVersion = facts.FirmwareVersion ?? device.FirmwareVersion;
        device.SoftwareVersion = facts.SoftwareVersion ?? device.SoftwareVersion;
        device.HardwareRevision = facts.HardwareRevision ?? device.HardwareRevision;
        device.MacAddress = facts.MacAddress ?? device.MacAddress;
        device.Vendor = facts.Vendor ?? device.Vendor;
        device.VendorName = facts.VendorName ?? device.VendorName;
        device.Category = facts.Category ?? device.Category;
    }

    /// <summary>
    /// The cast to double? makes Max return null on an empty sequence instead of throwing.
    /// </summary>
    private static double? Highest(DeviceCollectionResult result, MetricKind kind) =>
        result.Metrics.Where(m => m.Kind == kind).Select(m => (double?)m.Value).Max();

    /// <summary>
    /// An answer (Success, or PartialSuccess, which reads as Warning) makes the device Up at once; a
    /// failed poll only counts until <paramref name="downAfterFailures"/> failures in a row make it
    /// Down. A skipped poll changes nothing. Disabled and Maintenance are left alone, and a device
    /// already Down or DependencyDown stays so while it fails.
    /// </summary>
    private static (DeviceStatus From, DeviceStatus To, string? Reason)? ApplyStatus(Device device, DeviceCollectionResult result,
        int downAfterFailures, DateTime now)
    {
        DeviceStatus next;
        string? reason;
        switch (result.Outcome)
        {
            // Any answer resets the failure run at once, so a single success after several
            // failures brings the device back.
            case PollOutcome.Success or PollOutcome.PartialSuccess:
                device.LastSeenUtc = now;
                device.ConsecutiveFailures = 0;
                device.ConsecutiveSuccesses++;
                // A full success clears the stored error; a partial one keeps its message as the
                // reason for the Warning.
                device.LastErrorMessage = result.Outcome == PollOutcome.PartialSuccess ? result.ErrorMessage : null;
                next = result.Outcome == PollOutcome.Success ? DeviceStatus.Up : DeviceStatus.Warning;
                reason = result.Outcome == PollOutcome.Success ? "Responding" : result.ErrorMessage;
                break;

            // Neither the counters nor the error message change, so a skipped run does not break a
            // run of failures.
            case PollOutcome.Skipped or PollOutcome.Cancelled:
                return null;

            default:
                device.ConsecutiveSuccesses = 0;
                device.ConsecutiveFailures++;
                device.LastErrorMessage = result.ErrorMessage;
                // With a threshold of 3, failures 1 and 2 return null and failure 3 gives Down
                // with the reason "3 failed polls in a row: …". Later failures keep counting but
                // return null, because the device is already Down.
                if (device.ConsecutiveFailures < downAfterFailures
                    || device.Status is DeviceStatus.Down or DeviceStatus.DependencyDown)
                {
                    return null;
                }
                next = DeviceStatus.Down;
                reason = $"{device.ConsecutiveFailures} failed polls in a row: {result.ErrorMessage ?? result.Outcome.ToString()}";
                break;
        }

        // The counters and times above are already updated even when the status is held, for
        // example a success during Maintenance.
        if (device.Status == next || device.Status is DeviceStatus.Disabled or DeviceStatus.Maintenance)
        {
            return null;
        }

        var from = device.Status;
        // Maintenance is never overwritten here, so PreviousStatus keeps the status from before
        // the window; CollectAndPersistAsync swaps it back when the window ends.
        device.PreviousStatus = from;
        device.Status = next;
        device.StatusChangedUtc = now;
        return (from, next, reason);
    }

    /// <summary>
    /// Matches each snapshot to the device's row with the same ifIndex (adding a row for a new one),
    /// refreshes its description and state, and turns the counter deltas since the row's last read
    /// into rates and running totals. A 32-bit counter that went down wrapped; a 64-bit one that went
    /// down was reset, and gives no rate that poll. Rows the table no longer reports are marked absent.
    /// </summary>
    private async Task UpsertInterfacesAsync(Device device, IReadOnlyList<InterfaceSnapshot> snapshots, List<NetworkInterface> rows,
        DateTime now, List<(NetworkInterface, InterfaceOperStatus, InterfaceOperStatus)> changes,
        List<(NetworkInterface, MetricKind, double)> samples, CancellationToken ct)
    {
        // Shares row objects with the caller's list, so every change made here lands on the
        // tracked rows that the caller saves.
        var byIfIndex = rows.GroupBy(i => i.IfIndex).ToDictionary(g => g.Key, g => g.First());
        foreach (var snapshot in snapshots)
        {
            if (!byIfIndex.TryGetValue(snapshot.IfIndex, out var row))
            {
                // A new row starts with its previous state equal to its current one, so a newly
                // seen interface raises no status change or event.
                row = new NetworkInterface
                {
                    DeviceId = device.Id,
                    IfIndex = snapshot.IfIndex,
                    OperStatus = snapshot.OperStatus,
                    PreviousOperStatus = snapshot.OperStatus,
                    FirstSeenUtc = now,
                };
                await _interfaces.AddAsync(row, ct);
                // Added to the shared list and lookup so a repeated ifIndex in the same snapshot
                // list updates this row instead of adding another; its Id is set by the following
                // save.
                rows.Add(row);
                byIfIndex[row.IfIndex] = row;
            }
            else if (row.OperStatus != snapshot.OperStatus)
            {
                changes.Add((row, row.OperStatus, snapshot.OperStatus));
                row.PreviousOperStatus = row.OperStatus;
                row.OperStatus = snapshot.OperStatus;
                row.StatusChangedUtc = now;
            }

            // The name falls back to the description, then to the stored name, so a snapshot
            // without either keeps the old label.
            row.Name = snapshot.Name ?? snapshot.Description ?? row.Name;
            row.Description = snapshot.Description ?? row.Description;
            row.Alias = snapshot.Alias ?? row.Alias;
            row.TypeCode = snapshot.TypeCode;
            row.Type = (InterfaceType)snapshot.TypeCode;
            row.PhysicalAddress = snapshot.PhysicalAddress ?? row.PhysicalAddress;
            row.SpeedBps = snapshot.SpeedBps;
            row.Mtu = snapshot.Mtu ?? row.Mtu;
            row.Duplex = snapshot.Duplex;
            row.AdminStatus = snapshot.AdminStatus;
            // ifLastChange is the agent's uptime at the change, so the state's age is uptime minus it.
            row.LastChangeSeconds = snapshot.LastChangeTicks is { } ticks && device.UptimeSeconds is { } uptime && ticks / 100 <= uptime
                ? uptime - ticks / 100
                : row.LastChangeSeconds;
            // Address, VLAN and PoE come only with an inventory refresh; a poll without one keeps them.
            row.VlanId = snapshot.VlanId ?? row.VlanId;
            row.IpAddress = snapshot.IpAddress ?? row.IpAddress;
            row.SubnetMask = snapshot.SubnetMask ?? row.SubnetMask;
            // Unknown means the snapshot did not report PoE, so the stored state is kept.
            if (snapshot.PoeStatus != PoeStatus.Unknown) row.PoeStatus = snapshot.PoeStatus;
            row.PoePowerWatts = snapshot.PoePowerWatts ?? row.PoePowerWatts;
            // Brings back a row that an earlier poll marked absent.
            row.IsPresent = true;
            row.LastPolledUtc = now;

            // Runs after OperStatus is updated, so the IfOperStatus sample carries this poll's
            // state.
            ApplyCounters(row, snapshot, now, samples);
        }

        // Only rows still marked present and missing from this snapshot list are flipped; rows
        // added above are always in the reported set.
        var reported = snapshots.Select(s => s.IfIndex).ToHashSet();
        foreach (var row in rows.Where(r => r.IsPresent && !reported.Contains(r.IfIndex)))
        {
            row.IsPresent = false;
        }
    }

    private static void ApplyCounters(NetworkInterface row, InterfaceSnapshot snapshot, DateTime now,
        List<(NetworkInterface, MetricKind, double)> samples)
    {
        // The agent's read time is preferred over the poll time, so the rate uses the real
        // interval between reads.
        var at = snapshot.TimestampUtc == default ? now : snapshot.TimestampUtc;
        // A row that has never been read gives 0 seconds, so the first poll stores a baseline and
        // yields no rates.
        var seconds = row.LastCounterUtc is { } last ? (at - last).TotalSeconds : 0;
        // A switch between 32- and 64-bit counters makes the stored values incomparable.
        var comparable = seconds > 0 && row.UsingHighCapacityCounters == snapshot.HighCapacityCounters;
        var wide = snapshot.HighCapacityCounters;

        // A null delta skips that counter's rate, total and samples below; an increase of zero
        // still counts as a delta and gives a rate of 0.
        var inOctets = comparable ? Delta(row.LastInOctets, snapshot.InOctets, wide) : null;
        var outOctets = comparable ? Delta(row.LastOutOctets, snapshot.OutOctets, wide) : null;
        // Error, discard and packet counters are 32-bit in IF-MIB whatever the octet counters are.
        var inErrors = comparable ? Delta(row.LastInErrors, snapshot.InErrors, false) : null;
        var outErrors = comparable ? Delta(row.LastOutErrors, snapshot.OutErrors, false) : null;
        var inDiscards = comparable ? Delta(row.LastInDiscards, snapshot.InDiscards, false) : null;
        var outDiscards = comparable ? Delta(row.LastOutDiscards, snapshot.OutDiscards, false) : null;
        var crcErrors = comparable ? Delta(row.LastCrcErrors, snapshot.CrcErrors, false) : null;

        // A speed of zero or less leaves utilisation null, and then no utilisation sample is
        // added.
        var speed = row.EffectiveSpeedBps;
        if (inOctets is { } inBytes)
        {
            // 75,000,000 octets over 60 s give 75,000,000 × 8 / 60 = 10,000,000 b/s; on a
            // 100,000,000 b/s link that is 10 % utilisation.
            row.InBitsPerSecond = inBytes * 8 / seconds;
            row.InUtilizationPercent = speed > 0 ? Math.Round(100 * row.InBitsPerSecond.Value / speed, 2) : null;
            // The running total grows by the delta, truncated to a whole number.
            row.TotalInOctets += (long)inBytes;
            samples.Add((row, MetricKind.IfInBitsPerSecond, row.InBitsPerSecond.Value));
            if (row.InUtilizationPercent is { } inUse) samples.Add((row, MetricKind.IfInUtilizationPercent, inUse));
        }
        if (outOctets is { } outBytes)
        {
            row.OutBitsPerSecond = outBytes * 8 / seconds;
            row.OutUtilizationPercent = speed > 0 ? Math.Round(100 * row.OutBitsPerSecond.Value / speed, 2) : null;
            row.TotalOutOctets += (long)outBytes;
            samples.Add((row, MetricKind.IfOutBitsPerSecond, row.OutBitsPerSecond.Value));
            if (row.OutUtilizationPercent is { } outUse) samples.Add((row, MetricKind.IfOutUtilizationPercent, outUse));
        }
        if (inErrors is { } inErr)
        {
            // Both the raw count for the interval and the per-second rate are sampled.
            row.InErrorRate = inErr / seconds;
            row.TotalInErrors += (long)inErr;
            samples.Add((row, MetricKind.IfInErrors, inErr));
            samples.Add((row, MetricKind.IfInErrorRate, row.InErrorRate.Value));
        }
        if (outErrors is { } outErr)
        {
            row.OutErrorRate = outErr / seconds;
            row.TotalOutErrors += (long)outErr;
            samples.Add((row, MetricKind.IfOutErrors, outErr));
            samples.Add((row, MetricKind.IfOutErrorRate, row.OutErrorRate.Value));
        }
        if (inDiscards is { } inDisc)
        {
            row.InDiscardRate = inDisc / seconds;
            row.TotalInDiscards += (long)inDisc;
            samples.Add((row, MetricKind.IfInDiscards, inDisc));
        }
        if (outDiscards is { } outDisc)
        {
            row.OutDiscardRate = outDisc / seconds;
            row.TotalOutDiscards += (long)outDisc;
            samples.Add((row, MetricKind.IfOutDiscards, outDisc));
        }
        // CRC errors keep a total and a count sample but get no rate.
        if (crcErrors is { } crc)
        {
            row.TotalCrcErrors += (long)crc;
            samples.Add((row, MetricKind.IfCrcErrors, crc));
        }
        // Added for every snapshot, even when no counter delta could be formed.
        samples.Add((row, MetricKind.IfOperStatus, IfMibOperStatus(row.OperStatus)));

        // Stored after the deltas, so the next poll compares against this read; a counter this
        // read lacks stores null, and its next delta is null too.
        row.LastInOctets = Stored(snapshot.InOctets);
        row.LastOutOctets = Stored(snapshot.OutOctets);
        row.LastInErrors = Stored(snapshot.InErrors);
        row.LastOutErrors = Stored(snapshot.OutErrors);
        row.LastInDiscards = Stored(snapshot.InDiscards);
        row.LastOutDiscards = Stored(snapshot.OutDiscards);
        row.LastCrcErrors = Stored(snapshot.CrcErrors);
        row.LastInUnicastPackets = Stored(snapshot.InUcastPkts);
        row.LastOutUnicastPackets = Stored(snapshot.OutUcastPkts);
        row.LastCounterUtc = at;
        // Recording the counter width makes the next poll comparable again after a switch between
        // 32- and 64-bit counters.
        row.UsingHighCapacityCounters = snapshot.HighCapacityCounters;
    }

    /// <summary>
    /// The growth of a counter since <paramref name="previous"/>; null when either reading is missing
    /// or a 64-bit counter went down (a reset).
    /// </summary>
    private static double? Delta(long? previous, ulong? current, bool wide)
    {
        if (previous is not { } stored || current is not { } now)
        {
            return null;
        }

        // Reverses Stored: the long's bits are read back as the unsigned value, so 64-bit counters
        // above long.MaxValue survive the round trip.
        var before = unchecked((ulong)stored);
        if (now >= before)
        {
            return now - before;
        }

        // A 32-bit wrap: from 4,294,967,000 to 200 gives 200 + 4,294,967,296 − 4,294,967,000 =
        // 496. A 64-bit counter that drops gives null.
        return wide ? null : now + Counter32Span - before;
    }

    /// <summary>Stores a 64-bit counter bit for bit; <see cref="Delta"/> reads it back the same way.</summary>
    private static long? Stored(ulong? counter) => counter is { } value ? unchecked((long)value) : null;

    /// <summary>The IF-MIB ifOperStatus code that <see cref="MetricKind.IfOperStatus"/> stores.</summary>
    private static double IfMibOperStatus(InterfaceOperStatus status) => status switch
    {
        InterfaceOperStatus.Up => 1,
        InterfaceOperStatus.Down => 2,
        InterfaceOperStatus.Testing => 3,
        InterfaceOperStatus.Dormant => 5,
        InterfaceOperStatus.NotPresent => 6,
        InterfaceOperStatus.LowerLayerDown => 7,
        _ => 4,
    };

    /// <summary>
    /// The collectors' metrics (an ifIndex bound to the device's interface row) and the interface
    /// rates, all stamped with the device; samples of unmonitored interfaces are left out.
    /// </summary>
    private static List<MetricSample> BuildSamples(Device device, DeviceCollectionResult result,
        IReadOnlyDictionary<int, NetworkInterface> byIfIndex, List<(NetworkInterface Interface, MetricKind Kind, double Value)> interfaceSamples,
        DateTime now)
    {
        var samples = new List<MetricSample>();
        foreach (var metric in result.Metrics)
        {
            NetworkInterface? iface = null;
            // A metric whose ifIndex matches no row is kept without an interface id; one on an
            // unmonitored interface is dropped.
            if (metric.IfIndex is { } ifIndex && byIfIndex.TryGetValue(ifIndex, out var row))
            {
                if (!row.IsMonitored) continue;
                iface = row;
            }

            samples.Add(new MetricSample
            {
                DeviceId = device.Id,
                InterfaceId = iface?.Id,
                Kind = metric.Kind,
                Key = metric.Key,
                Value = metric.Value,
                TimestampUtc = metric.TimestampUtc,
                Rollup = RollupInterval.Raw,
            });
        }

        // The derived interface samples carry the poll time and no Key, and are filtered by
        // IsMonitored like collector metrics.
        samples.AddRange(interfaceSamples.Where(s => s.Interface.IsMonitored).Select(s => new MetricSample
        {
            DeviceId = device.Id,
            InterfaceId = s.Interface.Id,
            Kind = s.Kind,
            Value = s.Value,
            TimestampUtc = now,
            Rollup = RollupInterval.Raw,
        }));
        return samples;
    }

    /// <summary>
    /// Each table the collectors read replaces the stored one (routing neighbours are upserted);
    /// a table that was not read is left as it is. LLDP/CDP neighbours become topology links, the
    /// remote end resolved to a known device by its management address.
    /// </summary>
    private async Task StoreTablesAsync(Device device, DeviceCollectionResult result, IReadOnlyDictionary<int, NetworkInterface> byIfIndex,
        IReadOnlyList<NetworkInterface> rows, DateTime now, CancellationToken ct)
    {
        // Null when the entry has no ifIndex or the ifIndex has no row on this device.
        int? InterfaceId(int? ifIndex) => ifIndex is { } i && byIfIndex.TryGetValue(i, out var row) ? row.Id : null;

        var changed = false;
        if (result.ArpCollected)
        {
            // Entries without both an IP and a MAC are dropped before the replace.
            await _tables.ReplaceArpAsync(device.Id, result.ArpEntries
                .Where(a => !string.IsNullOrEmpty(a.IpAddress) && !string.IsNullOrEmpty(a.MacAddress))
                .Select(a => new ArpEntry
                {
                    IfIndex = a.IfIndex,
                    InterfaceId = InterfaceId(a.IfIndex),
                    IpAddress = a.IpAddress!,
                    MacAddress = a.MacAddress!,
                    EntryType = a.EntryType,
                    FirstSeenUtc = now,
                    LastSeenUtc = now,
                })
                .ToList(), ct);
            changed = true;
        }

        if (result.RoutesCollected)
        {
            // A route without a destination is stored with an empty string.
            await _tables.ReplaceRoutesAsync(device.Id, result.Routes
                .Select(r => new RouteEntry
                {
                    Destination = r.Destination ?? string.Empty,
                    PrefixLength = r.PrefixLength,
                    NextHop = r.NextHop,
                    IfIndex = r.IfIndex,
                    InterfaceId = InterfaceId(r.IfIndex),
                    Protocol = r.Protocol,
                    Metric = r.Metric,
                    RoutingTable = r.RoutingTable,
                    FirstSeenUtc = now,
                    LastSeenUtc = now,
                })
                .ToList(), ct);
            changed = true;
        }

        if (result.VlansCollected)
        {
            await _tables.ReplaceVlansAsync(device.Id, result.Vlans
                .Select(v => new VlanEntry
                {
                    VlanId = v.VlanId,
                    Name = v.Name,
                    Status = v.Status,
                    TaggedPorts = v.TaggedPorts,
                    UntaggedPorts = v.UntaggedPorts,
                    LastSeenUtc = now,
                })
                .ToList(), ct);
            changed = true;
        }

        // There is no collected flag here: an empty list writes nothing, and as an upsert it
        // removes no stored neighbour.
        if (result.RoutingNeighbors.Count > 0)
        {
            await _tables.UpsertRoutingNeighborsAsync(device.Id, result.RoutingNeighbors
                .Select(n => new RoutingNeighbor
                {
                    Protocol = n.Protocol,
                    NeighborId = n.NeighborId,
                    NeighborAddress = n.NeighborAddress,
                    IfIndex = n.IfIndex,
                    InterfaceId = InterfaceId(n.IfIndex),
                    State = n.State,
                    StateName = n.StateName,
                    RemoteAsn = n.RemoteAsn,
                    Area = n.Area,
                    UptimeSeconds = n.UptimeSeconds,
                    PrefixesReceived = n.PrefixesReceived,
                    PrefixesSent = n.PrefixesSent,
                    FirstSeenUtc = now,
                    LastSeenUtc = now,
                })
                .ToList(), ct);
            changed = true;
        }

        // The tables are saved only when one was written; topology links are handed to their own
        // repository after this save.
        if (changed)
        {
            await _unitOfWork.SaveChangesAsync(ct);
        }

        if (!result.NeighborsCollected)
        {
            return;
        }

        // The address-to-device map is read only when neighbours were collected.
        var devicesByIp = await _devices.MapIpToIdAsync(ct);
        var links = new List<TopologyLink>();
        foreach (var neighbor in result.Neighbors)
        {
            // The local port is found by ifIndex first, then by a case-insensitive name match;
            // with neither, the link has no local interface.
            var local = neighbor.LocalIfIndex is { } localIndex && byIfIndex.TryGetValue(localIndex, out var byIndex)
                ? byIndex
                : rows.FirstOrDefault(r => neighbor.LocalPortName is not null
                                           && string.Equals(r.Name, neighbor.LocalPortName, StringComparison.OrdinalIgnoreCase));
            // A management address that maps to this device itself leaves the remote device unset,
            // so a device never links to itself.
            int? remoteDeviceId = neighbor.RemoteManagementAddress is { } address && devicesByIp.TryGetValue(address, out var id) && id != device.Id
                ? id
                : null;
            int? remoteInterfaceId = null;
            if (remoteDeviceId is { } remoteId && neighbor.RemotePortName is { } remotePort)
            {
                // The remote device's interfaces are listed once for each neighbour with a
                // resolved device and a port name; the first case-insensitive name match is used.
                remoteInterfaceId = (await _interfaces.ListByDeviceAsync(remoteId, ct: ct))
                    .FirstOrDefault(i => string.Equals(i.Name, remotePort, StringComparison.OrdinalIgnoreCase))?.Id;
            }

            links.Add(new TopologyLink
            {
                LocalDeviceId = device.Id,
                LocalInterfaceId = local?.Id,
                LocalPortName = neighbor.LocalPortName ?? local?.Name,
                RemoteDeviceId = remoteDeviceId,
                RemoteInterfaceId = remoteInterfaceId,
                RemotePortName = neighbor.RemotePortName,
                RemoteSystemName = neighbor.RemoteSystemName,
                RemoteChassisId = neighbor.RemoteChassisId,
                RemotePlatform = neighbor.RemotePlatform,
                RemoteManagementAddress = neighbor.RemoteManagementAddress,
                Protocol = neighbor.Protocol,
            });
        }

        // Called even with an empty list whenever neighbours were collected; the poll time is
        // passed along with the links.
        await _topology.UpsertLinksAsync(device.Id, links, now, ct);
        _logger.LogDebug("Stored {Count} neighbour links of {Device}.", links.Count, device.Name);
    }
}
