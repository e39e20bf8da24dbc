/*
 * Opens interactive SSH terminals to devices and keeps track of the ones that are open. It loads
 * the device and its linked credential in a fresh scope and checks access through
 * SshTerminalAccess. It can also decrypt the stored login, then reserves an admission slot before
 * asking the connector for a shell. A successful shell is wrapped in an SshTerminalSession, kept
 * in the open set and audited, and each session reports its end back through OnClosedAsync, which
 * removes it and audits the close. Admission counts both open sessions and connects still in
 * flight, under one lock, against per-person and instance-wide limits.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Terminal;

/// <summary>
/// Opens and tracks interactive SSH terminals.
///
/// Limits are enforced here, where the shell exists, rather than in the page.
/// </summary>
public sealed class SshTerminalService
{
    /// <summary>
    /// Setting keys read on each open, not cached, so a changed limit applies to the next terminal;
    /// defaults live at the read sites.
    /// </summary>
    public const string MaxSessionsPerUserKey = "Terminal.MaxSessionsPerUser";
    public const string MaxSessionsKey = "Terminal.MaxSessions";
    public const string IdleTimeoutKey = "Terminal.IdleTimeoutMinutes";
    public const string MaxDurationKey = "Terminal.MaxSessionMinutes";
    public const string ConnectTimeoutKey = "Terminal.ConnectTimeoutSeconds";

    private readonly IServiceScopeFactory _scopes;
    private readonly ISshTerminalConnector _connector;
    private readonly ISettingsProvider _settings;
    private readonly IClock _clock;
    private readonly ILogger<SshTerminalService> _logger;

    /// <summary>
    /// Holds each session from its successful connect until the session reports its close through
    /// OnClosedAsync.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SshTerminalSession> _open = new();
    /// <summary>
    /// One entry per OpenAsync call between Reserve and Unreserve, so the same actor can appear
    /// more than once; only touched under _admission.
    /// </summary>
    private readonly List<SshTerminalActor> _connecting = [];
    private readonly object _admission = new();

    public SshTerminalService(
        IServiceScopeFactory scopes,
        ISshTerminalConnector connector,
        ISettingsProvider settings,
        IClock clock,
        ILogger<SshTerminalService> logger)
    {
        _scopes = scopes;
        _connector = connector;
        _settings = settings;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Returns a copied list, so callers can enumerate it while sessions open and close.
    /// </summary>
    public IReadOnlyCollection<SshTerminalSession> OpenSessions => _open.Values.ToList();

    /// <summary>
    /// Whether the device can be opened, and if not, why not. Used to show the right button and
    /// the right hint on the actions popup without opening a connection.
    /// </summary>
    public async Task<SshTerminalDevice?> GetOfferAsync(int deviceId, SshTerminalActor actor, CancellationToken ct = default)
    {
        var (device, credential) = await LoadAsync(deviceId, ct);
        // A missing device gives null here rather than an offer, so the caller can tell "gone"
        // from "refused".
        if (device is null) return null;

        return new SshTerminalDevice(device.Id, device.Name,
            SshTerminalAccess.For(device, credential, actor.IsSuperAdmin, actor.Permissions));
    }

    /// <summary>
    /// Opens a terminal to a device.
    ///
    /// The returned session must let <see cref="SshTerminalSession.RunAsync"/> finish or be
    /// closed, or it holds a slot and a shell stream until the server drops it.
    /// </summary>
    public async Task<SshTerminalSession> OpenAsync(int deviceId, SshTerminalLogin login, string? username,
                                                    string? password, TerminalSize size,
                                                    SshTerminalActor actor, CancellationToken ct = default)
    {
        var (device, credential) = await LoadAsync(deviceId, ct);
        if (device is null)
            throw new SshTerminalException("That device no longer exists.");

        var offer = SshTerminalAccess.For(device, credential, actor.IsSuperAdmin, actor.Permissions);
        // The same access rule as GetOfferAsync is checked again, because the device or
        // permissions may have changed since the popup was shown.
        if (offer.State != SshTerminalDevice.Ready)
            throw new SshTerminalException(offer.Reason ?? "This device cannot be opened in a terminal.");

        DecryptedCredential? stored = null;
        if (login == SshTerminalLogin.StoredCredential)
        {
            // A device can reference a credential row that no longer loads; LoadAsync then returns
            // it as null.
            if (credential is null)
                throw new SshTerminalException("The login stored for this device is no longer available.");
            stored = await DecryptAsync(credential, ct);
        }

        // Prefers the IP address and falls back to the hostname; the offer check above is relied
        // on to guarantee one exists, as it is for a valid SshPort.
        var host = TunnelSession.DialHost(device.IpAddress ?? device.Hostname)!;
        // A stored credential wins over typed values; a typed username is trimmed but the password
        // is used as typed, e.g. " admin " becomes "admin".
        var resolvedUser = stored?.Username ?? username?.Trim();
        var resolvedPassword = stored?.Password ?? password;

        // Reserving before the connect makes opens still in their handshake count against the
        // limits; a refusal here throws before the try, so it gets no audit entry.
        Reserve(actor);
        ISshTerminal? terminal = null;
        try
        {
            // The timeout setting is in seconds and defaults to 15, giving 15000 ms.
            terminal = await _connector.OpenAsync(new SshConnection(
                host, device.SshPort, resolvedUser!, resolvedPassword, stored?.PrivateKeyPem, stored?.PrivateKeyPassphrase,
                TimeoutMs: _settings.GetInt(ConnectTimeoutKey, 15) * 1000), size, ct);

            // Both limits are floored at one minute, so a setting of 0 or below becomes 1; the
            // maximum duration defaults to 480 minutes.
            var session = new SshTerminalSession(
                terminal, actor, device.Id, device.Name, host, device.SshPort,
                resolvedUser!, login,
                TimeSpan.FromMinutes(Math.Max(1, _settings.GetInt(IdleTimeoutKey, (int)SshTerminalOptions.DefaultIdleTimeout.TotalMinutes))),
                TimeSpan.FromMinutes(Math.Max(1, _settings.GetInt(MaxDurationKey, 480))),
                _clock, OnClosedAsync);

            // Added before the finally unreserves, so the session is never missing from both the
            // open set and the connecting list.
            _open[session.Id] = session;

            // Not awaited so the caller gets the session at once; AuditAsync catches its own
            // failures, so the discarded task does not fault.
            _ = AuditAsync(actor, AuditAction.TerminalOpened, true, device,
                $"Opened an SSH terminal on {device.Name} as {resolvedUser} ({host}:{device.SshPort})",
                new { host, device.SshPort, credentialUsed = stored is not null }, CancellationToken.None);

            return session;
        }
        catch (Exception e) when (e is SshTerminalException or SshTerminalConnectException)
        {
            // Only refusals and connect failures are audited; other exceptions, such as
            // cancellation, pass through without an entry.
            await AuditAsync(actor, AuditAction.TerminalRefused, false, device,
                $"Could not open an SSH terminal on {device.Name}: {e.Message}", null, CancellationToken.None);
            // Connect failures are rewrapped with their message and inner exception, so callers
            // need catch only one type.
            throw e as SshTerminalException ?? new SshTerminalException(e.Message, e);
        }
        finally
        {
            // Runs on success as well, by which point the session is already counted through
            // _open.
            Unreserve(actor);
        }
    }

    // ---------------------------------------------------------------------
    // Admission. Limits are per person (a forgotten tab should not lock
    // everyone out) and across the instance (each shell is a live stream).
    // ---------------------------------------------------------------------

    private void Reserve(SshTerminalActor actor)
    {
        // Defaults are 3 per person and 20 in total, each floored at 1.
        var perUser = Math.Max(1, _settings.GetInt(MaxSessionsPerUserKey, 3));
        var total = Math.Max(1, _settings.GetInt(MaxSessionsKey, 20));

        lock (_admission)
        {
            // Example: with a limit of 3, two open terminals plus one still connecting make 3, so
            // a fourth attempt is refused.
            var mine = _open.Values.Count(s => IsSamePerson(s.Actor, actor))
                     + _connecting.Count(a => IsSamePerson(a, actor));

            var all = _open.Count + _connecting.Count;

            // The per-person limit is checked first, so a person at their own limit sees that
            // message even when the instance is also full.
            if (mine >= perUser)
                throw new SshTerminalException(
                    $"You already have {mine} terminal{(mine == 1 ? string.Empty : "s")} open, the most one person may have at once. Close one first.");

            if (all >= total)
                throw new SshTerminalException(
                    $"NetMon already has {all} terminals open, the most it allows at once. Try again when one has closed.");

            _connecting.Add(actor);
        }
    }

    private void Unreserve(SshTerminalActor actor)
    {
        lock (_admission)
            _connecting.Remove(actor);
    }

    /// <summary>
    /// Passed to every session as its close callback; it removes the entry, then writes a close
    /// audit with the duration in whole seconds.
    /// </summary>
    private async Task OnClosedAsync(SshTerminalSession session, string reason)
    {
        _open.TryRemove(session.Id, out _);

        var duration = _clock.UtcNow - session.OpenedUtc;

        await AuditAsync(session.Actor, AuditAction.TerminalClosed, true, session.DeviceId, session.DeviceName,
            $"Closed the SSH terminal on {session.DeviceName} as {session.Username} after {Describe(duration)}. {reason}",
            new { session.Id, durationSeconds = (long)duration.TotalSeconds, reason }, CancellationToken.None);
    }

    // ---------------------------------------------------------------------
    // Infrastructure. The service is a singleton but devices and encrypted
    // credentials live behind the DbContext, so each use takes a scoped one.
    // ---------------------------------------------------------------------

    private async Task<(Device? device, DeviceCredential? credential)> LoadAsync(int deviceId, CancellationToken ct)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var device = await scope.ServiceProvider.GetRequiredService<IDeviceRepository>().GetByIdAsync(deviceId, ct);

        // Without a linked credential id the second query is skipped and the credential is null.
        if (device?.CliCredentialId is not { } credentialId)
            return (device, null);

        var credential = await scope.ServiceProvider.GetRequiredService<IRepository<DeviceCredential>>()
            .GetByIdAsync(credentialId, ct);

        return (device, credential);
    }

    private async Task<DecryptedCredential> DecryptAsync(DeviceCredential credential, CancellationToken ct)
    {
        await using var scope = _scopes.CreateAsyncScope();
        // The resolver decrypts synchronously while the scope is still alive.
        return scope.ServiceProvider.GetRequiredService<ICredentialResolver>().Decrypt(credential);
    }

    private Task AuditAsync(SshTerminalActor actor, AuditAction action, bool success,
                            Device device, string description, object? details, CancellationToken ct)
        => AuditAsync(actor, action, success, device.Id, device.Name, description, details, ct);

    private async Task AuditAsync(SshTerminalActor actor, AuditAction action, bool success,
                                  int deviceId, string deviceName, string description, object? details,
                                  CancellationToken ct)
    {
        try
        {
            await using var scope = _scopes.CreateAsyncScope();
            // The description is cut to 2000 characters and any details object is stored as JSON.
            await scope.ServiceProvider.GetRequiredService<IAuditRepository>().AppendAsync(new AuditLog
            {
                TimestampUtc = _clock.UtcNow,
                UserId = actor.UserId,
                Username = actor.Username,
                Action = action,
                EntityType = "Device",
                EntityId = deviceId.ToString(CultureInfo.InvariantCulture),
                EntityName = deviceName,
                Description = description.Length > 2000 ? description[..2000] : description,
                IpAddress = actor.IpAddress,
                UserAgent = actor.UserAgent,
                Success = success,
                NewValuesJson = details is null ? null : JsonSerializer.Serialize(details)
            }, ct);
        }
        catch (Exception e)
        {
            // Auditing a shell must never be what stops one opening, closing or producing output.
            _logger.LogError(e, "Could not write the audit entry for a terminal session on device {DeviceId}", deviceId);
        }
    }

    /// <summary>
    /// Compares user ids when both actors have one, otherwise usernames ignoring case, so "Admin"
    /// and "admin" without ids count as one person.
    /// </summary>
    private static bool IsSamePerson(SshTerminalActor a, SshTerminalActor b)
        => a.UserId is { } ia && b.UserId is { } ib
            ? ia == ib
            : string.Equals(a.Username, b.Username, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Examples: 45 seconds gives "45 s", 20 minutes "20 min", 90 minutes "1 h 30 min"; a negative
    /// span shows as "0 s".
    /// </summary>
    private static string Describe(TimeSpan span)
        => span.TotalMinutes < 1 ? $"{Math.Max(0, (int)span.TotalSeconds)} s"
         : span.TotalHours < 1 ? $"{(int)span.TotalMinutes} min"
         : $"{(int)span.TotalHours} h {span.Minutes} min";
}
