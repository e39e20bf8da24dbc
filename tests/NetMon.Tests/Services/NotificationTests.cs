/*
 * Sends notifications through the dispatcher to a local SMTP server and an HTTP receiver, which
 * write what they get into folders, and then reads those folders and the database to check what
 * was delivered and logged. NotificationHost builds the services and writes the SMTP settings. It
 * stores rules and alerts in scopes of their own and has the dispatcher reload its rules before
 * any dispatch. Each test class starts its own host over its class fixture database, then
 * dispatches an alert or sends a test. It finds its own files by a fresh GUID in the recipient or
 * path, because other tests write to the same folders.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Infrastructure.Data;
using NetMon.Services.Hosting;
using NetMon.Services.Notifications;
using NetMon.Tests.Infrastructure;

namespace NetMon.Tests.Services;

/// <summary>
/// The notification dispatcher with the seven senders over a seeded test database, its SMTP
/// settings pointing at the stubs/smtp stand-in (127.0.0.1:2525, messages in the Maildir
/// /tmp/netmon-smtp/new) and its webhooks at the stubs/http-receiver stand-in (127.0.0.1:8025,
/// requests as JSON files in /tmp/netmon-http-receiver).
/// </summary>
file sealed class NotificationHost() : ServiceHost("notification")
{
    /// <summary>
    /// Tests append their own path to this base URL; that path is what the receiver records and
    /// what RequestsTo filters on.
    /// </summary>
    public const string Receiver = "http://127.0.0.1:8025";
    /// <summary>
    /// MailTo reads every file in this folder, so a test's recipient address must be unique enough
    /// to pick out only its own messages.
    /// </summary>
    private const string SmtpFolder = "/tmp/netmon-smtp/new";
    private const string ReceiverFolder = "/tmp/netmon-http-receiver";

    /// <summary>
    /// The dispatcher is registered as a singleton, so this returns the same instance on every
    /// access, and rules reloaded through it are still there for later dispatches.
    /// </summary>
    public INotificationDispatcher Dispatcher => Services.GetRequiredService<INotificationDispatcher>();

    public static async Task<NotificationHost> StartAsync(TestDatabase database)
    {
        // Both servers are started before the services are built, so every delivery made during
        // the test has a listener.
        StandIns.Start("smtp");
        StandIns.Start("http-receiver");
        var host = new NotificationHost();
        // With systemAudit false, no system user or audit service is registered. The callback adds
        // the settings provider, the dispatcher and the senders after the common infrastructure.
        await host.BuildAsync(database, "Notification-test-1!", services =>
        {
            // The SMTP values written at the end of StartAsync go through this provider; the
            // delivery test's From assertion shows that the e-mail sender uses them.
            services.AddSingleton<ISettingsProvider, SettingsProvider>();
            // As ServicesServiceCollectionExtensions registers them.
            services.AddSingleton<INotificationDispatcher, NotificationDispatcher>();
            // All seven senders are registered under one interface, and each rule's Channel picks
            // which one delivers it, as the per-channel tests expect.
            services.AddSingleton<INotificationSender, EmailNotificationSender>();
            services.AddSingleton<INotificationSender, WebhookNotificationSender>();
            services.AddSingleton<INotificationSender, SlackNotificationSender>();
            services.AddSingleton<INotificationSender, TeamsNotificationSender>();
            services.AddSingleton<INotificationSender, DiscordNotificationSender>();
            services.AddSingleton<INotificationSender, SmsNotificationSender>();
            services.AddSingleton<INotificationSender, LogNotificationSender>();
            // Registers IHttpClientFactory for the senders that post over HTTP.
            services.AddHttpClient();
        }, systemAudit: false);
        // Written only after the services are built and the database is seeded. The From address
        // asserted in the delivery test is the Smtp.From value.
        var settings = host.Services.GetRequiredService<ISettingsProvider>();
        await settings.SetAsync("Smtp.Host", "127.0.0.1");
        await settings.SetAsync("Smtp.Port", "2525");
        await settings.SetAsync("Smtp.From", "netmon-test@localhost");
        return host;
    }

    /// <summary>Stores the rules and has the dispatcher load them.</summary>
    public async Task AddRulesAsync(params NotificationRule[] rules)
    {
        // The scope is disposed before the reload, so the rules are committed and the context is
        // released before the dispatcher reads them.
        using (var scope = Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<NetMonDbContext>();
            // Saving fills in each rule's generated Id, which the tests later pass to
            // ReadRuleAsync.
            db.NotificationRules.AddRange(rules);
            await db.SaveChangesAsync();
        }
        // Reloads after the commit, so the new rules are part of the set that the next
        // DispatchAsync matches against.
        await Dispatcher.ReloadRulesAsync();
    }

    public async Task<Alert> AddAlertAsync(AlertSeverity severity, string title)
    {
        // Each alert gets a fresh GUID as its fingerprint, so the two alerts in one test stay
        // distinct. The device name, IP and message are fixed values that the tests' templates and
        // expected strings depend on.
        var alert = new Alert
        {
            Fingerprint = Guid.NewGuid().ToString("N"),
            Severity = severity,
            State = AlertState.Active,
            Title = title,
            Message = "Operational status changed to down.",
            DeviceName = "edge-router",
            IpAddress = "127.0.0.1",
        };
        // Disposed when the method returns, after the save has filled in alert.Id.
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NetMonDbContext>();
        db.Alerts.Add(alert);
        await db.SaveChangesAsync();
        return alert;
    }

    public async Task<(NotificationRule Rule, List<NotificationLog> Logs)> ReadRuleAsync(int ruleId)
    {
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NetMonDbContext>();
        // AsNoTracking reads the counters as they are stored now; SingleAsync throws if no rule
        // has the id.
        var rule = await db.NotificationRules.AsNoTracking().SingleAsync(r => r.Id == ruleId);
        // Ordered by Id so the rows come back in insert order, which the severity test compares
        // against.
        var logs = await db.NotificationLogs.AsNoTracking().Where(l => l.RuleId == ruleId).OrderBy(l => l.Id).ToListAsync();
        return (rule, logs);
    }

    /// <summary>The messages the SMTP stand-in accepted for <paramref name="recipient"/>.</summary>
    public static List<MimeMessage> MailTo(string recipient) => Directory.GetFiles(SmtpFolder)
        .Where(f => File.ReadAllText(f).Contains(recipient, StringComparison.OrdinalIgnoreCase))
        .Select(f => MimeMessage.Load(f))
        .ToList();

    /// <summary>The requests the HTTP receiver recorded for <paramref name="path"/>.</summary>
    public static List<JsonElement> RequestsTo(string path) => Directory.GetFiles(ReceiverFolder, "*.json")
        .Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement)
        .Where(r => r.GetProperty("path").GetString() == path)
        .ToList();
}

/// <summary>An alert goes out by e-mail and by webhook, and each delivery is logged.</summary>
public sealed class NotificationDeliveryTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task A_raised_alert_is_mailed_and_posted_with_a_sent_log_row_for_each_rule()
    {
        await using var host = await NotificationHost.StartAsync(database);
        // The GUID goes into every address and path, so the lookups below find only this test's
        // mail and requests.
        var id = Guid.NewGuid().ToString("N");
        // EmailTo holds two addresses separated by ", ". The test expects them as two To
        // mailboxes, and it expects the log target to list the To addresses and then the Cc
        // address.
        var email = new NotificationRule
        {
            Name = "mail", Channel = NotificationChannel.Email,
            EmailTo = $"ops-{id}@example.test, noc-{id}@example.test", EmailCc = $"lead-{id}@example.test",
            SubjectTemplate = "{severity} on {device}: {title}",
        };
        // Uses PUT, one extra header and a JSON body template whose placeholders are filled from
        // the alert.
        var webhook = new NotificationRule
        {
            Name = "hook", Channel = NotificationChannel.Webhook,
            WebhookUrl = $"{NotificationHost.Receiver}/hook/{id}", HttpMethod = "PUT",
            HeadersJson = """{"X-NetMon-Token": "t0ken"}""",
            BodyTemplate = """{"text": "{device} ({ip}) {severity}: {title}"}""",
        };
        // Both rules are saved together and loaded by one reload.
        await host.AddRulesAsync(email, webhook);
        // The title contains double quotes so the webhook body check can show that they are
        // escaped.
        var alert = await host.AddAlertAsync(AlertSeverity.Critical, "Interface \"ether1\" down");

        // A single dispatch reaches both rules. The last argument is null in every dispatch in
        // this file.
        await host.Dispatcher.DispatchAsync(NotificationTrigger.AlertRaised, alert, null);

        // Filtering on one To address still yields one message, which also carries the second To
        // address and the Cc address, so the sender sends one message to all recipients rather
        // than one each.
        var mail = Assert.Single(NotificationHost.MailTo($"ops-{id}@example.test"));
        // Traced through the template: {severity} becomes Critical, {device} becomes edge-router
        // and {title} becomes the quoted title.
        Assert.Equal("Critical on edge-router: Interface \"ether1\" down", mail.Subject);
        Assert.Equal("netmon-test@localhost", mail.From.Mailboxes.Single().Address);
        Assert.Equal(new[] { $"ops-{id}@example.test", $"noc-{id}@example.test" }, mail.To.Mailboxes.Select(m => m.Address));
        Assert.Equal($"lead-{id}@example.test", mail.Cc.Mailboxes.Single().Address);
        // The message carries both a plain-text part and an HTML part.
        Assert.Contains("ALERT: Interface \"ether1\" down", mail.TextBody);
        Assert.Contains("<table", mail.HtmlBody);

        // The template's placeholders are filled in as JSON string content, so the quotes in the
        // title keep the body valid JSON.
        var request = Assert.Single(NotificationHost.RequestsTo($"/hook/{id}"));
        // method, headers and body are the fields the receiver writes into each request file.
        Assert.Equal("PUT", request.GetProperty("method").GetString());
        Assert.Equal("t0ken", request.GetProperty("headers").GetProperty("X-NetMon-Token").GetString());
        // StartsWith, because a charset parameter may follow the media type.
        Assert.StartsWith("application/json", request.GetProperty("headers").GetProperty("Content-Type").GetString());
        // Parsing succeeds only if the filled template is valid JSON despite the quotes in the
        // title.
        using var body = JsonDocument.Parse(request.GetProperty("body").GetString()!);
        Assert.Equal("edge-router (127.0.0.1) Critical: Interface \"ether1\" down", body.RootElement.GetProperty("text").GetString());

        // email.Id was filled in when AddRulesAsync saved the rule.
        var (mailRule, mailLogs) = await host.ReadRuleAsync(email.Id);
        var mailLog = Assert.Single(mailLogs);
        Assert.Equal((NotificationStatus.Sent, alert.Id, NotificationTrigger.AlertRaised), (mailLog.Status, mailLog.AlertId!.Value, mailLog.Trigger));
        // The target joins the To addresses and then the Cc address with ", ", in that order.
        Assert.Equal($"ops-{id}@example.test, noc-{id}@example.test, lead-{id}@example.test", mailLog.Target);
        Assert.Equal(mail.Subject, mailLog.Subject);
        Assert.NotNull(mailLog.SentUtc);
        // The rule keeps its own delivery counters next to the per-delivery log rows.
        Assert.Equal((1, 0), (mailRule.SentCount, mailRule.FailureCount));

        var (hookRule, hookLogs) = await host.ReadRuleAsync(webhook.Id);
        var hookLog = Assert.Single(hookLogs);
        // The recorded response code is the status the receiver answered with.
        Assert.Equal((NotificationStatus.Sent, 200), (hookLog.Status, hookLog.ResponseCode!.Value));
        Assert.Equal(webhook.WebhookUrl, hookLog.Target);
        Assert.Equal(1, hookRule.SentCount);
    }
}

/// <summary>An endpoint that answers 500 makes a failed delivery, logged and counted on the rule.</summary>
public sealed class NotificationFailureTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task A_webhook_answering_500_is_logged_as_failed_with_its_status_and_counted_on_the_rule()
    {
        await using var host = await NotificationHost.StartAsync(database);
        // The test relies on the receiver answering a /status/500/ path with HTTP 500; the GUID
        // keeps the path unique.
        var path = $"/status/500/{Guid.NewGuid():N}";
        // Neither a body template nor an HTTP method is set, so the request below shows the
        // default body.
        var rule = new NotificationRule { Name = "broken hook", Channel = NotificationChannel.Webhook, WebhookUrl = NotificationHost.Receiver + path };
        await host.AddRulesAsync(rule);
        var alert = await host.AddAlertAsync(AlertSeverity.Major, "CPU high");

        await host.Dispatcher.DispatchAsync(NotificationTrigger.AlertRaised, alert, null);

        // Without a template the body is the message as JSON.
        var request = Assert.Single(NotificationHost.RequestsTo(path));
        // The default body has severity at the top level and the template placeholders under a
        // "placeholders" object.
        using var body = JsonDocument.Parse(request.GetProperty("body").GetString()!);
        Assert.Equal("Major", body.RootElement.GetProperty("severity").GetString());
        Assert.Equal("CPU high", body.RootElement.GetProperty("placeholders").GetProperty("title").GetString());

        var (stored, logs) = await host.ReadRuleAsync(rule.Id);
        var log = Assert.Single(logs);
        Assert.Equal((NotificationStatus.Failed, 500), (log.Status, log.ResponseCode!.Value));
        Assert.StartsWith("HTTP 500", log.ErrorMessage);
        // SentUtc stays null for a failed delivery.
        Assert.Null(log.SentUtc);
        // A failure counts on the rule and its error is copied into LastError, the same text as
        // the log row's ErrorMessage.
        Assert.Equal((0, 1), (stored.SentCount, stored.FailureCount));
        Assert.StartsWith("HTTP 500", stored.LastError);
    }
}

/// <summary>
/// The severity floor that alert rules rest on: a rule with a minimum of Major ignores a Warning
/// when it is raised, but still hears that it was resolved.
/// </summary>
public sealed class NotificationSeverityTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task Alerts_below_the_minimum_severity_are_not_raised_to_the_rule_but_their_resolution_is()
    {
        await using var host = await NotificationHost.StartAsync(database);
        // The mask sets one bit per trigger, shifted by the trigger's enum value, so OR-ing the
        // two bits subscribes the rule to exactly these two triggers.
        var raisedAndResolved = (1 << (int)NotificationTrigger.AlertRaised) | (1 << (int)NotificationTrigger.AlertResolved);
        var rule = new NotificationRule
        {
            Name = "majors to the log", Channel = NotificationChannel.LogOnly,
            MinimumSeverity = AlertSeverity.Major, TriggerMask = raisedAndResolved,
        };
        await host.AddRulesAsync(rule);
        // Warning is below the rule's minimum of Major, while Critical is above it.
        var warning = await host.AddAlertAsync(AlertSeverity.Warning, "Disk 81% full");
        var critical = await host.AddAlertAsync(AlertSeverity.Critical, "Device down");

        await host.Dispatcher.DispatchAsync(NotificationTrigger.AlertRaised, warning, null);
        // A filtered alert leaves no log row at all, not even a skipped one.
        Assert.Empty((await host.ReadRuleAsync(rule.Id)).Logs);

        await host.Dispatcher.DispatchAsync(NotificationTrigger.AlertRaised, critical, null);
        // The state change is made only on the object passed to the dispatcher; it is not saved.
        warning.State = AlertState.Resolved;
        // The resolution reaches the rule even though the alert's severity is below the minimum.
        await host.Dispatcher.DispatchAsync(NotificationTrigger.AlertResolved, warning, null);

        var logs = (await host.ReadRuleAsync(rule.Id)).Logs;
        // In insert order: the critical alert's raise first, then the warning's resolution.
        Assert.Equal(new[] { (critical.Id, NotificationTrigger.AlertRaised), (warning.Id, NotificationTrigger.AlertResolved) },
            logs.Select(l => (l.AlertId!.Value, l.Trigger)));
        Assert.All(logs, l => Assert.Equal((NotificationStatus.Sent, "log"), (l.Status, l.Target)));
    }
}

/// <summary>
/// The chat and SMS channels, through the Settings page's "Send test": each posts its service's
/// plain message shape to the rule's URL.
/// </summary>
public sealed class NotificationChannelTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task Slack_Teams_Discord_and_Sms_post_their_message_shapes_to_the_rule_url()
    {
        await using var host = await NotificationHost.StartAsync(database);
        var id = Guid.NewGuid().ToString("N");
        // Builds one rule per channel, with the channel's name in the URL path. The SMS fields are
        // set on every rule, and the SMS check reads them back.
        NotificationRule Rule(NotificationChannel channel) => new()
        {
            Name = channel.ToString(), Channel = channel, WebhookUrl = $"{NotificationHost.Receiver}/{channel}/{id}",
            SmsProvider = "gateway", SmsTo = "+15550100",
        };

        // SendTestAsync takes a rule object directly; none of these rules is stored.
        foreach (var channel in new[] { NotificationChannel.Slack, NotificationChannel.MicrosoftTeams, NotificationChannel.Discord, NotificationChannel.Sms })
        {
            var result = await host.Dispatcher.SendTestAsync(Rule(channel));
            // The message includes the channel and the error, so a failure names which sender
            // failed.
            Assert.True(result.Success, $"{channel}: {result.Error}");
            Assert.Equal(200, result.ResponseCode);
        }

        // Exactly one request per channel path, and each one a POST; the body is returned parsed.
        JsonElement Posted(NotificationChannel channel)
        {
            var request = Assert.Single(NotificationHost.RequestsTo($"/{channel}/{id}"));
            Assert.Equal("POST", request.GetProperty("method").GetString());
            return JsonDocument.Parse(request.GetProperty("body").GetString()!).RootElement;
        }
        // The test message is severity Info with the title "NetMon test notification". Slack wraps
        // the header line in single asterisks and puts the text body after a newline.
        Assert.StartsWith("*[NetMon] ALERT [Info] NetMon test notification*\nALERT:", Posted(NotificationChannel.Slack).GetProperty("text").GetString());
        // Teams gets a MessageCard whose title is the same header line without any markup.
        var card = Posted(NotificationChannel.MicrosoftTeams);
        Assert.Equal("MessageCard", card.GetProperty("@type").GetString());
        Assert.Equal("[NetMon] ALERT [Info] NetMon test notification", card.GetProperty("title").GetString());
        Assert.Equal("1976d2", card.GetProperty("themeColor").GetString());
        // Discord wraps the header line in double asterisks.
        Assert.StartsWith("**[NetMon] ALERT [Info] NetMon test notification**\n", Posted(NotificationChannel.Discord).GetProperty("content").GetString());
        // The SMS body takes its provider and number from the rule, and its text is the header
        // line only.
        var sms = Posted(NotificationChannel.Sms);
        Assert.Equal(("gateway", "+15550100", "[NetMon] ALERT [Info] NetMon test notification"),
            (sms.GetProperty("provider").GetString(), sms.GetProperty("to").GetString(), sms.GetProperty("text").GetString()));

        // Without a URL nothing is sent and the result says why.
        var missing = await host.Dispatcher.SendTestAsync(new NotificationRule { Name = "no url", Channel = NotificationChannel.Slack });
        // The missing URL is reported in Error, which names the WebhookUrl field.
        Assert.False(missing.Success);
        Assert.Contains("WebhookUrl", missing.Error);
    }
}
