using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Backup;

/// <summary>
/// Configuration backups. A capture logs into the device over SSH with its CLI credential and runs
/// the template's backup commands (or the vendor's own when the template names none): Cisco in an
/// interactive shell in enable mode, MikroTik's <c>/export</c> on exec channels. The text is stored
/// under <see cref="PlatformPaths.BackupDirectory"/> (StoragePath is relative to it) and compared
/// with the latest successful backup of the same device and Kind, after dropping the lines the
/// template's ignore pattern names (timestamps that change on every export): equal text gives
/// Unchanged, and such a backup points at its predecessor's file instead of writing a second copy.
/// Every attempt adds a row, a failed or skipped one included.
/// </summary>
public sealed class ConfigBackupService : IConfigBackupService
{
    /// <summary>Backups younger than this are never pruned.</summary>
    public const int RetentionDays = 90;

    /// <summary>The newest backups of each device that retention always keeps, whatever their age.</summary>
    public const int KeepPerDevice = 10;

    private const int SshTimeoutMs = 15_000;
    private const int CommandTimeoutMs = 60_000;

    /// <summary>Above this many changed lines the diff stops searching and shows the rest as replaced.</summary>
    private const int MaxDiffEdits = 2_000;

    private static readonly TimeSpan PatternTimeout = TimeSpan.FromSeconds(1);

    private readonly IConfigBackupRepository _backups;
    private readonly IRepository<ConfigBackup> _allBackups;
    private readonly IDeviceRepository _devices;
    private readonly IRepository<DeviceTemplate> _templates;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICredentialResolver _resolver;
    private readonly ISshCommandRunner _ssh;
    private readonly IEventBus _events;
    private readonly IAuditService _audit;
    private readonly IMonitorLogWriter _monitorLog;
    private readonly ICurrentUser _currentUser;
    private readonly IServiceProvider _services;
    private readonly ILogger<ConfigBackupService> _logger;

    public ConfigBackupService(
        IConfigBackupRepository backups,
        IRepository<ConfigBackup> allBackups,
        IDeviceRepository devices,
        IRepository<DeviceTemplate> templates,
        IUnitOfWork unitOfWork,
        ICredentialResolver resolver,
        ISshCommandRunner ssh,
        IEventBus events,
        IAuditService audit,
        IMonitorLogWriter monitorLog,
        ICurrentUser currentUser,
        IServiceProvider services,
        ILogger<ConfigBackupService> logger)
    {
        _backups = backups;
        _allBackups = allBackups;
        _devices = devices;
        _templates = templates;
        _unitOfWork = unitOfWork;
        _resolver = resolver;
        _ssh = ssh;
        _events = events;
        _audit = audit;
        _monitorLog = monitorLog;
        _currentUser = currentUser;
        _services = services;
        _logger = logger;
    }

    /// <summary>
    /// A failed or skipped capture is stored too, and comes back as a failure with its reason.
    /// </summary>
    public async Task<Result<ConfigBackup>> BackupNowAsync(int deviceId, string? label = null, CancellationToken ct = default)
    {
        var device = await _devices.GetWithDetailsAsync(deviceId, ct);
        if (device is null || device.IsDeleted)
        {
            return Result<ConfigBackup>.NotFound("Device");
        }

        var backup = await CaptureAsync(device, string.IsNullOrWhiteSpace(label) ? null : label.Trim(), scheduled: false, ct);
        await _audit.RecordAsync(AuditAction.RunBackup,
            $"Backed up the configuration of '{device.Name}': {Describe(backup)}",
            nameof(ConfigBackup), Id(backup.Id), device.Name, success: Succeeded(backup.Status), ct: ct);

        return Succeeded(backup.Status)
            ? Result<ConfigBackup>.Success(backup)
            : Result<ConfigBackup>.Failure(backup.ErrorMessage ?? "The backup failed.",
                backup.Status == ConfigBackupStatus.Failed ? ResultErrorKind.Unavailable : ResultErrorKind.PreconditionFailed);
    }

    /// <summary>Null when the backup, or its stored file, does not exist.</summary>
    public async Task<string> ReadContentAsync(long backupId, CancellationToken ct = default)
    {
        var backup = await _backups.GetAsync(backupId, ct);
        return backup is null ? null! : (await ReadFileAsync(backup, ct))!;
    }

    /// <summary>
    /// A line diff (Myers) of the two stored files, left to right. The lines each device's template
    /// ignores take no part, so two exports that differ only in their timestamp compare equal; line
    /// numbers are those of the files.
    /// </summary>
    public async Task<Result<ConfigDiff>> CompareAsync(long leftBackupId, long rightBackupId, CancellationToken ct = default)
    {
        var left = await _backups.GetAsync(leftBackupId, ct);
        if (left is null) return Result<ConfigDiff>.NotFound($"Backup {leftBackupId}");
        var right = await _backups.GetAsync(rightBackupId, ct);
        if (right is null) return Result<ConfigDiff>.NotFound($"Backup {rightBackupId}");

        var leftText = await ReadFileAsync(left, ct);
        var rightText = await ReadFileAsync(right, ct);
        if (leftText is null || rightText is null)
        {
            return Result<ConfigDiff>.Failure(
                $"The stored configuration of backup {(leftText is null ? left.Id : right.Id)} is missing from the backup root.",
                ResultErrorKind.Validation);
        }

        var leftLines = Significant(leftText, await IgnorePatternAsync(left.Device, ct));
        var rightLines = Significant(rightText, await IgnorePatternAsync(right.Device, ct));
        var lines = Diff(leftLines, rightLines);
        return Result<ConfigDiff>.Success(new ConfigDiff(left.Id, right.Id, lines,
            lines.Count(l => l.Kind == ConfigDiffKind.Added), lines.Count(l => l.Kind == ConfigDiffKind.Removed)));
    }

    /// <summary>A pinned backup is refused (conflict): unpin it first.</summary>
    public async Task<Result> DeleteAsync(long backupId, CancellationToken ct = default)
    {
        var backup = await _backups.GetAsync(backupId, ct);
        if (backup is null) return Result.NotFound($"Backup {backupId}");
        if (backup.IsPinned)
        {
            return Result.Conflict("The backup is pinned. Unpin it before deleting it.");
        }

        await RemoveAsync([backup], ct);
        await _audit.RecordAsync(AuditAction.Delete,
            $"Deleted the configuration backup of '{backup.DeviceName}' taken {backup.StartedUtc.ToString("u", CultureInfo.InvariantCulture)}.",
            nameof(ConfigBackup), Id(backup.Id), backup.DeviceName, ct: ct);
        return Result.Success();
    }

    public async Task<Result> PinAsync(long backupId, bool pinned, CancellationToken ct = default)
    {
        var backup = await _backups.GetAsync(backupId, ct);
        if (backup is null) return Result.NotFound($"Backup {backupId}");
        if (backup.IsPinned == pinned) return Result.Success();

        backup.IsPinned = pinned;
        await _unitOfWork.SaveChangesAsync(ct);
        await _audit.RecordAsync(AuditAction.Update,
            $"{(pinned ? "Pinned" : "Unpinned")} the configuration backup of '{backup.DeviceName}' taken {backup.StartedUtc.ToString("u", CultureInfo.InvariantCulture)}.",
            nameof(ConfigBackup), Id(backup.Id), backup.DeviceName, ct: ct);
        return Result.Success();
    }

    /// <summary>
    /// Backs up every device with scheduled backups switched on (the caller decides when the
    /// schedule is due), one after the other. Returns how many captures succeeded.
    /// </summary>
    public async Task<int> RunScheduledAsync(CancellationToken ct = default)
    {
        var candidates = await _devices.FindAsync(d => !d.IsDeleted && d.IsConfigBackupEnabled, ct);
        var written = 0;
        var failed = new List<string>();
        foreach (var candidate in candidates.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var device = await _devices.GetWithDetailsAsync(candidate.Id, ct);
                if (device is null) continue;
                var backup = await CaptureAsync(device, null, scheduled: true, ct);
                if (Succeeded(backup.Status)) written++;
                else failed.Add($"{device.Name} ({backup.Status})");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "The scheduled backup of device {DeviceId} could not be recorded", candidate.Id);
                failed.Add(candidate.Name);
            }
        }

        if (candidates.Count > 0)
        {
            await _audit.RecordAsync(AuditAction.RunBackup,
                $"Scheduled configuration backup: {written} of {candidates.Count} devices backed up"
                + (failed.Count == 0 ? "." : $"; not backed up: {string.Join(", ", failed)}."),
                success: failed.Count == 0, ct: ct);
        }
        return written;
    }

    /// <summary>
    /// Deletes the backups older than <see cref="RetentionDays"/> beyond the newest
    /// <see cref="KeepPerDevice"/> of their device; pinned backups are kept.
    /// </summary>
    public async Task<int> ApplyRetentionAsync(CancellationToken ct = default)
    {
        var expired = await _backups.ListExpiredAsync(DateTime.UtcNow.AddDays(-RetentionDays), KeepPerDevice, ct);
        if (expired.Count == 0) return 0;

        await RemoveAsync(expired, ct);
        await _audit.RecordAsync(AuditAction.Delete,
            $"Retention deleted {expired.Count} configuration backup(s) older than {RetentionDays} days.",
            nameof(ConfigBackup), ct: ct);
        return expired.Count;
    }

    // ---------------------------------------------------------------------
    // Capture

    /// <summary>Takes, compares, stores and announces one backup of the device; never throws for the device's faults.</summary>
    private async Task<ConfigBackup> CaptureAsync(Device device, string? label, bool scheduled, CancellationToken ct)
    {
        var template = device.Template;
        var vendor = device.Vendor is DeviceVendor.Unknown or DeviceVendor.Generic && template is not null ? template.Vendor : device.Vendor;
        var method = template?.BackupMethod ?? ConfigBackupMethod.Ssh;
        var commands = BackupCommands(template, vendor);

        var backup = new ConfigBackup
        {
            DeviceId = device.Id,
            DeviceName = device.Name,
            Kind = KindOf(commands),
            Method = method,
            Status = ConfigBackupStatus.Pending,
            StartedUtc = DateTime.UtcNow,
            IsScheduled = scheduled,
            TriggeredByUserId = scheduled ? null : _currentUser.UserId,
            Label = label,
        };

        var skip = CannotCapture(device, method, commands);
        if (skip is not null)
        {
            backup.Status = ConfigBackupStatus.Skipped;
            backup.ErrorMessage = skip;
        }
        else
        {
            // The RouterOS API has no export command (its print answers one menu at a time), so a
            // RouterOsApi device is exported over SSH like any other; Method records what was used.
            backup.Method = ConfigBackupMethod.Ssh;
            var watch = Stopwatch.StartNew();
            try
            {
                var text = await FetchOverSshAsync(device, vendor, commands, ct);
                backup.DurationMs = (int)watch.ElapsedMilliseconds;
                await StoreAsync(backup, text, template, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Backing up {Device} failed", device.Name);
                backup.Status = ConfigBackupStatus.Failed;
                backup.ErrorMessage = ex.GetBaseException().Message;
                backup.DurationMs ??= (int)watch.ElapsedMilliseconds;
            }
        }
        backup.CompletedUtc = DateTime.UtcNow;

        await _backups.AddAsync(backup, ct);
        await _unitOfWork.SaveChangesAsync(ct);

        _events.Publish(new ConfigBackupCompletedEvent(backup.Id, device.Id, backup.Status, backup.HasChanges));
        await _monitorLog.WriteEventAsync(device, MonitorLogEntryType.ConfigBackup, Succeeded(backup.Status), $"Backup: {Describe(backup)}", ct: ct);
        if (backup.HasChanges && _services.GetService(typeof(IAlertEngine)) is IAlertEngine alerts)
        {
            try
            {
                // The engine notes the alert it raised on the backup (AlertId).
                await alerts.EvaluateConfigChangeAsync(device, backup, ct);
                await _unitOfWork.SaveChangesAsync(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Evaluating the configuration change of {Device} failed", device.Name);
            }
        }
        return backup;
    }

    /// <summary>Why the device cannot be backed up as configured, or null when it can.</summary>
    private static string? CannotCapture(Device device, ConfigBackupMethod method, IReadOnlyList<string> commands)
    {
        if (method is not (ConfigBackupMethod.Ssh or ConfigBackupMethod.RouterOsApi))
        {
            return $"Backups over {method} are not supported; set the template's backup method to SSH.";
        }
        if (device.CliCredential is null)
        {
            return method == ConfigBackupMethod.RouterOsApi
                ? "The RouterOS API cannot export a configuration; give the device a CLI (SSH) credential for /export."
                : "The device has no CLI (SSH) credential.";
        }
        return commands.Count == 0
            ? "No backup commands are known for this device; give its template the commands that print its configuration."
            : null;
    }

    /// <summary>
    /// The template's commands, one a line, or the vendor's: Cisco <c>terminal length 0</c> and
    /// <c>show running-config</c>, MikroTik <c>/export</c>.
    /// </summary>
    private static IReadOnlyList<string> BackupCommands(DeviceTemplate? template, DeviceVendor vendor)
    {
        var configured = (template?.BackupCommands ?? string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (configured.Length > 0) return configured;
        return vendor switch
        {
            DeviceVendor.Cisco => ["terminal length 0", "show running-config"],
            DeviceVendor.MikroTik => ["/export"],
            _ => [],
        };
    }

    private static ConfigKind KindOf(IReadOnlyList<string> commands)
    {
        var last = commands.Count == 0 ? string.Empty : commands[^1];
        return last.Contains("startup", StringComparison.OrdinalIgnoreCase) ? ConfigKind.Startup
            : last.Contains("export", StringComparison.OrdinalIgnoreCase) ? ConfigKind.Export
            : ConfigKind.Running;
    }

    /// <summary>
    /// MikroTik runs each command on an exec channel (RouterOS's prompt "[user@host] > " is not a
    /// CLI prompt the shell reader knows); every other vendor gets the interactive CLI, and Cisco
    /// enters enable mode with the credential's enable password first. The outputs are joined.
    /// </summary>
    private async Task<string> FetchOverSshAsync(Device device, DeviceVendor vendor, IReadOnlyList<string> commands, CancellationToken ct)
    {
        var connection = _resolver.BuildSshConnection(device, device.CliCredential!, SshTimeoutMs);
        var options = vendor == DeviceVendor.MikroTik
            ? new SshRunOptions { UseShell = false, CommandTimeoutMs = CommandTimeoutMs }
            : new SshRunOptions { EnterEnableMode = vendor == DeviceVendor.Cisco, CommandTimeoutMs = CommandTimeoutMs };

        var results = await _ssh.RunAsync(connection, commands, options, ct);
        var failed = results.FirstOrDefault(r => !r.Success);
        if (failed is not null)
        {
            var reason = failed.Error ?? failed.Output;
            throw new InvalidOperationException($"'{failed.Command}' failed" + (string.IsNullOrWhiteSpace(reason) ? "." : $": {reason.Trim()}"));
        }
        return string.Join("\n", results.Select(r => r.Output).Where(o => !string.IsNullOrWhiteSpace(o)));
    }

    /// <summary>
    /// Cleans the text (line ends, trailing blanks, redaction), compares it with the predecessor and
    /// writes the file unless the configuration is unchanged.
    /// </summary>
    private async Task StoreAsync(ConfigBackup backup, string text, DeviceTemplate? template, CancellationToken ct)
    {
        var lines = Redact(CleanLines(text), template?.BackupRedactionPattern);
        if (lines.Count == 0)
        {
            backup.Status = ConfigBackupStatus.NoConfigReturned;
            backup.ErrorMessage = "The device returned no configuration.";
            return;
        }

        var content = string.Join("\n", lines) + "\n";
        var ignore = Pattern(template?.BackupIgnorePattern);
        var significant = Significant(content, ignore);
        backup.ContentHash = Hash(significant);

        var previous = await _backups.LatestSuccessfulAsync(backup.DeviceId, backup.Kind, ct);
        backup.PreviousBackupId = previous?.Id;
        var previousText = previous is null ? null : await ReadFileAsync(previous, ct);

        if (previous is not null && previous.ContentHash == backup.ContentHash && previousText is not null)
        {
            // Same configuration: the predecessor's file stands for this backup too.
            backup.Status = ConfigBackupStatus.Unchanged;
            backup.StoragePath = previous.StoragePath;
            backup.SizeBytes = previous.SizeBytes;
            backup.LineCount = previous.LineCount;
            return;
        }

        var relative = $"{backup.DeviceId}/{backup.StartedUtc:yyyyMMdd-HHmmss}-{backup.Kind}-{Guid.NewGuid().ToString("N")[..8]}.txt";
        var bytes = Encoding.UTF8.GetBytes(content);
        var path = FullPath(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, bytes, ct);
        backup.StoragePath = relative;
        backup.SizeBytes = bytes.Length;
        backup.LineCount = lines.Count;

        if (previous is null)
        {
            backup.Status = ConfigBackupStatus.Succeeded;
            return;
        }

        // A predecessor whose file is gone counts as empty: every line is new.
        var diff = Diff(previousText is null ? [] : Significant(previousText, ignore), significant);
        backup.LinesAdded = diff.Count(l => l.Kind == ConfigDiffKind.Added);
        backup.LinesRemoved = diff.Count(l => l.Kind == ConfigDiffKind.Removed);
        backup.HasChanges = backup.LinesAdded + backup.LinesRemoved > 0;
        backup.Status = backup.HasChanges ? ConfigBackupStatus.Changed : ConfigBackupStatus.Unchanged;
        backup.ChangeSummary = backup.HasChanges
            ? $"{backup.LinesAdded} line{(backup.LinesAdded == 1 ? "" : "s")} added, {backup.LinesRemoved} removed"
            : null;
    }

    // ---------------------------------------------------------------------
    // Files

    private static string FullPath(string relative) => Path.Combine(PlatformPaths.BackupDirectory, relative);

    private static async Task<string?> ReadFileAsync(ConfigBackup backup, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(backup.StoragePath)) return null;
        try
        {
            return await File.ReadAllTextAsync(FullPath(backup.StoragePath), ct);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Removes the rows, forgets them as predecessors, and deletes each file no remaining backup
    /// points at (an Unchanged backup shares its predecessor's file).
    /// </summary>
    private async Task RemoveAsync(IReadOnlyList<ConfigBackup> removed, CancellationToken ct)
    {
        var ids = removed.Select(b => (long?)b.Id).ToList();
        foreach (var successor in await _allBackups.FindAsync(b => ids.Contains(b.PreviousBackupId), ct))
        {
            successor.PreviousBackupId = null;
        }
        foreach (var backup in removed)
        {
            _backups.Remove(backup);
        }
        await _unitOfWork.SaveChangesAsync(ct);

        foreach (var path in removed.Select(b => b.StoragePath).OfType<string>().Distinct())
        {
            if (await _allBackups.AnyAsync(b => b.StoragePath == path, ct)) continue;
            try
            {
                File.Delete(FullPath(path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "The backup file {Path} could not be deleted", path);
            }
        }
    }

    // ---------------------------------------------------------------------
    // Text

    /// <summary>Lines without carriage returns and trailing blanks, and without blank lines at either end.</summary>
    private static List<string> CleanLines(string text)
    {
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(l => l.TrimEnd()).ToList();
        while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        while (lines.Count > 0 && lines[0].Length == 0) lines.RemoveAt(0);
        return lines;
    }

    /// <summary>
    /// A line that the template's redaction pattern matches keeps the matched part and loses the
    /// rest ("enable secret 5 $1$..." with "^enable secret" gives "enable secret &lt;redacted&gt;").
    /// </summary>
    private static List<string> Redact(List<string> lines, string? redaction)
    {
        var pattern = Pattern(redaction);
        if (pattern is null) return lines;
        return lines.Select(line =>
        {
            var match = pattern.Match(line);
            var end = match.Index + match.Length;
            return match.Success && end < line.Length && line[end..].Trim().Length > 0
                ? line[..end].TrimEnd() + " <redacted>"
                : line;
        }).ToList();
    }

    /// <summary>The compared lines, each with its 1-based number in the file: all but the ignored ones.</summary>
    private static List<(int Number, string Text)> Significant(string text, Regex? ignore)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var count = lines.Length > 0 && lines[^1].Length == 0 ? lines.Length - 1 : lines.Length;
        var kept = new List<(int, string)>(count);
        for (var i = 0; i < count; i++)
        {
            var line = lines[i].TrimEnd();
            if (ignore is null || !ignore.IsMatch(line)) kept.Add((i + 1, line));
        }
        return kept;
    }

    /// <summary>The ignore pattern of the device's template, if it has one.</summary>
    private async Task<Regex?> IgnorePatternAsync(Device? device, CancellationToken ct) =>
        device?.TemplateId is int templateId ? Pattern((await _templates.GetByIdAsync(templateId, ct))?.BackupIgnorePattern) : null;

    /// <summary>Hex SHA-256 of the compared lines joined with "\n".</summary>
    private static string Hash(List<(int Number, string Text)> lines) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", lines.Select(l => l.Text))))).ToLowerInvariant();

    private static Regex? Pattern(string? pattern) =>
        string.IsNullOrWhiteSpace(pattern) ? null : new Regex(pattern, RegexOptions.CultureInvariant, PatternTimeout);

    // ---------------------------------------------------------------------
    // Diff

    /// <summary>
    /// Myers' O(ND) line diff. Within each changed stretch the removed lines come before the added
    /// ones. Past <see cref="MaxDiffEdits"/> edits the search stops and the stretch between the
    /// common start and end is shown as removed, then added.
    /// </summary>
    private static List<ConfigDiffLine> Diff(List<(int Number, string Text)> left, List<(int Number, string Text)> right)
    {
        var prefix = 0;
        while (prefix < left.Count && prefix < right.Count && left[prefix].Text == right[prefix].Text) prefix++;
        var suffix = 0;
        while (suffix < left.Count - prefix && suffix < right.Count - prefix
               && left[^(suffix + 1)].Text == right[^(suffix + 1)].Text) suffix++;

        var a = left.GetRange(prefix, left.Count - prefix - suffix);
        var b = right.GetRange(prefix, right.Count - prefix - suffix);
        var lines = new List<ConfigDiffLine>(left.Count + right.Count);
        for (var i = 0; i < prefix; i++) lines.Add(Same(left[i], right[i]));
        AddOrdered(lines, Middle(a, b));
        for (var i = suffix; i > 0; i--) lines.Add(Same(left[^i], right[^i]));
        return lines;
    }

    private static ConfigDiffLine Same((int Number, string Text) l, (int Number, string Text) r) =>
        new(ConfigDiffKind.Unchanged, l.Number, r.Number, r.Text);

    /// <summary>The edit script of the middle part, in order, through Myers' greedy search and its trace.</summary>
    private static List<ConfigDiffLine> Middle(List<(int Number, string Text)> a, List<(int Number, string Text)> b)
    {
        int n = a.Count, m = b.Count;
        var script = new List<ConfigDiffLine>(n + m);
        if (n == 0 || m == 0 || Math.Abs(n - m) > MaxDiffEdits)
        {
            script.AddRange(a.Select(l => new ConfigDiffLine(ConfigDiffKind.Removed, l.Number, null, l.Text)));
            script.AddRange(b.Select(l => new ConfigDiffLine(ConfigDiffKind.Added, null, l.Number, l.Text)));
            return script;
        }

        var max = Math.Min(n + m, MaxDiffEdits);
        var offset = max + 1;
        var v = new int[2 * max + 3];
        // trace[d][k + d] is the furthest x on diagonal k after d edits.
        var trace = new List<int[]>();
        var found = -1;
        for (var d = 0; d <= max && found < 0; d++)
        {
            for (var k = -d; k <= d; k += 2)
            {
                var x = k == -d || (k != d && v[offset + k - 1] < v[offset + k + 1]) ? v[offset + k + 1] : v[offset + k - 1] + 1;
                var y = x - k;
                while (x < n && y < m && a[x].Text == b[y].Text) { x++; y++; }
                v[offset + k] = x;
                if (x >= n && y >= m) found = d;
            }
            trace.Add(v.AsSpan(offset - d, 2 * d + 1).ToArray());
        }
        if (found < 0)
        {
            script.AddRange(a.Select(l => new ConfigDiffLine(ConfigDiffKind.Removed, l.Number, null, l.Text)));
            script.AddRange(b.Select(l => new ConfigDiffLine(ConfigDiffKind.Added, null, l.Number, l.Text)));
            return script;
        }

        int cx = n, cy = m;
        for (var d = found; d > 0; d--)
        {
            var previous = trace[d - 1];
            var k = cx - cy;
            var down = k == -d || (k != d && previous[k - 1 + d - 1] < previous[k + 1 + d - 1]);
            var prevK = down ? k + 1 : k - 1;
            var prevX = previous[prevK + d - 1];
            var prevY = prevX - prevK;
            var startX = down ? prevX : prevX + 1;
            while (cx > startX) { cx--; cy--; script.Add(new ConfigDiffLine(ConfigDiffKind.Unchanged, a[cx].Number, b[cy].Number, b[cy].Text)); }
            script.Add(down
                ? new ConfigDiffLine(ConfigDiffKind.Added, null, b[prevY].Number, b[prevY].Text)
                : new ConfigDiffLine(ConfigDiffKind.Removed, a[prevX].Number, null, a[prevX].Text));
            (cx, cy) = (prevX, prevY);
        }
        while (cx > 0) { cx--; cy--; script.Add(new ConfigDiffLine(ConfigDiffKind.Unchanged, a[cx].Number, b[cy].Number, b[cy].Text)); }
        script.Reverse();
        return script;
    }

    /// <summary>Appends the script with each run of changes reordered to removed lines, then added ones.</summary>
    private static void AddOrdered(List<ConfigDiffLine> into, List<ConfigDiffLine> script)
    {
        var added = new List<ConfigDiffLine>();
        foreach (var line in script)
        {
            switch (line.Kind)
            {
                case ConfigDiffKind.Added:
                    added.Add(line);
                    break;
                case ConfigDiffKind.Removed:
                    into.Add(line);
                    break;
                default:
                    into.AddRange(added);
                    added.Clear();
                    into.Add(line);
                    break;
            }
        }
        into.AddRange(added);
    }

    // ---------------------------------------------------------------------

    private static bool Succeeded(ConfigBackupStatus status) =>
        status is ConfigBackupStatus.Succeeded or ConfigBackupStatus.Changed or ConfigBackupStatus.Unchanged;

    private static string Describe(ConfigBackup backup) => backup.Status switch
    {
        ConfigBackupStatus.Changed => $"changed ({backup.ChangeSummary}).",
        ConfigBackupStatus.Unchanged => "unchanged.",
        ConfigBackupStatus.Succeeded => "first backup stored.",
        _ => $"{backup.Status}: {backup.ErrorMessage}",
    };

    private static string Id(long id) => id.ToString(CultureInfo.InvariantCulture);
}
