/*
 * Turns ping probes, device status changes and other monitoring events into log entries for each
 * enabled profile whose device filter and logging switches accept them. Each public write method
 * follows the same path: take profiles from a one-minute cache, build (profile, entry) pairs, then
 * hand them to PersistAsync, which stores the batch through a repository resolved in a fresh scope
 * and appends a delimited line to a per-profile file where the profile asks for one. A
 * RulesChangedEvent of kind "monitorlog" expires the cache so the next write reloads. One
 * semaphore serializes file appends and also guards the map of headers last written per path.
 */
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Services.Polling;

public sealed class MonitorLogWriter : IMonitorLogWriter
{
    /// <summary>
    /// Repositories are resolved per scope, so each profile load and each batch store opens and
    /// disposes a scope of its own.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IEventBus _events;
    private readonly ILogger<MonitorLogWriter> _logger;
    /// <summary>
    /// A single slot, so only one append runs at a time; _fileHeaders is a plain Dictionary and is
    /// read and written only while this is held.
    /// </summary>
    private readonly SemaphoreSlim _fileLock = new(1, 1);
    /// <summary>
    /// Maps a full file path to the header text last written to or found in that file, which spares
    /// reading the file's first line on every append; it starts empty after each restart.
    /// </summary>
    private readonly Dictionary<string, string> _fileHeaders = new();

    /// <summary>
    /// Volatile so a write on another thread sees a newly loaded list; the list is swapped whole
    /// rather than changed in place.
    /// </summary>
    private volatile IReadOnlyList<MonitorLogProfile> _profiles = Array.Empty<MonitorLogProfile>();
    /// <summary>
    /// DateTime.MinValue forces a reload on the next GetProfilesAsync call.
    /// </summary>
    private DateTime _profilesLoadedUtc = DateTime.MinValue;

    /// <summary>
    /// A singleton: the scoped <see cref="IMonitorLogRepository"/> is taken from a scope of its own
    /// per write.
    /// </summary>
    public MonitorLogWriter(IServiceScopeFactory scopeFactory, IEventBus events, ILogger<MonitorLogWriter> logger)
    {
        _scopeFactory = scopeFactory;
        _events = events;
        _logger = logger;
        // Only the load time is reset, so the old profiles keep being served until a reload
        // succeeds; if it fails they stay in use.
        _events.Subscribe<RulesChangedEvent>(e =>
        {
            if (e.RuleKind == "monitorlog")
            {
                _profilesLoadedUtc = DateTime.MinValue;
            }
        });
    }

    /// <summary>
    /// A profile can yield two entries for one probe: a ThresholdBreach when the probe is degraded
    /// and breaches are logged, and a PingProbe entry when the probe is interesting. For example,
    /// with RttWarningMs 100, LogThresholdBreaches and LogFailuresOnly set, a reachable probe
    /// averaging 150 ms gives a FAIL breach entry and a DEGRADED probe entry with Success false.
    /// </summary>
    public async Task WritePingAsync(Device device, PingProbeResult probe, DeviceStatus statusAfter,
        CancellationToken ct = default)
    {
        var profiles = await GetProfilesAsync(ct);
        var appliedEntries = new List<(MonitorLogProfile Profile, MonitorLogEntry Entry)>();
        foreach (var profile in profiles.Where(p => Applies(p, device)))
        {
            // An unreachable probe is never degraded, so a timeout never produces a
            // ThresholdBreach entry here.
            var degraded = IsDegraded(profile, probe);
            if (degraded && profile.LogThresholdBreaches)
            {
                appliedEntries.Add((profile, new MonitorLogEntry
                {
                    TimestampUtc = probe.TimestampUtc,
                    ProfileId = profile.Id,
                    DeviceId = device.Id,
                    DeviceName = device.Name,
                    IpAddress = device.IpAddress,
                    EntryType = MonitorLogEntryType.ThresholdBreach,
                    Success = false,
                    Status = statusAfter,
                    StatusText = "FAIL",
                    Message = DescribeDegradation(profile, probe)
                }));
            }
            // LogEveryProbe logs successes too; LogFailuresOnly logs only timeouts and degraded
            // probes; with neither set, only the breach entry above can be written.
            var interesting = profile.LogEveryProbe
                              || (profile.LogFailuresOnly && (!probe.IsReachable || degraded));
            if (!interesting)
            {
                continue;
            }

            // RttMs carries the probe's average, so it equals AvgRttMs in these entries.
            var entry = new MonitorLogEntry
            {
                TimestampUtc = probe.TimestampUtc,
                ProfileId = profile.Id,
                DeviceId = device.Id,
                DeviceName = device.Name,
                IpAddress = device.IpAddress,
                EntryType = MonitorLogEntryType.PingProbe,
                Success = probe.IsReachable && !degraded,
                SentCount = probe.Sent,
                ReceivedCount = probe.Received,
                RttMs = probe.AvgRttMs,
                MinRttMs = probe.MinRttMs,
                MaxRttMs = probe.MaxRttMs,
                AvgRttMs = probe.AvgRttMs,
                JitterMs = probe.JitterMs,
                PacketLossPercent = probe.PacketLossPercent,
                Ttl = probe.Ttl,
                Status = statusAfter,
                StatusText = probe.IsReachable ? (degraded ? "DEGRADED" : "OK") : "TIMEOUT",
                Message = !probe.IsReachable ? $"No reply ({probe.LastError})" : degraded ? DescribeDegradation(profile, probe) : null
            };
            appliedEntries.Add((profile, entry));
        }
        await PersistAsync(appliedEntries, ct);
    }

    /// <summary>
    /// Writes one entry per applicable profile with LogStatusChanges set, timestamped now rather
    /// than at a probe; the metrics come from the device's last recorded values. Success is true
    /// only for Up or Warning. From Up to Warning with reason "slow" the message reads "Up -&gt;
    /// Warning: slow".
    /// </summary>
    public async Task WriteStatusChangeAsync(Device device, DeviceStatus from, DeviceStatus to, string? reason, CancellationToken ct = default)
    {
        var profiles = await GetProfilesAsync(ct);
        var appliedEntries = profiles
            .Where(p => p.LogStatusChanges && Applies(p, device))
            .Select(p => (p, new MonitorLogEntry
            {
                TimestampUtc = DateTime.UtcNow,
                ProfileId = p.Id,
                DeviceId = device.Id,
                DeviceName = device.Name,
                IpAddress = device.IpAddress,
                EntryType = MonitorLogEntryType.StatusChange,
                Success = to is DeviceStatus.Up or DeviceStatus.Warning,
                PreviousStatus = from,
                Status = to,
                StatusText = to.ToString().ToUpperInvariant(),
                RttMs = device.LastResponseMs,
                Ttl = device.LastTtl,
                JitterMs = device.LastJitterMs,
                PacketLossPercent = device.LastPacketLossPercent,
                Message = reason is null ? $"{from} -> {to}" : $"{from} -> {to}: {reason}"
            }))
            .ToList();
        await PersistAsync(appliedEntries, ct);
    }

    /// <summary>
    /// With a null device the device filter is skipped, so every enabled profile is considered.
    /// Entry types missing from the switch, such as PingProbe, are wanted by every profile.
    /// </summary>
    public async Task WriteEventAsync(Device? device, MonitorLogEntryType type, bool success, string message,
        string? extraJson = null, CancellationToken ct = default)
    {
        var profiles = await GetProfilesAsync(ct);
        var appliedEntries = new List<(MonitorLogProfile Profile, MonitorLogEntry Entry)>();
        foreach (var profile in profiles)
        {
            if (device is not null && !Applies(profile, device))
            {
                continue;
            }

            var wanted = type switch
            {
                MonitorLogEntryType.SnmpPoll => profile.LogSnmpPolls,
                MonitorLogEntryType.ThresholdBreach => profile.LogThresholdBreaches,
                MonitorLogEntryType.DiscoveryEvent => profile.LogDiscoveryEvents,
                MonitorLogEntryType.ConfigBackup => profile.LogConfigBackups,
                MonitorLogEntryType.StatusChange => profile.LogStatusChanges,
                _ => true
            };
            if (!wanted)
            {
                continue;
            }

            appliedEntries.Add((profile, new MonitorLogEntry
            {
                TimestampUtc = DateTime.UtcNow,
                ProfileId = profile.Id,
                DeviceId = device?.Id,
                DeviceName = device?.Name ?? "NetMon",
                IpAddress = device?.IpAddress ?? string.Empty,
                EntryType = type,
                Success = success,
                Status = device?.Status,
                StatusText = success ? "OK" : "FAIL",
                Message = message.Length > 2000 ? message[..2000] : message,
                ExtraJson = extraJson
            }));
        }
        await PersistAsync(appliedEntries, ct);
    }

    /// <summary>
    /// Storing and file writing are independent: a failed store is logged as a warning and
    /// swallowed, and the file lines are still attempted, one entry at a time in list order.
    /// </summary>
    private async Task PersistAsync(List<(MonitorLogProfile Profile, MonitorLogEntry Entry)> entries, CancellationToken ct)
    {
        // An empty batch opens no scope and touches no file.
        if (entries.Count == 0)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IMonitorLogRepository>()
                .AppendAsync(entries.Select(e => e.Entry).ToList(), ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not store {Count} monitoring log entries.", entries.Count);
        }

        foreach (var (profile, entry) in entries.Where(e => e.Profile.WriteToFile))
        {
            await AppendToFileAsync(profile, entry, ct);
        }
    }

    /// <summary>
    /// Every failure, including a cancelled wait for the lock, is logged at debug level and
    /// swallowed, so one unwritable file never stops the other entries in a batch.
    /// </summary>
    private async Task AppendToFileAsync(MonitorLogProfile profile, MonitorLogEntry entry, CancellationToken ct)
    {
        try
        {
            var directory = Path.Combine(PlatformPaths.LogDirectory, "monitor");
            PlatformPaths.EnsureDirectory(directory);
            // A blank template falls back to one file per day shared by all devices.
            var template = string.IsNullOrWhiteSpace(profile.FileNameTemplate)
                ? "netmon-monitor-{date}.log"
                : profile.FileNameTemplate;
            // The {date} placeholder uses the date in the profile's time zone, as the lines do, so
            // files roll over at its midnight. With the default template, one day's file is named
            // like netmon-monitor-2024-05-01.log.
            var fileName = template
                .Replace("{date}", TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneOf(profile)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                .Replace("{device}", Sanitize(entry.DeviceName))
                .Replace("{profile}", Sanitize(profile.Name));
            // Characters invalid in file names, path separators among them, are stripped from the
            // expanded name, so the file always lands directly in the monitor directory.
            var path = Path.Combine(directory, Sanitize(fileName));
            // The line is built before taking the lock so the lock is held only for the file work.
            var line = FormatLine(profile, entry);

            await _fileLock.WaitAsync(ct);
            try
            {
                // The header is written when the file does not exist yet and again when the layout
                // differs from the header last written to it (after a restart, its first line).
                var header = FormatHeader(profile);
                // An existing but empty file yields a null first line, which never equals the
                // header, so the header is written.
                var needsHeader = !File.Exists(path)
                    || (_fileHeaders.TryGetValue(path, out var last) ? last : File.ReadLines(path).FirstOrDefault()) != header;
                _fileHeaders[path] = header;
                // Append mode creates the file when missing; FileShare.Read lets others read the
                // log while it is being written.
                await using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
                // No byte-order mark is emitted, so a new file begins directly with the header
                // text.
                await using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                if (needsHeader)
                {
                    await writer.WriteLineAsync(header);
                }
                await writer.WriteLineAsync(line);
            }
            finally
            {
                _fileLock.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not append to the monitoring log file for profile {Profile}.", profile.Name);
        }
    }

    /// <summary>
    /// Columns are appended in a fixed order that must match FormatHeader exactly; adding or
    /// reordering a column means changing both methods. Every column is quoted the same way, so a
    /// value that contains the delimiter stays in its column.
    /// </summary>
    public static string FormatLine(MonitorLogProfile p, MonitorLogEntry e)
    {
        // Formats with up to two decimals and no trailing zeros: 12.5 gives "12.5", 20.0 gives
        // "20", and null gives an empty column.
        string Num(double? v) => v is null ? string.Empty : v.Value.ToString("0.##", CultureInfo.InvariantCulture);

        var columns = new List<string>();
        var timeZone = TimeZoneOf(p);

        if (p.ColumnTimestamp)
        {
            // The timestamp is shifted into the profile's zone and written with the profile's own
            // format string; the invariant culture keeps separators the same on every machine.
            columns.Add(TimeZoneInfo.ConvertTimeFromUtc(e.TimestampUtc, timeZone)
                .ToString(p.TimestampFormat, CultureInfo.InvariantCulture));
        }
        if (p.ColumnDevice)
        {
            columns.Add(e.DeviceName);
        }
        if (p.ColumnIpAddress)
        {
            columns.Add(e.IpAddress);
        }
        if (p.ColumnEntryType)
        {
            columns.Add(e.EntryType.ToString());
        }
        if (p.ColumnStatus)
        {
            // Falls back to OK or FAIL from Success when an entry carries no status text.
            columns.Add(e.StatusText ?? (e.Success ? "OK" : "FAIL"));
        }
        if (p.ColumnRtt)
        {
            columns.Add(Num(e.RttMs));
        }
        if (p.ColumnMinMaxAvg)
        {
            columns.Add(Num(e.MinRttMs));
            columns.Add(Num(e.MaxRttMs));
            columns.Add(Num(e.AvgRttMs));
        }
        if (p.ColumnJitter)
        {
            columns.Add(Num(e.JitterMs));
        }
        if (p.ColumnPacketLoss)
        {
            columns.Add(Num(e.PacketLossPercent));
        }
        if (p.ColumnTtl)
        {
            columns.Add(e.Ttl?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
        }
        if (p.ColumnSentReceived)
        {
            columns.Add(e.SentCount?.ToString() ?? string.Empty);
            columns.Add(e.ReceivedCount?.ToString() ?? string.Empty);
        }
        if (p.ColumnMessage)
        {
            columns.Add(e.Message ?? string.Empty);
        }

        // Columns are quoted one by one before joining, so a delimiter inside a message does not
        // shift the columns after it.
        return string.Join(p.Delimiter, columns.Select(c => Quote(c, p.Delimiter)));
    }

    /// <summary>
    /// If the time zone id is unknown or invalid, UTC is used instead of failing the line.
    /// </summary>
    private static TimeZoneInfo TimeZoneOf(MonitorLogProfile p)
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById(p.TimeZoneId); }
        catch (Exception) { return TimeZoneInfo.Utc; }
    }

    /// <summary>
    /// Header names are joined unquoted; the grouped switches add several names each, matching the
    /// several values FormatLine adds for them.
    /// </summary>
    public static string FormatHeader(MonitorLogProfile p)
    {
        var columns = new List<string>();
        if (p.ColumnTimestamp) columns.Add("Timestamp");
        if (p.ColumnDevice) columns.Add("Device");
        if (p.ColumnIpAddress) columns.Add("IP");
        if (p.ColumnEntryType) columns.Add("Type");
        if (p.ColumnStatus) columns.Add("Status");
        if (p.ColumnRtt) columns.Add("RTT_ms");
        if (p.ColumnMinMaxAvg) { columns.Add("Min_ms"); columns.Add("Max_ms"); columns.Add("Avg_ms"); }
        if (p.ColumnJitter) columns.Add("Jitter_ms");
        if (p.ColumnPacketLoss) columns.Add("Loss_pct");
        if (p.ColumnTtl) columns.Add("TTL");
        if (p.ColumnSentReceived) { columns.Add("Sent"); columns.Add("Received"); }
        if (p.ColumnMessage) columns.Add("Message");
        return string.Join(p.Delimiter, columns);
    }

    /// <summary>
    /// Null and empty text both give an empty column. Text with the delimiter, a double quote or a
    /// newline is wrapped in quotes with inner quotes doubled and newlines turned into spaces: with
    /// delimiter ",", the text x,"y" becomes "x,""y""".
    /// </summary>
    private static string Quote(string? text, string delimiter)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        if (!text.Contains(delimiter) && !text.Contains('"') && !text.Contains('\n'))
        {
            return text;
        }

        return "\"" + text.Replace("\"", "\"\"").Replace('\n', ' ') + "\"";
    }

    /// <summary>
    /// Splitting on every invalid character and joining the pieces removes them, so "a/b" becomes
    /// "ab".
    /// </summary>
    private static string Sanitize(string s) => string.Concat(s.Split(Path.GetInvalidFileNameChars()));

    /// <summary>
    /// A disabled profile or an instance mismatch rules a device out even when AppliesToAllDevices
    /// is set. Otherwise a single match among the id list, the site and the tags is enough; with
    /// none of them set the profile applies to no device.
    /// </summary>
    private static bool Applies(MonitorLogProfile p, Device d)
    {
        if (!p.IsEnabled)
        {
            return false;
        }
        if (p.InstanceId is { } instanceId && d.InstanceId != instanceId)
        {
            return false;
        }
        if (p.AppliesToAllDevices)
        {
            return true;
        }
        if (!string.IsNullOrWhiteSpace(p.DeviceIds)
            && p.DeviceIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(d.Id.ToString()))
        {
            return true;
        }
        if (!string.IsNullOrWhiteSpace(p.Site) && string.Equals(p.Site, d.Site, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (!string.IsNullOrWhiteSpace(p.Tags))
        {
            var wanted = p.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (d.TagList.Any(t => wanted.Contains(t, StringComparer.OrdinalIgnoreCase)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Any single threshold that is strictly exceeded makes a probe degraded: with RttWarningMs
    /// 100, an average of exactly 100 ms is not degraded but 101 ms is. The TTL check is the
    /// reverse, degraded below the minimum.
    /// </summary>
    private static bool IsDegraded(MonitorLogProfile p, PingProbeResult probe)
    {
        if (!probe.IsReachable)
        {
            return false;
        }
        if (p.RttWarningMs is not null && probe.AvgRttMs > p.RttWarningMs)
        {
            return true;
        }
        if (p.JitterWarningMs is not null && probe.JitterMs > p.JitterWarningMs)
        {
            return true;
        }
        if (p.LossWarningPercent is not null && probe.PacketLossPercent > p.LossWarningPercent)
        {
            return true;
        }
        if (p.TtlMinimum is not null && probe.Ttl < p.TtlMinimum)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Repeats the checks of IsDegraded, so a threshold added there must be added here too, or
    /// breach messages will omit it. An average of 150.4 ms over 100 and loss of 20 over 10 gives
    /// "RTT 150.4 ms &gt; 100 ms; loss 20% &gt; 10%".
    /// </summary>
    private static string DescribeDegradation(MonitorLogProfile p, PingProbeResult probe)
    {
        var parts = new List<string>();
        if (p.RttWarningMs is not null && probe.AvgRttMs > p.RttWarningMs)
        {
            parts.Add($"RTT {probe.AvgRttMs:0.#} ms > {p.RttWarningMs} ms");
        }
        if (p.JitterWarningMs is not null && probe.JitterMs > p.JitterWarningMs)
        {
            parts.Add($"jitter {probe.JitterMs:0.#} ms > {p.JitterWarningMs} ms");
        }
        if (p.LossWarningPercent is not null && probe.PacketLossPercent > p.LossWarningPercent)
        {
            parts.Add($"loss {probe.PacketLossPercent}% > {p.LossWarningPercent}%");
        }
        if (p.TtlMinimum is not null && probe.Ttl < p.TtlMinimum)
        {
            parts.Add($"TTL {probe.Ttl} < {p.TtlMinimum}");
        }
        return string.Join("; ", parts);
    }

    /// <summary>
    /// Serves the cached list for one minute after a successful load. A failed load is logged and
    /// leaves both the list and the load time as they were, so the old list is returned and the
    /// next call tries again.
    /// </summary>
    private async Task<IReadOnlyList<MonitorLogProfile>> GetProfilesAsync(CancellationToken ct)
    {
        if (DateTime.UtcNow - _profilesLoadedUtc < TimeSpan.FromMinutes(1))
        {
            return _profiles;
        }
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<IRepository<MonitorLogProfile>>();
            // Only enabled profiles are loaded; Applies still checks IsEnabled for callers that
            // pass profiles of their own.
            _profiles = await repo.FindAsync(p => p.IsEnabled, ct);
            _profilesLoadedUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not load monitoring log profiles.");
        }
        return _profiles;
    }
}
