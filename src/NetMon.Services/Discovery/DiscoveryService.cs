/*
 * Stores scan jobs, runs them in the background and records each address's probe result as it
 * finishes. StartAsync checks and saves a job as Pending, then writes its id to an unbounded
 * channel that the hosted worker drains into RunAsync. RunAsync registers a linked cancellation
 * source in _running, so CancelAsync and DeleteAsync can stop the run and wait for it.
 * ExecuteJobAsync marks the job Running, probes addresses in parallel, and passes each result to
 * RecordAsync, which uses the job's JobProgress lock to make counter updates and saves one at a
 * time. FinishAsync stores the end state. ReconcileInterruptedAsync uses _createdUtc, _queued and
 * _running to tell this process's scans apart from ones a stopped process left behind.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Services.Discovery;

/// <summary>
/// Discovery scans. <see cref="StartAsync"/> stores a job as Pending and queues it;
/// <see cref="DiscoveryHostedService"/> takes it off the queue and runs it in the background: every
/// address of the job's own target is pinged, port-probed, asked over SNMP with each chosen
/// credential, identified over SSH when SNMP gave nothing, classified, and (when the job says so)
/// added to the inventory. Each result is stored as soon as its address is done, so the page sees
/// a scan grow; progress also goes out as <see cref="DiscoveryProgressEvent"/>.
/// </summary>
public sealed class DiscoveryService : IDiscoveryService
{
    /// <summary>The most addresses one scan may cover; the Discovery page previews with the same cap.</summary>
    public const int MaxAddressesPerJob = 65_536;

    private const string SysDescrOid = "1.3.6.1.2.1.1.1.0";
    private const string SysObjectIdOid = "1.3.6.1.2.1.1.2.0";
    private const string SysContactOid = "1.3.6.1.2.1.1.4.0";
    private const string SysNameOid = "1.3.6.1.2.1.1.5.0";
    private const string SysLocationOid = "1.3.6.1.2.1.1.6.0";
    /// <summary>
    /// FillSystemGroupAsync reads these in one GET and finds each value by its OID, so the order in
    /// this array does not matter.
    /// </summary>
    private static readonly string[] SystemOids = [SysDescrOid, SysObjectIdOid, SysContactOid, SysNameOid, SysLocationOid];

    /// <summary>One try per SNMP target: a scan asks many addresses that will never answer.</summary>
    private const int SnmpRetries = 0;
    /// <summary>
    /// The SSH timeout is fixed for each credential attempt; unlike the ICMP and SNMP timeouts, the
    /// job's settings do not change it.
    /// </summary>
    private const int SshTimeoutMs = 10_000;
    /// <summary>
    /// ReverseDnsAsync cancels the lookup after this time and gives up on the name, but the scan
    /// goes on.
    /// </summary>
    private const int DnsTimeoutMs = 2_000;
    /// <summary>
    /// RenameAsync rejects a trimmed name longer than this.
    /// </summary>
    private const int MaxNameLength = 128;

    /// <summary>How long a cancel or delete waits for a running scan to wind down.</summary>
    private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Used in two cases: ReconcileInterruptedAsync writes it for scans an earlier process left
    /// unfinished, and ExecuteJobAsync writes it when the host's stop token ends a run.
    /// </summary>
    private const string InterruptedMessage = "Interrupted: NetMon stopped before this scan finished. Repeat it to scan again.";

    /// <summary>
    /// The service holds the queue and the running-job table, so it is long-lived. Every operation
    /// therefore creates its own scope for repositories and the unit of work, and no database
    /// context is shared between concurrent scans.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IPingService _ping;
    private readonly ISnmpClient _snmp;
    private readonly ICredentialResolver _resolver;
    private readonly ISshIdentityProbe _sshProbe;
    private readonly ITemplateMatcher _templates;
    private readonly IEventBus _events;
    private readonly IMonitorLogWriter _monitorLog;
    private readonly ILogger<DiscoveryService> _logger;

    /// <summary>
    /// StartAsync writes to this channel and nothing ever completes the writer, so TryWrite does
    /// not fail for lack of space. The channel alone does not track cancellation: a cancelled or
    /// deleted id stays in it, and ExecuteJobAsync skips the id when it comes out.
    /// </summary>
    private readonly Channel<int> _queue = Channel.CreateUnbounded<int>();
    /// <summary>
    /// Ids that are written to the channel and not yet taken by RunAsync. Only the keys matter; the
    /// byte value is unused.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte> _queued = new();
    /// <summary>
    /// Each entry lives from the start of RunAsync until its finally block. It gives CancelAsync
    /// and DeleteAsync a token source to cancel and a task to wait on.
    /// </summary>
    private readonly ConcurrentDictionary<int, RunningJob> _running = new();

    /// <summary>Scans created since this instance exists belong to this run and are never stranded.</summary>
    private readonly DateTime _createdUtc = DateTime.UtcNow;

    /// <summary>Device creation is one at a time across all scans, so two scans never add the same address twice.</summary>
    private readonly SemaphoreSlim _deviceLock = new(1, 1);

    public DiscoveryService(
        IServiceScopeFactory scopeFactory,
        IPingService ping,
        ISnmpClient snmp,
        ICredentialResolver resolver,
        ISshIdentityProbe sshProbe,
        ITemplateMatcher templates,
        IEventBus events,
        IMonitorLogWriter monitorLog,
        ILogger<DiscoveryService> logger)
    {
        _scopeFactory = scopeFactory;
        _ping = ping;
        _snmp = snmp;
        _resolver = resolver;
        _sshProbe = sshProbe;
        _templates = templates;
        _events = events;
        _monitorLog = monitorLog;
        _logger = logger;
    }

    /// <summary>Ids of jobs started in this process and waiting for <see cref="DiscoveryHostedService"/>.</summary>
    internal ChannelReader<int> Queue => _queue.Reader;

    // ---------------------------------------------------------------------
    // Job lifecycle

    public async Task<Result<DiscoveryJob>> StartAsync(DiscoveryJob job, CancellationToken ct = default)
    {
        // A null job is a programming error and throws. Bad input from the user comes back as a
        // Validation result.
        ArgumentNullException.ThrowIfNull(job);

        var target = job.Target?.Trim() ?? string.Empty;
        if (target.Length == 0)
        {
            return Result<DiscoveryJob>.Failure("Give the scan a target.", ResultErrorKind.Validation);
        }
        // SSH is not a choice here, because it only runs as a fallback inside ProbeAddressAsync.
        if (!job.UseIcmp && !job.UseSnmp && !job.ProbeTcpPorts)
        {
            return Result<DiscoveryJob>.Failure("Choose at least one way to probe: ping, SNMP or TCP ports.", ResultErrorKind.Validation);
        }

        int total;
        try
        {
            total = ExpandTarget(target, MaxAddressesPerJob).Count;
            // Ports are only checked when port probing is on. A bad port number throws
            // FormatException, which the catch below turns into a Validation result.
            if (job.ProbeTcpPorts && ParsePorts(job.TcpPorts).Count == 0)
            {
                return Result<DiscoveryJob>.Failure("Give at least one TCP port to probe, or turn port probing off.", ResultErrorKind.Validation);
            }
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            // Both ExpandTarget and ParsePorts write messages meant for the user, so the message
            // is passed on unchanged.
            return Result<DiscoveryJob>.Failure(ex.Message, ResultErrorKind.Validation);
        }

        await using var scope = _scopeFactory.CreateAsyncScope();
        var services = scope.ServiceProvider;

        // Both the template and the instance are checked now, so a scan does not fail halfway
        // through because something it points to is gone.
        if (job.ForceTemplateId is { } templateId
            && await services.GetRequiredService<IRepository<DeviceTemplate>>().GetByIdAsync(templateId, ct) is null)
        {
            return Result<DiscoveryJob>.Failure("The template chosen for the scan no longer exists.", ResultErrorKind.Validation);
        }
        if (job.InstanceId is { } instanceId
            && await services.GetRequiredService<IMonitoringInstanceRepository>().GetByIdAsync(instanceId, ct) is null)
        {
            return Result<DiscoveryJob>.Failure("The instance chosen for the scan no longer exists.", ResultErrorKind.Validation);
        }

        // The job is stored as it will run: the counters start at zero and only the target's own
        // addresses are ever probed.
        job.Id = 0;
        // The name is only trimmed here; it may be empty, in which case Title uses the target
        // instead.
        job.Name = job.Name?.Trim() ?? string.Empty;
        job.Target = target;
        job.Status = DiscoveryStatus.Pending;
        job.CreatedUtc = DateTime.UtcNow;
        job.StartedUtc = null;
        job.CompletedUtc = null;
        // TotalAddresses is the count after repeats are removed, so a finished scan has
        // ScannedCount equal to it.
        job.TotalAddresses = total;
        job.ScannedCount = job.RespondedCount = job.SnmpCount = job.SshCount = 0;
        job.CreatedCount = job.DuplicateCount = job.SkippedCount = 0;
        job.CurrentAddress = null;
        job.ErrorMessage = null;
        // The background run has no current user, so AddDeviceAsync takes CreatedByUserId from
        // this stamp for each device it adds.
        job.CreatedByUserId = services.GetRequiredService<ICurrentUser>().UserId;
        // Results supplied by the caller are dropped, so the new row starts with none.
        job.Results = new List<DiscoveryResult>();

        // The job is saved before it is queued, because ExecuteJobAsync loads it by id and returns
        // when it finds nothing. The audit entry below also needs the id that the save gives the
        // job.
        await services.GetRequiredService<IRepository<DiscoveryJob>>().AddAsync(job, ct);
        await services.GetRequiredService<IUnitOfWork>().SaveChangesAsync(ct);

        await services.GetRequiredService<IAuditService>().RecordAsync(AuditAction.RunDiscovery,
            $"Started the discovery scan of {target} ({total.ToString(CultureInfo.InvariantCulture)} addresses)",
            nameof(DiscoveryJob), job.Id.ToString(CultureInfo.InvariantCulture), Title(job), ct: ct);

        // The id goes into _queued before it goes into the channel. Otherwise RunAsync could
        // remove it first, and the entry added later would never be removed.
        _queued[job.Id] = 0;
        _queue.Writer.TryWrite(job.Id);
        // The page sees the new scan as Pending before the worker picks it up.
        Publish(job.Id, DiscoveryStatus.Pending, 0, total, 0, null);
        _logger.LogInformation("Discovery job {JobId} queued: {Target}, {Total} addresses", job.Id, target, total);
        return Result<DiscoveryJob>.Success(job);
    }

    public async Task<Result> CancelAsync(int jobId, CancellationToken ct = default)
    {
        // A job that is not running may still be in the queue; that case is handled after the
        // reload below.
        if (_running.TryGetValue(jobId, out var running))
        {
            // The run stores what it had already probed and marks itself Cancelled on the way out.
            running.Cancellation.Cancel();
            // The wait ends when the run has stored its end state, or after StopWait. If ct is
            // cancelled, the delay ends early; WhenAny does not throw in that case.
            await Task.WhenAny(running.Completion, Task.Delay(StopWait, ct));
        }

        await using var scope = _scopeFactory.CreateAsyncScope();
        var jobs = scope.ServiceProvider.GetRequiredService<IRepository<DiscoveryJob>>();
        // The job is loaded after the wait so its status is the one the run stored, not a copy
        // from before the cancel.
        var job = await jobs.GetByIdAsync(jobId, ct);
        if (job is null)
        {
            return Result.NotFound("Scan");
        }
        // If the run stored Cancelled in time, the request has worked. If nothing was running and
        // the job already ended, the cancel comes too late and is a Conflict.
        if (job.Status is not (DiscoveryStatus.Pending or DiscoveryStatus.Running))
        {
            return running is not null
                ? Result.Success()
                : Result.Conflict("The scan has already finished.");
        }

        // Still queued, or a run that did not wind down in time.
        _queued.TryRemove(jobId, out _);
        // This point is reached for a queued job or for a run that did not stop within StopWait.
        // The id stays in the channel, and ExecuteJobAsync drops it because the status is no
        // longer Pending.
        job.Status = DiscoveryStatus.Cancelled;
        job.CompletedUtc = DateTime.UtcNow;
        job.CurrentAddress = null;
        // The current counters are left as they are, so a cancelled scan keeps whatever the run
        // had already saved.
        await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync(ct);
        Publish(job.Id, job.Status, job.ScannedCount, job.TotalAddresses, job.RespondedCount, null);
        return Result.Success();
    }

    public async Task<DiscoveryJob?> GetAsync(int jobId, CancellationToken ct = default)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var services = scope.ServiceProvider;
        var job = await services.GetRequiredService<IRepository<DiscoveryJob>>().GetByIdAsync(jobId, ct);
        if (job is null)
        {
            return null;
        }

        // Results are loaded in a separate query and set on the job, so the page gets them in the
        // order the addresses finished, with Id breaking ties.
        var results = await services.GetRequiredService<IRepository<DiscoveryResult>>().FindAsync(r => r.JobId == jobId, ct);
        job.Results = results.OrderBy(r => r.ProbedUtc).ThenBy(r => r.Id).ToList();
        return job;
    }

    /// <summary>Newest first, without their results.</summary>
    public async Task<IReadOnlyList<DiscoveryJob>> ListRecentAsync(int count, CancellationToken ct = default)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        // Every job is loaded and then sorted and cut in memory. A negative count becomes zero
        // through Math.Max, which gives an empty list.
        var jobs = await scope.ServiceProvider.GetRequiredService<IRepository<DiscoveryJob>>().ListAsync(ct);
        return jobs
            .OrderByDescending(j => j.CreatedUtc)
            .ThenByDescending(j => j.Id)
            .Take(Math.Max(0, count))
            .ToList();
    }

    /// <summary>Only the name changes; what a scan swept, and how, stays a record of what ran.</summary>
    public async Task<Result> RenameAsync(int jobId, string name, CancellationToken ct = default)
    {
        // A null name is treated like an empty one and fails the same check.
        var trimmed = name?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            return Result.Failure("Give the scan a name.", ResultErrorKind.Validation);
        }
        if (trimmed.Length > MaxNameLength)
        {
            return Result.Failure($"A scan name can be at most {MaxNameLength} characters.", ResultErrorKind.Validation);
        }

        await using var scope = _scopeFactory.CreateAsyncScope();
        var job = await scope.ServiceProvider.GetRequiredService<IRepository<DiscoveryJob>>().GetByIdAsync(jobId, ct);
        if (job is null)
        {
            return Result.NotFound("Scan");
        }

        // Only the name and the update stamps change. Status, counters and settings stay as the
        // run left them.
        job.Name = trimmed;
        job.UpdatedUtc = DateTime.UtcNow;
        job.UpdatedByUserId = scope.ServiceProvider.GetRequiredService<ICurrentUser>().UserId;
        await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Removes the scan and its results (a running scan is stopped first); devices it added stay in
    /// the inventory.
    /// </summary>
    public async Task<Result> DeleteAsync(int jobId, CancellationToken ct = default)
    {
        // The id is removed from _queued first. A copy still in the channel then finds no stored
        // job and ExecuteJobAsync returns.
        _queued.TryRemove(jobId, out _);
        if (_running.TryGetValue(jobId, out var running))
        {
            running.Cancellation.Cancel();
            // The run is stopped before the row is removed, so its later writes do not target a
            // job that is gone. If a write does find the job gone, RecordAsync throws and
            // FinishAsync stores nothing.
            await Task.WhenAny(running.Completion, Task.Delay(StopWait, ct));
        }

        await using var scope = _scopeFactory.CreateAsyncScope();
        var services = scope.ServiceProvider;
        var jobs = services.GetRequiredService<IRepository<DiscoveryJob>>();
        var job = await jobs.GetByIdAsync(jobId, ct);
        if (job is null)
        {
            return Result.NotFound("Scan");
        }

        // The job entity is kept after removal, so the audit entry below can still use its target
        // and title.
        jobs.Remove(job);
        await services.GetRequiredService<IUnitOfWork>().SaveChangesAsync(ct);
        await services.GetRequiredService<IAuditService>().RecordAsync(AuditAction.Delete,
            $"Deleted the discovery scan of {job.Target}", nameof(DiscoveryJob), jobId.ToString(CultureInfo.InvariantCulture),
            Title(job), ct: ct);
        return Result.Success();
    }

    public async Task<int> ReconcileInterruptedAsync(CancellationToken ct = default)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var services = scope.ServiceProvider;
        // StartAsync stamps jobs with a time later than _createdUtc, so only jobs from before this
        // instance existed can match.
        var since = _createdUtc;
        var stranded = await services.GetRequiredService<IRepository<DiscoveryJob>>()
            .FindAsync(j => (j.Status == DiscoveryStatus.Pending || j.Status == DiscoveryStatus.Running) && j.CreatedUtc < since, ct);

        // DiscoveryStatus has no Interrupted state, so a stranded scan ends as Failed with a message
        // that says why.
        var count = 0;
        // Any id that this process has queued or is running is left alone, even if its row matches
        // the query.
        foreach (var job in stranded.Where(j => !_queued.ContainsKey(j.Id) && !_running.ContainsKey(j.Id)))
        {
            job.Status = DiscoveryStatus.Failed;
            job.ErrorMessage = InterruptedMessage;
            job.CompletedUtc = DateTime.UtcNow;
            job.CurrentAddress = null;
            count++;
        }

        // The unit of work is only saved when a job was changed. The count is returned to the
        // caller, and the hosted worker does not use it.
        if (count > 0)
        {
            await services.GetRequiredService<IUnitOfWork>().SaveChangesAsync(ct);
            _logger.LogWarning("Marked {Count} discovery scan(s) left unfinished by the last run as interrupted", count);
        }
        return count;
    }

    // ---------------------------------------------------------------------
    // Probing one address

    public async Task<DiscoveryResult> ProbeSingleAsync(string ipAddress, IReadOnlyList<int>? credentialIds, CancellationToken ct = default)
    {
        // The text is trimmed before it is parsed, and IPv6 is accepted. An address that does not
        // parse throws instead of returning a result.
        if (!IPAddress.TryParse(ipAddress?.Trim(), out var address))
        {
            throw new FormatException("Type a valid IP address.");
        }

        IReadOnlyList<DeviceCredential> credentials;
        // The scope is closed before the slow network work, so no database context stays open
        // during the probe.
        await using (var scope = _scopeFactory.CreateAsyncScope())
        {
            credentials = await LoadCredentialsAsync(scope.ServiceProvider, credentialIds, ct);
        }

        // A fresh DiscoveryJob only supplies the default timeouts. ICMP, SNMP and the default
        // ports are always used, and a null credentialIds means every enabled discovery profile.
        var defaults = new DiscoveryJob();
        var options = new ProbeOptions(
            UseIcmp: true,
            UseSnmp: true,
            TcpPorts: ParsePorts(DiscoveryJob.DefaultTcpPorts),
            IcmpTimeoutMs: defaults.IcmpTimeoutMs,
            SnmpTimeoutMs: defaults.SnmpTimeoutMs,
            SnmpCredentials: credentials.Where(c => c.IsSnmp).ToList(),
            SshCredentials: credentials.Where(IsSshCredential).ToList());

        // The parsed address is written back in normal form, so the result shows the address as
        // IPAddress prints it rather than as typed.
        var result = await ProbeAddressAsync(address.ToString(), options, ct);
        // Nothing is stored and no device is added; this method only sets the Outcome, because
        // RecordAsync never sees this result.
        result.Outcome = Responded(result) ? "Responded" : "NoResponse";
        return result;
    }

    // ---------------------------------------------------------------------
    // Target expansion

    /// <summary>
    /// Expands a bare address, a CIDR block, a first-last range, or a comma-separated list of
    /// them, in order and without repeats. CIDR blocks of /30 and wider leave out their network and
    /// broadcast addresses. IPv6 is accepted as single addresses only. A malformed entry throws
    /// <see cref="FormatException"/>; a target of more than <paramref name="maxAddresses"/>
    /// addresses or a backwards range throws <see cref="ArgumentException"/>, counted before any
    /// address is built.
    /// </summary>
    public IReadOnlyList<string> ExpandTarget(string target, int maxAddresses)
    {
        // The cap must be positive; zero or a negative value throws ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxAddresses);
        if (string.IsNullOrWhiteSpace(target))
        {
            throw new ArgumentException("Give the scan a target.", nameof(target));
        }

        var blocks = new List<TargetBlock>();
        long total = 0;
        foreach (var entry in target.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var block = ParseBlock(entry);
            total += block.Count;
            if (total > maxAddresses)
            {
                throw new ArgumentException(
                    $"The target covers more than {maxAddresses.ToString("N0", CultureInfo.InvariantCulture)} addresses. Narrow it, or split it into several scans.",
                    nameof(target));
            }
            blocks.Add(block);
        }
        if (blocks.Count == 0)
        {
            throw new ArgumentException("Give the scan a target.", nameof(target));
        }

        // Repeats are compared as text, so the first time an address appears decides its place. An
        // IPv6 literal is kept in its normal form, so two spellings of the same address count
        // once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The capacity is the summed count; overlaps only make the list shorter than that.
        var addresses = new List<string>((int)total);
        foreach (var block in blocks)
        {
            if (block.Literal is not null)
            {
                if (seen.Add(block.Literal)) addresses.Add(block.Literal);
                continue;
            }
            for (var value = (long)block.First; value <= block.Last; value++)
            {
                var text = ToAddress((uint)value);
                if (seen.Add(text)) addresses.Add(text);
            }
        }
        return addresses;
    }

    private static TargetBlock ParseBlock(string entry)
    {
        // The slash is checked first, so a CIDR entry is never read as a range or a single
        // address.
        var slash = entry.IndexOf('/');
        if (slash >= 0)
        {
            var network = entry[..slash].Trim();
            if (!TryParseIPv4(network, out var address))
            {
                // An IPv6 network gets its own message, so the user learns IPv6 is only accepted
                // as single addresses. Any other failure gets the general message.
                throw IPAddress.TryParse(network, out var other) && other.AddressFamily == AddressFamily.InterNetworkV6
                    ? new FormatException($"'{entry}': only IPv4 blocks can be scanned; give IPv6 addresses one by one.")
                    : Malformed(entry);
            }
            // NumberStyles.None rejects signs and inner spaces, so the prefix can only be 0 to 32.
            if (!int.TryParse(entry[(slash + 1)..].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var prefix) || prefix > 32)
            {
                throw new FormatException($"'{entry}': the prefix length after / must be a number from 0 to 32.");
            }

            // Prefix 0 is handled on its own because C# masks a uint shift count to five bits: a
            // shift by 32 shifts by 0 and would give all ones.
            var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
            var first = address & mask;
            var last = first | ~mask;
            // The network and broadcast addresses of a /30 or wider block answer for no one host.
            return prefix <= 30 ? new TargetBlock(first + 1, last - 1, null) : new TargetBlock(first, last, null);
        }

        var dash = entry.IndexOf('-');
        if (dash >= 0)
        {
            var from = entry[..dash].Trim();
            var to = entry[(dash + 1)..].Trim();
            if (!TryParseIPv4(from, out var first) || !TryParseIPv4(to, out var last))
            {
                throw Malformed(entry);
            }
            // A backwards range throws ArgumentException, not FormatException. StartAsync catches
            // both and turns them into a Validation result.
            if (last < first)
            {
                throw new ArgumentException($"The range {from}-{to} ends before it starts.");
            }
            return new TargetBlock(first, last, null);
        }

        if (TryParseIPv4(entry, out var single))
        {
            return new TargetBlock(single, single, null);
        }
        // An IPv6 address becomes one block that holds its normal text. First and Last are not
        // used for it, and Count treats it as 1.
        if (entry.Contains(':') && IPAddress.TryParse(entry, out var v6) && v6.AddressFamily == AddressFamily.InterNetworkV6)
        {
            return new TargetBlock(0, 0, v6.ToString());
        }
        throw Malformed(entry);
    }

    /// <summary>
    /// Every malformed entry gets the same message, naming the three forms that are accepted.
    /// </summary>
    private static FormatException Malformed(string entry) =>
        new($"'{entry}' is not an IP address, a CIDR block such as 10.0.0.0/24 or a range such as 10.0.0.1-10.0.0.50.");

    /// <summary>Four dotted decimal octets only; IPAddress.TryParse would also take "10" or "10.1".</summary>
    private static bool TryParseIPv4(string text, out uint value)
    {
        // value is set to 0 before anything else, because an out parameter must be assigned on
        // every return path.
        value = 0;
        var parts = text.Split('.');
        if (parts.Length != 4)
        {
            return false;
        }
        foreach (var part in parts)
        {
            // Each octet must have one to three digits and fit in a byte, with no sign or spaces.
            // So "256" and "1.2.3" fail, while "010" is read as 10.
            if (part.Length is 0 or > 3 || !byte.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var octet))
            {
                return false;
            }
            value = (value << 8) | octet;
        }
        return true;
    }

    private static string ToAddress(uint value) =>
        string.Create(CultureInfo.InvariantCulture, $"{value >> 24}.{(value >> 16) & 0xFF}.{(value >> 8) & 0xFF}.{value & 0xFF}");

    private readonly record struct TargetBlock(uint First, uint Last, string? Literal)
    {
        public long Count => Literal is not null ? 1 : (long)Last - First + 1;
    }

    /// <summary>Comma or space separated ports, each 1 to 65535, without repeats.</summary>
    private static IReadOnlyList<int> ParsePorts(string? ports)
    {
        // A null or blank list returns empty. StartAsync rejects that when port probing is on;
        // ProbeAddressAsync treats it as no port probe.
        var parsed = new List<int>();
        if (string.IsNullOrWhiteSpace(ports))
        {
            return parsed;
        }
        // Semicolons are also accepted as separators, so "22; 80,443" parses.
        foreach (var part in ports.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // An entry that is not a number in range throws FormatException. Nothing is clamped,
            // so "0" and "70000" are both rejected.
            if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
            {
                throw new FormatException($"'{part}' is not a TCP port number from 1 to 65535.");
            }
            // A repeated port is dropped and the order of first appearance is kept, so "80,22,80"
            // gives 80 and 22.
            if (!parsed.Contains(port)) parsed.Add(port);
        }
        return parsed;
    }

    // ---------------------------------------------------------------------
    // Running a job (called by DiscoveryHostedService)

    /// <summary>Runs one queued job in the background; the task ends when the job has stored its end state.</summary>
    internal Task RunAsync(int jobId, CancellationToken stoppingToken)
    {
        // The linked source is cancelled both by the host stopping and by CancelAsync or
        // DeleteAsync. ExecuteJobAsync then tells the two apart through stoppingToken.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        // Continuations run asynchronously, so code awaiting Completion does not run inline inside
        // the finally block below.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The job is registered before the task starts, so a cancel that comes right away still
        // finds it.
        _running[jobId] = new RunningJob(cancellation, completion.Task);
        // The id is removed from _queued only after it is in _running. At every moment it is in
        // one table or the other, so ReconcileInterruptedAsync never marks it.
        _queued.TryRemove(jobId, out _);

        // Task.Run is given CancellationToken.None so the body always starts and its finally
        // always clears the job's state.
        return Task.Run(async () =>
        {
            try
            {
                await ExecuteJobAsync(jobId, cancellation.Token, stoppingToken);
            }
            catch (Exception ex)
            {
                // ExecuteJobAsync handles cancellation and probe failures itself, so this only
                // catches failures such as the first database load.
                _logger.LogError(ex, "Discovery job {JobId} could not be run", jobId);
            }
            finally
            {
                // The entry is removed and the token source disposed before Completion is set, so
                // a waiter that wakes sees the job no longer running.
                _running.TryRemove(jobId, out _);
                cancellation.Dispose();
                completion.TrySetResult();
            }
        }, CancellationToken.None);
    }

    /// <summary>Completes once every scan running now has stored its end state.</summary>
    internal Task WaitForRunningAsync() => Task.WhenAll(_running.Values.Select(r => r.Completion));

    private async Task ExecuteJobAsync(int jobId, CancellationToken ct, CancellationToken stoppingToken)
    {
        DiscoveryJob job;
        IReadOnlyList<DeviceCredential> credentials;
        await using (var scope = _scopeFactory.CreateAsyncScope())
        {
            var services = scope.ServiceProvider;
            // The job is loaded fresh, because a cancel or delete may have changed it while it
            // waited in the queue.
            var stored = await services.GetRequiredService<IRepository<DiscoveryJob>>().GetByIdAsync(jobId, ct);
            // Cancelled or deleted while it waited in the queue.
            if (stored is null || stored.Status != DiscoveryStatus.Pending)
            {
                return;
            }

            // The credentials come from the stored id list. A blank list gives every enabled
            // profile marked for discovery; a list whose ids all fail to parse gives none.
            credentials = await LoadCredentialsAsync(services, ParseIds(stored.CredentialIds), ct);
            // Running is saved before any probing, so a cancel from now on finds the run in
            // _running and the row in a state it can stop.
            stored.Status = DiscoveryStatus.Running;
            stored.StartedUtc = DateTime.UtcNow;
            await services.GetRequiredService<IUnitOfWork>().SaveChangesAsync(ct);
            // From here the job only supplies settings and its id. Each write reloads the job in
            // its own scope.
            job = stored;
        }

        var progress = new JobProgress(job.TotalAddresses);
        Publish(job.Id, DiscoveryStatus.Running, 0, job.TotalAddresses, 0, null);

        DiscoveryStatus endStatus;
        string? error = null;
        try
        {
            var addresses = ExpandTarget(job.Target, MaxAddressesPerJob);
            // Both timeouts are clamped to between 100 and 30,000 ms; a stored 50 becomes 100.
            // ProbeAddressAsync also uses the ICMP timeout for the TCP port probe.
            var options = new ProbeOptions(
                job.UseIcmp,
                job.UseSnmp,
                job.ProbeTcpPorts ? ParsePorts(job.TcpPorts) : Array.Empty<int>(),
                Math.Clamp(job.IcmpTimeoutMs, 100, 30_000),
                Math.Clamp(job.SnmpTimeoutMs, 100, 30_000),
                credentials.Where(c => c.IsSnmp).ToList(),
                credentials.Where(IsSshCredential).ToList());

            // The degree of parallelism is clamped to between 1 and 512. When ct is cancelled, no
            // new addresses start and the loop ends with OperationCanceledException.
            await Parallel.ForEachAsync(addresses,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(job.MaxConcurrency, 1, 512), CancellationToken = ct },
                async (address, token) =>
                {
                    DiscoveryResult result;
                    try
                    {
                        result = await ProbeAddressAsync(address, options, token);
                    }
                    catch (Exception ex) when (!token.IsCancellationRequested)
                    {
                        // One address that cannot be probed is recorded as such; the scan goes on.
                        _logger.LogWarning(ex, "Discovery job {JobId} could not probe {Address}", jobId, address);
                        // Base-exception message: the innermost cause is stored, not the text of a
                        // wrapper.
                        result = new DiscoveryResult { IpAddress = address, Outcome = "Error", ErrorMessage = ex.GetBaseException().Message };
                    }
                    // The token from the parallel loop is passed on, so a cancel also stops a
                    // write that is waiting for the job's lock.
                    await RecordAsync(job, progress, result, token);
                });
            // Completed is only reached when every address has been probed and recorded.
            endStatus = DiscoveryStatus.Completed;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A stop asked for by a person ends as Cancelled; NetMon shutting down mid-scan is an
            // interruption.
            endStatus = stoppingToken.IsCancellationRequested ? DiscoveryStatus.Failed : DiscoveryStatus.Cancelled;
            // A person's cancel stores no message. A shutdown stores the same message that
            // ReconcileInterruptedAsync uses.
            error = stoppingToken.IsCancellationRequested ? InterruptedMessage : null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Discovery job {JobId} failed", job.Id);
            // Any other failure, including a deleted job that RecordAsync finds missing while ct
            // is not cancelled, ends the scan as Failed with the exception's message.
            endStatus = DiscoveryStatus.Failed;
            error = ex.Message;
        }

        // FinishAsync runs for every end state, including a cancel, so the row always gets its
        // last counters and a final status.
        await FinishAsync(job.Id, progress, endStatus, error);
    }

    /// <summary>Stores one address's result, adding the device first when the job says so, and moves the counters on.</summary>
    private async Task RecordAsync(DiscoveryJob job, JobProgress progress, DiscoveryResult result, CancellationToken ct)
    {
        // This lock is per job, so saves and counter updates for one scan never overlap. Other
        // scans keep their own locks.
        await progress.Lock.WaitAsync(ct);
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var services = scope.ServiceProvider;
            // responded is worked out before the outcome changes, because every branch below
            // depends on it.
            var responded = Responded(result);

            // The outcome is chosen in order. Example: a host that answered ping only, in a job
            // with AutoAddDevices and RequireSnmpForAdd, becomes Skipped. Without
            // RequireSnmpForAdd, AddDeviceAsync sets Created, Duplicate or Error.
            if (result.Outcome == "Error")
            {
                // The probe itself failed.
            }
            else if (!responded)
            {
                result.Outcome = "NoResponse";
            }
            else if (!job.AutoAddDevices)
            {
                result.Outcome = "Responded";
            }
            else if (job.RequireSnmpForAdd && !result.SnmpResponded)
            {
                result.Outcome = "Skipped";
            }
            else
            {
                await AddDeviceAsync(services, job, result, ct);
            }

            // The counters are moved only after the outcome is final, so Created, Duplicate and
            // Skipped match what happened. NoResponse, Responded and Error have no counter of
            // their own.
            progress.Scanned++;
            if (responded) progress.Responded++;
            if (result.SnmpResponded) progress.Snmp++;
            if (result.SshResponded) progress.Ssh++;
            switch (result.Outcome)
            {
                case "Created": progress.Created++; break;
                case "Duplicate": progress.Duplicates++; break;
                case "Skipped": progress.Skipped++; break;
            }

            result.JobId = job.Id;
            await services.GetRequiredService<IRepository<DiscoveryResult>>().AddAsync(result, ct);
            // The job is reloaded in this scope so its counters can be updated. A job deleted
            // mid-scan throws here and the scan stops.
            var stored = await services.GetRequiredService<IRepository<DiscoveryJob>>().GetByIdAsync(job.Id, ct)
                ?? throw new OperationCanceledException("The scan was deleted.");
            progress.CopyTo(stored);
            stored.CurrentAddress = result.IpAddress;
            // A single save writes both the result row and the job's counters.
            await services.GetRequiredService<IUnitOfWork>().SaveChangesAsync(ct);

            // The progress event goes out after the save, so the page never shows more than the
            // database holds.
            Publish(job.Id, DiscoveryStatus.Running, progress.Scanned, progress.Total, progress.Responded, result.IpAddress);
            if (responded)
            {
                // Only hosts that responded are written to the monitor log. An Error outcome is
                // logged as not successful, with its message in brackets.
                await _monitorLog.WriteEventAsync(null, MonitorLogEntryType.DiscoveryEvent, result.Outcome != "Error",
                    $"Scan '{job.Name}' found {result.IpAddress}: {result.Outcome}{(result.ErrorMessage is { } error ? $" ({error})" : "")}.", ct: ct);
            }
        }
        finally
        {
            progress.Lock.Release();
        }
    }

    private async Task AddDeviceAsync(IServiceProvider services, DiscoveryJob job, DiscoveryResult result, CancellationToken ct)
    {
        var devices = services.GetRequiredService<IDeviceRepository>();
        Device? device = null;
        // This lock is shared by every scan. It makes the IP lookup and the insert one step within
        // this process, so two scans cannot both add the same address.
        await _deviceLock.WaitAsync(ct);
        try
        {
            // A device with this IP already existing counts as a Duplicate and is linked to the
            // result; nothing about that device changes.
            if (await devices.GetByIpAsync(result.IpAddress, ct) is { } existing)
            {
                result.Outcome = "Duplicate";
                result.DeviceId = existing.Id;
                return;
            }

            // The job's instance comes first, then the default instance. With neither, the result
            // becomes an Error and no device is added.
            var instanceId = job.InstanceId
                ?? (await services.GetRequiredService<IMonitoringInstanceRepository>().GetDefaultAsync(ct))?.Id;
            if (instanceId is null)
            {
                result.Outcome = "Error";
                result.ErrorMessage = "There is no monitoring instance to put this device in. Create one on the Instances page and scan again.";
                return;
            }

            // The template is chosen in this order: the one the job forces, then the one matched
            // from the result, then the generic template if it has a positive id. Otherwise none
            // is set.
            var templateId = job.ForceTemplateId ?? result.MatchedTemplateId
                ?? ((await _templates.GetGenericAsync(ct)) is { Id: > 0 } generic ? generic.Id : null);
            // The name falls back from sysName to the DNS name to the IP, and is cut to 200
            // characters.
            var name = result.SysName ?? result.ReverseDnsName ?? result.IpAddress;
            device = new Device
            {
                Name = name.Length > 200 ? name[..200] : name,
                IpAddress = result.IpAddress,
                Hostname = result.ReverseDnsName,
                MacAddress = result.MacAddress,
                Model = result.DetectedModel,
                Vendor = result.DetectedVendor,
                Category = result.DetectedCategory,
                Site = job.AssignSite,
                Tags = job.AssignTags,
                SysName = result.SysName,
                SysDescription = result.SysDescription,
                SysObjectId = result.SysObjectId,
                SysLocation = result.SysLocation,
                SysContact = result.SysContact,
                Location = result.SysLocation,
                SnmpCredentialId = result.SnmpResponded ? result.CredentialId : null,
                CliCredentialId = result.SshCredentialId,
                TemplateId = templateId,
                InstanceId = instanceId.Value,
                Status = DeviceStatus.Unknown,
                Source = DeviceSource.Discovery,
                DiscoveredUtc = DateTime.UtcNow,
                DiscoveryJobId = job.Id,
                LastSeenUtc = DateTime.UtcNow,
                CreatedByUserId = job.CreatedByUserId,
            };
            // A host that did not answer SNMP is watched by ping alone.
            if (!result.SnmpResponded)
            {
                // Only the monitoring mode changes; the SNMP credential id above is already null
                // for such a host.
                device.MonitoringMode = DeviceMonitoringMode.PingOnly;
            }

            await devices.AddAsync(device, ct);
            // The device is saved inside the lock, so the next scan's lookup sees it.
            await services.GetRequiredService<IUnitOfWork>().SaveChangesAsync(ct);
            result.DeviceId = device.Id;
            result.Outcome = "Created";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The unsaved device leaves the scope's change tracker, so the result can still be stored.
            if (device is not null && device.Id == 0) devices.Remove(device);
            // The failure is recorded on the result, so one failed insert does not stop the scan.
            _logger.LogWarning(ex, "Discovery job {JobId} could not add {Address}", job.Id, result.IpAddress);
            result.Outcome = "Error";
            result.ErrorMessage = ex.GetBaseException().Message;
            // Returning here skips the audit entry and the change event; the same is true of the
            // Duplicate and no-instance returns.
            return;
        }
        finally
        {
            // The lock is released in finally, so a failed or cancelled insert cannot block every
            // other scan.
            _deviceLock.Release();
        }

        // The audit entry and the event run outside the lock and only for a device that was
        // Created.
        await services.GetRequiredService<IAuditService>().RecordAsync(AuditAction.Create,
            $"Discovery added device {device.Name} ({device.IpAddress})", nameof(Device),
            device.Id.ToString(CultureInfo.InvariantCulture), device.Name, ct: ct);
        _events.Publish(new DeviceChangedEvent(device.Id, "created"));
    }

    private async Task FinishAsync(int jobId, JobProgress progress, DiscoveryStatus status, string? error)
    {
        try
        {
            // The end state is stored even when the run was cancelled.
            await using var scope = _scopeFactory.CreateAsyncScope();
            var services = scope.ServiceProvider;
            // CancellationToken.None is used for every call here, so the end state is saved even
            // after the scan's token has fired.
            var job = await services.GetRequiredService<IRepository<DiscoveryJob>>().GetByIdAsync(jobId, CancellationToken.None);
            if (job is null)
            {
                // A deleted job has nothing left to update. The final event below still goes out.
                return;
            }

            // The counters are copied from memory, so the row also gets counts for any address
            // whose own save was cut short by a cancel.
            progress.CopyTo(job);
            job.Status = status;
            job.ErrorMessage = error;
            job.CompletedUtc = DateTime.UtcNow;
            job.CurrentAddress = null;
            await services.GetRequiredService<IUnitOfWork>().SaveChangesAsync(CancellationToken.None);
            _logger.LogInformation("Discovery job {JobId} ended {Status}: {Scanned} scanned, {Responded} responded, {Created} added",
                jobId, status, progress.Scanned, progress.Responded, progress.Created);
        }
        catch (Exception ex)
        {
            // A failed save is logged but not thrown, so RunAsync's finally still runs and the
            // final event still goes out.
            _logger.LogError(ex, "The end state of discovery job {JobId} could not be stored", jobId);
        }

        Publish(jobId, status, progress.Scanned, progress.Total, progress.Responded, null);
    }

    // ---------------------------------------------------------------------
    // Probes

    private async Task<DiscoveryResult> ProbeAddressAsync(string address, ProbeOptions options, CancellationToken ct)
    {
        // The steps run in order: ICMP, TCP ports, SNMP, then SSH only as a fallback, then DNS and
        // MAC for hosts that responded, then classification. Each later step can use what the
        // earlier ones found.
        var result = new DiscoveryResult { IpAddress = address };

        if (options.UseIcmp)
        {
            var reply = await _ping.PingOnceAsync(address, options.IcmpTimeoutMs, ct: ct);
            if (reply.Success)
            {
                result.IcmpResponded = true;
                // The round-trip time is rounded to two decimal places.
                result.IcmpRoundTripMs = Math.Round(reply.RoundTripMs, 2);
                result.IcmpTtl = reply.Ttl;
            }
        }

        IReadOnlyList<int> open = Array.Empty<int>();
        if (options.TcpPorts.Count > 0)
        {
            var ports = await _ping.ProbePortsAsync(address, options.TcpPorts, options.IcmpTimeoutMs, ct);
            // Open ports are sorted, so OpenPorts reads like "22,80,443" whatever order the probe
            // gave them in.
            open = ports.Where(p => p.IsOpen).Select(p => p.Port).Order().ToList();
            if (open.Count > 0)
            {
                result.OpenPorts = string.Join(',', open.Select(p => p.ToString(CultureInfo.InvariantCulture)));
            }
        }

        if (options.UseSnmp)
        {
            await ProbeSnmpAsync(result, options, ct);
        }

        // SSH is the fallback for hosts SNMP said nothing about. It is not tried where the port
        // probe found 22 closed, nor at an address that gave no sign of life to the probes that ran.
        var sshClosed = options.TcpPorts.Contains(22) && !open.Contains(22);
        // If no ICMP or port probe ran, there is nothing to show a sign of life, so the host
        // counts as alive. For example, an SNMP-only job still tries SSH when SNMP fails.
        var alive = result.IcmpResponded || open.Count > 0 || (!options.UseIcmp && options.TcpPorts.Count == 0);
        if (!result.SnmpResponded && options.SshCredentials.Count > 0 && !sshClosed && alive)
        {
            await ProbeSshAsync(result, options, ct);
        }

        if (Responded(result))
        {
            // DNS and ARP lookups only run for hosts that responded, so silent addresses do not
            // wait for the DNS timeout.
            result.ReverseDnsName = await ReverseDnsAsync(address, ct);
            result.MacAddress = LookUpMac(address);
        }

        // Classification runs for every result. One with no SNMP, no SSH, no open ports and no DNS
        // name keeps its default identity source.
        await ClassifyAsync(result, open, ct);
        result.ProbedUtc = DateTime.UtcNow;
        return result;
    }

    private async Task ProbeSnmpAsync(DiscoveryResult result, ProbeOptions options, CancellationToken ct)
    {
        // With no SNMP credentials the probe is not sent at all, and the result says why.
        if (options.SnmpCredentials.Count == 0)
        {
            result.SnmpOutcome = SnmpProbeOutcome.NoCredentials;
            result.SnmpDetail = "No SNMP credential profile to try.";
            return;
        }

        // This Device only carries the address and timeout to the credential resolver; it is never
        // saved.
        var device = new Device { Name = result.IpAddress, IpAddress = result.IpAddress, SnmpTimeoutMs = options.SnmpTimeoutMs };
        var rejected = false;
        string? lastError = null;
        foreach (var credential in options.SnmpCredentials)
        {
            // Each credential is tried with every target the resolver builds for it, in order,
            // with SnmpRetries as the retry count. The first answer ends the search.
            foreach (var target in _resolver.BuildSnmpCandidates(device, credential, options.SnmpTimeoutMs, SnmpRetries))
            {
                ct.ThrowIfCancellationRequested();
                var response = await _snmp.ProbeAsync(target, ct);
                if (response.Success)
                {
                    // The system group is read with the target that answered, before the flags are
                    // set.
                    await FillSystemGroupAsync(result, target, response, ct);
                    result.SnmpResponded = true;
                    result.SnmpOutcome = SnmpProbeOutcome.Answered;
                    result.SnmpVersion = target.Version;
                    result.CredentialId = credential.Id;
                    result.SnmpDetail = $"Answered {target.Version} with '{credential.Name}'.";
                    return;
                }

                // The check is repeated after a failed probe, so a failure caused by a cancel ends
                // the scan instead of being stored as the last error.
                ct.ThrowIfCancellationRequested();
                if (response.ErrorKind == SnmpErrorKind.Authentication)
                {
                    // An authentication error from any credential marks the whole result
                    // AuthenticationFailed, even if a later credential only timed out.
                    rejected = true;
                }
                // Each failure overwrites this text, so only the last credential's error goes into
                // SnmpDetail.
                lastError = $"'{credential.Name}' ({target.Version}): {response.Error ?? response.ErrorKind.ToString()}";

                // A v3 agent that does not answer the first protocol pair answers none of them.
                if (target.Version == SnmpVersion.V3 && response.ErrorKind == SnmpErrorKind.Timeout)
                {
                    // The break leaves this credential's remaining targets and goes on to the next
                    // credential.
                    break;
                }
            }
        }

        result.SnmpOutcome = rejected ? SnmpProbeOutcome.AuthenticationFailed : SnmpProbeOutcome.NoAnswer;
        result.SnmpDetail = lastError;
    }

    /// <summary>Reads the MIB-II system group, keeping what the probe itself returned where the GET has nothing.</summary>
    private async Task FillSystemGroupAsync(DiscoveryResult result, SnmpTarget target, SnmpResponse probe, CancellationToken ct)
    {
        SnmpResponse? system = null;
        try
        {
            // A GET that throws leaves system null, and the values then come from the probe's own
            // response.
            system = await _snmp.GetAsync(target, SystemOids, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "The system group of {Address} could not be read", result.IpAddress);
        }

        string? Read(string oid)
        {
            // A binding from the GET is used when the GET succeeded and the binding is not an
            // error. Otherwise the probe response's binding for the same OID is used.
            var bind = (system is { Success: true } ? system.Find(oid) : null) is { IsError: false } found ? found : probe.Find(oid);
            var text = bind is { IsError: false } ? bind.AsString()?.Trim() : null;
            // An empty or blank value becomes null, so the name fallbacks in AddDeviceAsync skip
            // it.
            return string.IsNullOrEmpty(text) ? null : text;
        }

        result.SysName = Read(SysNameOid);
        result.SysDescription = Read(SysDescrOid);
        // A leading dot is removed from the object id before classification and template matching
        // use it.
        result.SysObjectId = Read(SysObjectIdOid)?.TrimStart('.');
        result.SysLocation = Read(SysLocationOid);
        result.SysContact = Read(SysContactOid);
    }

    private async Task ProbeSshAsync(DiscoveryResult result, ProbeOptions options, CancellationToken ct)
    {
        // This Device only carries the address to BuildSshConnection; it is never saved.
        var device = new Device { Name = result.IpAddress, IpAddress = result.IpAddress };
        foreach (var credential in options.SshCredentials)
        {
            SshIdentity? identity;
            try
            {
                identity = await _sshProbe.IdentifyAsync(_resolver.BuildSshConnection(device, credential, SshTimeoutMs), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // A cancel is passed up so the scan stops, instead of being stored as an SSH
                // error.
                throw;
            }
            catch (Exception ex)
            {
                // The host itself did not give a shell; another credential will fare no better.
                result.ErrorMessage ??= "SSH: " + ex.GetBaseException().Message;
                // The first connection failure ends the SSH probe. ??= keeps a message that is
                // already set.
                return;
            }

            // Null: this credential did not authenticate, so the next one is tried.
            if (identity is null)
            {
                // A null identity means this credential did not authenticate, so the loop moves to
                // the next one.
                continue;
            }

            result.SshResponded = true;
            result.SshCredentialId = credential.Id;
            // ??= keeps any sysName or description already set; SSH only fills in what is missing.
            result.SysName ??= identity.Hostname;
            result.SysDescription ??= DescribeSsh(identity);
            // ClassifyAsync's SSH branch does not overwrite the vendor and category set here.
            result.DetectedVendor = identity.Vendor;
            result.DetectedCategory = identity.Category;
            // When SSH reports no model, the vendor name is used instead.
            result.DetectedModel = identity.Model ?? identity.VendorName;
            return;
        }
    }

    private static string? DescribeSsh(SshIdentity identity)
    {
        // Blank parts are left out. Example: a vendor name and a software version with no model
        // give "vendor version (read over SSH)"; no parts at all give null.
        var parts = new[] { identity.VendorName, identity.Model, identity.SoftwareVersion }
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToList();
        return parts.Count == 0 ? null : string.Join(" ", parts) + " (read over SSH)";
    }

    /// <summary>SNMP identity first, then SSH, then what the open ports suggest, then the DNS name.</summary>
    private async Task ClassifyAsync(DiscoveryResult result, IReadOnlyList<int> open, CancellationToken ct)
    {
        if (result.SnmpResponded)
        {
            // Vendor, category and model come from the sysObjectID and description. A blank model
            // becomes null.
            var (vendor, category, model) = _templates.Classify(result.SysObjectId, result.SysDescription);
            result.DetectedVendor = vendor;
            result.DetectedCategory = category;
            result.DetectedModel = string.IsNullOrWhiteSpace(model) ? null : model;
            result.IdentitySource = DeviceIdentitySource.Snmp;
            var template = await _templates.MatchAsync(result.SysObjectId, result.SysDescription, result.DetectedModel, ct);
            // A template with an id that is not positive counts as no match, so AddDeviceAsync
            // moves on to its next template choice.
            result.MatchedTemplateId = template is { Id: > 0 } ? template.Id : null;
            return;
        }

        if (result.SshResponded)
        {
            result.IdentitySource = DeviceIdentitySource.Ssh;
            // Matching over SSH has no sysObjectID, so only the description and model that SSH
            // produced are used.
            var template = await _templates.MatchAsync(null, result.SysDescription, result.DetectedModel, ct);
            result.MatchedTemplateId = template is { Id: > 0 } ? template.Id : null;
            return;
        }

        // The open-port hint sets vendor and category only; no template is matched for it.
        if (FingerprintPorts(open) is { } hint)
        {
            result.DetectedVendor = hint.Vendor;
            result.DetectedCategory = hint.Category;
            result.IdentitySource = DeviceIdentitySource.PortFingerprint;
            return;
        }

        if (result.ReverseDnsName is not null)
        {
            // A DNS name only records where the identity came from; it sets no vendor or category.
            result.IdentitySource = DeviceIdentitySource.ReverseDns;
        }
    }

    /// <summary>The device-type hint that the open ports give, or null.</summary>
    private static (DeviceVendor Vendor, DeviceCategory Category)? FingerprintPorts(IReadOnlyList<int> open)
    {
        if (open.Count == 0)
        {
            return null;
        }

        // The checks run in order and the first hit wins. Example: open ports 22, 3389 and 9100
        // classify as a printer, because 9100 is checked before 3389.
        bool Has(params int[] ports) => ports.Any(open.Contains);
        if (Has(8291, 8728, 8729)) return (DeviceVendor.MikroTik, DeviceCategory.Router);
        if (Has(9100, 515)) return (DeviceVendor.Unknown, DeviceCategory.Printer);
        if (Has(554)) return (DeviceVendor.Unknown, DeviceCategory.IpCamera);
        if (Has(902)) return (DeviceVendor.VMware, DeviceCategory.Hypervisor);
        if (Has(8006)) return (DeviceVendor.Linux, DeviceCategory.Hypervisor);
        if (Has(3389, 5985, 135)) return (DeviceVendor.Windows, DeviceCategory.Server);
        if (Has(5060)) return (DeviceVendor.Unknown, DeviceCategory.VoiceGateway);
        if (Has(389, 1433, 1521, 3306, 5432, 6379)) return (DeviceVendor.Unknown, DeviceCategory.Server);
        return null;
    }

    private static async Task<string?> ReverseDnsAsync(string address, CancellationToken ct)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timer runs on a token linked to the caller's, so both the 2-second limit and a scan
        // cancel stop the lookup.
        timeout.CancelAfter(DnsTimeoutMs);
        try
        {
            // Passing an IP address string makes this a reverse lookup of that address.
            var entry = await Dns.GetHostEntryAsync(address, timeout.Token);
            var name = entry.HostName?.Trim().TrimEnd('.');
            // A trailing dot is removed. A name that only repeats the address is dropped, so it is
            // not taken for a real hostname.
            return string.IsNullOrEmpty(name) || string.Equals(name, address, StringComparison.OrdinalIgnoreCase) ? null : name;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the timer's cancel returns null; a cancel of the scan itself is passed on.
            return null;
        }
        catch (SocketException)
        {
            // A failed lookup means there is no name, not that the probe failed.
            return null;
        }
    }

    /// <summary>The MAC address the local ARP table holds for the address (Linux), or null.</summary>
    private static string? LookUpMac(string address)
    {
        const string ArpTable = "/proc/net/arp";
        try
        {
            // Without this file, for example on a platform other than Linux, no MAC is recorded.
            if (!File.Exists(ArpTable))
            {
                return null;
            }
            // The first line of the file is its column header. Then each row lists the IP first
            // and the hardware address in the fourth column.
            foreach (var line in File.ReadLines(ArpTable).Skip(1))
            {
                var columns = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (columns.Length >= 4 && columns[0] == address && columns[3] != "00:00:00:00:00:00")
                {
                    // The MAC is stored in upper case.
                    return columns[3].ToUpperInvariant();
                }
            }
        }
        catch (IOException)
        {
        }
        return null;
    }

    // ---------------------------------------------------------------------
    // Helpers

    /// <summary>
    /// The credentials to try, lowest DiscoveryPriority first: the given ids, or with none given every
    /// enabled profile marked for discovery. Disabled profiles are never used.
    /// </summary>
    private static async Task<IReadOnlyList<DeviceCredential>> LoadCredentialsAsync(
        IServiceProvider services, IReadOnlyList<int>? ids, CancellationToken ct)
    {
        var repository = services.GetRequiredService<IRepository<DeviceCredential>>();
        IReadOnlyList<DeviceCredential> credentials;
        // A null list means every enabled profile marked for discovery. A non-null empty list
        // matches nothing, so SNMP then reports NoCredentials.
        if (ids is null)
        {
            credentials = await repository.FindAsync(c => c.IsEnabled && c.UseInDiscovery, ct);
        }
        else
        {
            // The ids are copied to an array so the predicate tests membership against a fixed
            // set.
            var wanted = ids.ToArray();
            credentials = await repository.FindAsync(c => c.IsEnabled && wanted.Contains(c.Id), ct);
        }
        // Lower DiscoveryPriority is tried first, with Id breaking ties, so the order of attempts
        // is stable.
        return credentials.OrderBy(c => c.DiscoveryPriority).ThenBy(c => c.Id).ToList();
    }

    /// <summary>Null for no stored list (every enabled profile); ids that do not parse are dropped.</summary>
    private static IReadOnlyList<int>? ParseIds(string? csv)
    {
        // Only a blank string means every profile. A list like "x" parses to an empty list and
        // gives no credentials.
        if (string.IsNullOrWhiteSpace(csv))
        {
            return null;
        }
        // Example: "3, x, 3, -1" gives [3]. The entries that do not parse or are not positive
        // become zero and are dropped, and the repeat is removed.
        return csv.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(part => int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
    }

    private static bool IsSshCredential(DeviceCredential credential) =>
        credential.Type is CredentialType.SshPassword or CredentialType.SshPrivateKey;

    /// <summary>
    /// A single open port is enough to count as a response, even without ping.
    /// </summary>
    private static bool Responded(DiscoveryResult result) =>
        result.IcmpResponded || result.SnmpResponded || result.SshResponded || !string.IsNullOrEmpty(result.OpenPorts);

    /// <summary>
    /// The name is used when it has text; otherwise the target stands in for it in audit entries.
    /// </summary>
    private static string Title(DiscoveryJob job) => string.IsNullOrWhiteSpace(job.Name) ? job.Target : job.Name;

    /// <summary>
    /// A null current address is sent as an empty string.
    /// </summary>
    private void Publish(int jobId, DiscoveryStatus status, int scanned, int total, int found, string? current) =>
        _events.Publish(new DiscoveryProgressEvent(jobId, status, scanned, total, found, current ?? string.Empty));

    /// <summary>
    /// Cancellation stops the run. Completion finishes after FinishAsync and the cleanup in
    /// RunAsync.
    /// </summary>
    private sealed record RunningJob(CancellationTokenSource Cancellation, Task Completion);

    /// <summary>
    /// Built once per job or single probe and shared by every parallel address probe; it is never
    /// changed after that.
    /// </summary>
    private sealed record ProbeOptions(
        bool UseIcmp,
        bool UseSnmp,
        IReadOnlyList<int> TcpPorts,
        int IcmpTimeoutMs,
        int SnmpTimeoutMs,
        IReadOnlyList<DeviceCredential> SnmpCredentials,
        IReadOnlyList<DeviceCredential> SshCredentials);

    /// <summary>A running job's counters; the lock also serialises the job's database writes.</summary>
    private sealed class JobProgress(int total)
    {
        /// <summary>
        /// RecordAsync holds this lock for each address. FinishAsync does not take it, because it
        /// runs after the parallel loop has ended.
        /// </summary>
        public SemaphoreSlim Lock { get; } = new(1, 1);
        public int Total { get; } = total;
        public int Scanned { get; set; }
        public int Responded { get; set; }
        public int Snmp { get; set; }
        public int Ssh { get; set; }
        public int Created { get; set; }
        public int Duplicates { get; set; }
        public int Skipped { get; set; }

        /// <summary>
        /// Only the counters are copied; status, times and the current address stay with the
        /// caller.
        /// </summary>
        public void CopyTo(DiscoveryJob job)
        {
            job.ScannedCount = Scanned;
            job.RespondedCount = Responded;
            job.SnmpCount = Snmp;
            job.SshCount = Ssh;
            job.CreatedCount = Created;
            job.DuplicateCount = Duplicates;
            job.SkippedCount = Skipped;
        }
    }
}
