/*
 * Drives the SSH terminal service against a local SSH server, from the offer a page shows, through
 * opening, running and typing into a session, to closing it and the audit entries that follow.
 * TerminalHost seeds one device with a protected CLI credential and offers helpers that build
 * actors with chosen permissions and open sessions with a typed password. Its disposal closes any
 * sessions still open before the services are torn down. Screen collects a running session's
 * output under a lock and polls it until a marker appears. The three test classes cover a working
 * session, refusals for permissions and passwords, and the per-user session limit.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Infrastructure.Data;
using NetMon.Services.Hosting;
using NetMon.Services.Terminal;
using NetMon.Tests.Infrastructure;

namespace NetMon.Tests.Services;

/// <summary>
/// The terminal service as the page uses it, over a seeded test database and the stubs/ssh stand-in:
/// the infrastructure as AddNetMonInfrastructure registers it (the secret key file in a temporary
/// folder), the settings provider, and one device at 127.0.0.1:2222 whose CLI credential is the
/// stand-in's netmon-cisco login.
/// </summary>
file sealed class TerminalHost() : ServiceHost("terminal")
{
    /// <summary>
    /// Registered as a singleton, so OpenSessions is the same list across every call in a test.
    /// </summary>
    public SshTerminalService Terminals => Services.GetRequiredService<SshTerminalService>();

    /// <summary>
    /// Set from the generated key once the device has been saved.
    /// </summary>
    public int DeviceId { get; private set; }

    public static async Task<TerminalHost> StartAsync(TestDatabase database)
    {
        // The SSH server is started before the services are built, so every open in the tests has
        // something to connect to.
        StandIns.Start("ssh");
        var host = new TerminalHost();
        await host.BuildAsync(database, "Terminal-test-1!", services =>
        {
            // The settings provider lets the limit test change MaxSessionsPerUserKey after the
            // host is built.
            services.AddSingleton<ISettingsProvider, SettingsProvider>();
            services.AddSingleton<SshTerminalService>();
        }, systemAudit: false);
        // The repository and the unit of work come from this one scope, so SaveChangesAsync
        // commits the added device; the scope is disposed when StartAsync returns.
        await using var scope = host.Services.CreateAsyncScope();
        var sp = scope.ServiceProvider;
        var protector = sp.GetRequiredService<ISecretProtector>();
        // The password is protected with the protector whose key file is in this host's temporary
        // folder, and the stored-credential login in the access test opens with it.
        var device = new Device
        {
            Name = "router",
            IpAddress = "127.0.0.1",
            SshPort = 2222,
            InstanceId = (await sp.GetRequiredService<IMonitoringInstanceRepository>().GetDefaultAsync())!.Id,
            CliCredential = new DeviceCredential
            {
                Name = "cisco login",
                Type = CredentialType.SshPassword,
                Username = "netmon-cisco",
                PasswordProtected = protector.Protect("device-secret"),
            },
        };
        await sp.GetRequiredService<IDeviceRepository>().AddAsync(device);
        await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        // device.Id is filled in only by the save above.
        host.DeviceId = device.Id;
        return host;
    }

    /// <summary>
    /// The first argument is null, so these actors have no user id; the limit test shows that such
    /// actors are told apart by name, ignoring case.
    /// </summary>
    public static SshTerminalActor Actor(string username, params Permission[] permissions) =>
        new(null, username, false, permissions.ToHashSet(), "127.0.0.1");

    /// <summary>
    /// The username is passed with spaces around it, and the session test expects it back as
    /// "netmon-cisco", so it is trimmed. The 100 by 30 size is what "show terminal" reports.
    /// </summary>
    public Task<SshTerminalSession> OpenTypedAsync(SshTerminalActor actor, string password = "device-secret") =>
        Terminals.OpenAsync(DeviceId, SshTerminalLogin.TypedPassword, " netmon-cisco ", password, new TerminalSize(100, 30), actor);

    public async Task<List<AuditLog>> AuditAsync(AuditAction action)
    {
        await using var scope = Services.CreateAsyncScope();
        // Ordered by Id, so the entries come back in the order they were written.
        return await scope.ServiceProvider.GetRequiredService<NetMonDbContext>().AuditLogs
            .Where(a => a.Action == action).OrderBy(a => a.Id).ToListAsync();
    }

    public override async ValueTask DisposeAsync()
    {
        // Closes every session a test left open before the services those sessions use are
        // disposed.
        foreach (var session in Terminals.OpenSessions) await session.CloseAsync("The test ended.");
        await base.DisposeAsync();
    }
}

/// <summary>Output of a running session, collected as the page's sink receives it.</summary>
file sealed class Screen
{
    /// <summary>
    /// Written by the sink on the session's output path and read by WaitForAsync on the test's
    /// path; every access takes a lock on it.
    /// </summary>
    private readonly StringBuilder _text = new();

    public Task Sink(string part)
    {
        // The sink does its work synchronously and returns a completed task.
        lock (_text) _text.Append(part);
        return Task.CompletedTask;
    }

    public async Task<string> WaitForAsync(string marker)
    {
        // Polls every 50 ms for up to 10 seconds, about 200 checks, before giving up.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            lock (_text)
                if (_text.ToString().Contains(marker)) return _text.ToString();
            // The timeout message includes everything received so far, so a failure shows what the
            // session printed instead.
            if (DateTime.UtcNow > deadline) lock (_text) throw new TimeoutException($"No \"{marker}\" in: {_text}");
            await Task.Delay(50);
        }
    }
}

public sealed class TerminalSessionTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task A_typed_password_opens_a_shell_that_answers_a_line_and_closing_frees_the_slot_and_is_audited()
    {
        await using var host = await TerminalHost.StartAsync(database);
        var actor = TerminalHost.Actor("operator", Permission.ToolsRun);

        // Operator holds ToolsRun only.
        var offer = (await host.Terminals.GetOfferAsync(host.DeviceId, actor))!.Offer;
        Assert.True(offer.MayOpen);
        // The target is the device's IP and SSH port as seeded.
        Assert.Equal(("127.0.0.1", 2222), offer.Target!.Value);
        // Without CredentialView the stored login is neither offered nor its account filled in.
        Assert.False(offer.MayUseStoredCredential);
        Assert.Null(offer.SuggestedUsername);

        var session = await host.OpenTypedAsync(actor);
        Assert.Equal(("netmon-cisco", "127.0.0.1", 2222), (session.Username, session.Host, session.Port));
        // ServerVersion holds the banner the server sent during the handshake.
        Assert.StartsWith("SSH-2.0-OpenSSH", session.ServerVersion);
        Assert.Same(session, Assert.Single(host.Terminals.OpenSessions));

        var screen = new Screen();
        // Not awaited yet: RunAsync keeps feeding output to the sink until the session is closed.
        var running = session.RunAsync(screen.Sink);
        // Waits for the device prompt before sending anything, so the input reaches a ready shell.
        await screen.WaitForAsync("router>");
        // "\r" acts as Enter for the shell.
        session.Send("show terminal\r");
        // Waits for the last line of the reply, then checks an earlier line; both numbers come
        // from the size passed to OpenAsync.
        Assert.Contains("Width: 100 columns", await screen.WaitForAsync("Window: 30 rows"));

        // Closing makes RunAsync finish, so the running task can be awaited next.
        await session.CloseAsync("You disconnected.");
        await running;
        Assert.True(session.IsClosed);
        Assert.Empty(host.Terminals.OpenSessions);

        // The close entry records the actor's name, the device id as a string and the reason
        // passed to CloseAsync.
        var closed = Assert.Single(await host.AuditAsync(AuditAction.TerminalClosed));
        Assert.Equal(("operator", host.DeviceId.ToString()), (closed.Username, closed.EntityId));
        Assert.Contains("You disconnected.", closed.Description);
        // The opening entry is written without being awaited.
        for (var i = 0; i < 50 && (await host.AuditAsync(AuditAction.TerminalOpened)).Count == 0; i++) await Task.Delay(100);
        // The loop above waits up to 50 times 100 ms, about five seconds, for this entry to
        // appear.
        Assert.Contains("as netmon-cisco (127.0.0.1:2222)", Assert.Single(await host.AuditAsync(AuditAction.TerminalOpened)).Description);
    }
}

public sealed class TerminalAccessTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task A_role_without_ToolsRun_is_refused_CredentialView_offers_the_stored_login_and_a_wrong_password_is_refused_and_audited()
    {
        await using var host = await TerminalHost.StartAsync(database);

        // Viewer holds CredentialView but lacks ToolsRun.
        var viewer = TerminalHost.Actor("viewer", Permission.DeviceView, Permission.CredentialView);
        var denied = (await host.Terminals.GetOfferAsync(host.DeviceId, viewer))!.Offer;
        Assert.False(denied.MayOpen);
        // A refused offer has no target and a state other than Ready.
        Assert.NotEqual(SshTerminalDevice.Ready, denied.State);
        Assert.Null(denied.Target);
        Assert.Contains("does not allow", denied.Reason);
        // Opening anyway throws with the same reason text that the offer gave.
        var refusal = await Assert.ThrowsAsync<SshTerminalException>(() => host.OpenTypedAsync(viewer));
        Assert.Equal(denied.Reason, refusal.Message);
        Assert.Empty(host.Terminals.OpenSessions);

        // With CredentialView the stored SSH login is offered, and opens the shell without typing.
        var admin = TerminalHost.Actor("admin", Permission.ToolsRun, Permission.CredentialView);
        var offer = (await host.Terminals.GetOfferAsync(host.DeviceId, admin))!.Offer;
        Assert.Equal((true, "cisco login", "netmon-cisco"), (offer.MayUseStoredCredential, offer.StoredCredentialName, offer.SuggestedUsername));
        // With the stored credential, no username or password is passed, and the default size is
        // used.
        var stored = await host.Terminals.OpenAsync(host.DeviceId, SshTerminalLogin.StoredCredential, null, null, TerminalSize.Default, admin);
        Assert.Equal(SshTerminalLogin.StoredCredential, stored.Login);
        // Closed here so that it holds no slot when OpenSessions is checked after the wrong
        // password.
        await stored.CloseAsync("You disconnected.");

        // The connector's refusal reaches the page as SshTerminalException, audited and holding no slot.
        var wrong = await Assert.ThrowsAsync<SshTerminalException>(() => host.OpenTypedAsync(admin, "not-the-password"));
        // The connection failure is kept as the inner exception.
        Assert.IsType<SshTerminalConnectException>(wrong.InnerException);
        Assert.Contains("did not accept the username or password", wrong.Message);
        Assert.Empty(host.Terminals.OpenSessions);
        // Exactly one TerminalRefused entry, the admin's, even though the viewer was refused
        // earlier too.
        var audited = Assert.Single(await host.AuditAsync(AuditAction.TerminalRefused));
        Assert.False(audited.Success);
        Assert.Equal("admin", audited.Username);

        Assert.True(SshTerminalAccess.IsAcceptableUsername("netmon-cisco"));
        // Blank names, names with a line break and names of 65 characters are rejected.
        Assert.False(SshTerminalAccess.IsAcceptableUsername("  "));
        Assert.False(SshTerminalAccess.IsAcceptableUsername("a\nb"));
        Assert.False(SshTerminalAccess.IsAcceptableUsername(new string('a', 65)));
    }
}

public sealed class TerminalLimitTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task One_person_may_hold_only_Terminal_MaxSessionsPerUser_sessions_and_another_person_is_not_held_back()
    {
        await using var host = await TerminalHost.StartAsync(database);
        // Set after the host is built, and the opens below already honour it.
        await host.Services.GetRequiredService<ISettingsProvider>().SetAsync(SshTerminalService.MaxSessionsPerUserKey, "2");
        var alice = TerminalHost.Actor("alice", Permission.ToolsRun);

        var first = await host.OpenTypedAsync(alice);
        await host.OpenTypedAsync(alice);
        // Names are compared ignoring case when there is no user id.
        var third = await Assert.ThrowsAsync<SshTerminalException>(() => host.OpenTypedAsync(TerminalHost.Actor("ALICE", Permission.ToolsRun)));
        Assert.StartsWith("You already have 2 terminals open", third.Message);
        // The refused open holds no slot.
        Assert.Equal(2, host.Terminals.OpenSessions.Count);

        // Another user's session is not counted against the first user's limit.
        await host.OpenTypedAsync(TerminalHost.Actor("bob", Permission.ToolsRun));

        await first.CloseAsync("You disconnected.");
        // Closing the first session freed a slot, so the first user may open again: two of the
        // first user's sessions and one of the second user's make three.
        await host.OpenTypedAsync(alice);
        Assert.Equal(3, host.Terminals.OpenSessions.Count);
        // A limit refusal is the caller's to report; it is not audited.
        Assert.Empty(await host.AuditAsync(AuditAction.TerminalRefused));
    }
}
