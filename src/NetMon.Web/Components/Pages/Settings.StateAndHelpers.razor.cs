/*
 * Holds the state and helper code behind the settings page: loaded lists and form models for
 * settings, device credentials, notification rules, log profiles and the account password, plus
 * handlers for MIB uploads, Wireshark detection and updates, and password changes. Each async
 * handler resolves its service from the provider that InScopeAsync or LoadAsync passes to its
 * delegate. The handlers that set _busy clear it in a finally block, so the flag cannot stay set
 * after an error. Errors reach the user either through a page field (_mibMessage, _passwordError)
 * or through a Toast. The static helpers turn enum values, bit masks and profile flags into
 * readable text, and CredentialForm is the editable model that is filled from a stored
 * DeviceCredential and turned into a CredentialInput on save.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Core.Domain.ValueObjects;
using NetMon.Web.Components.Shared;
using static NetMon.Core.Domain.Enums.CredentialType;

namespace NetMon.Web.Components.Pages;

public partial class Settings : NetMonPage
{
    private IReadOnlyList<Setting> _settings = Array.Empty<Setting>();
    private readonly Dictionary<string, string> _edits = new();
    private string _settingSearch = string.Empty;

    private IReadOnlyList<DeviceCredential> _credentials = Array.Empty<DeviceCredential>();
    private CredentialForm _credential = new();
    private string _testCredentialName = string.Empty;
    private string _testAddress = string.Empty;

    private IReadOnlyList<NotificationRule> _notifications = Array.Empty<NotificationRule>();
    private NotificationRule _notification = new();
    private int _notificationCategory = -1;

    private IReadOnlyList<MonitorLogProfile> _profiles = Array.Empty<MonitorLogProfile>();
    private IReadOnlyList<MonitoringInstance> _logProfileInstances = Array.Empty<MonitoringInstance>();
    private MonitorLogProfile _profile = new();
    private IReadOnlyList<TimeZoneInfo> _timeZones = Array.Empty<TimeZoneInfo>();
    private IReadOnlyList<DeviceTemplate> _templates = Array.Empty<DeviceTemplate>();
    private IReadOnlyList<MibModule> _mibs = Array.Empty<MibModule>();

    private string _username = string.Empty;
    private string _currentPassword = string.Empty;
    private string _newPassword = string.Empty;
    private string _confirmPassword = string.Empty;
    private IReadOnlyList<string> _passwordRules = Array.Empty<string>();

    /// <summary>
    /// Rejects an oversized file before opening it, copies the upload into memory, imports it, then
    /// reloads the module list. The message and failure flag from a previous attempt are cleared
    /// first, so a stale result never shows next to a new file.
    /// </summary>
    private async Task OnMibChosenAsync(InputFileChangeEventArgs args)
    {
        _mibMessage = null;
        _mibFailed = false;
        var picked = args.File;
        // Checked up front so the user gets a size message without any read; _busy is never set on
        // this path.
        if (picked.Size > MaxMibBytes)
        {
            _mibFailed = true;
            _mibMessage =
                $"That file is {Formatting.FormatBytes(picked.Size)}. The limit is {Formatting.FormatBytes(MaxMibBytes)}.";
            return;
        }

        _busy = true;
        try
        {
            // The same limit goes to OpenReadStream, which throws if the stream is larger, and
            // that exception lands in the catch below.
            await using var upload = picked.OpenReadStream(MaxMibBytes, Leaving);
            using var buffer = new MemoryStream();
            await upload.CopyToAsync(buffer, Leaving);
            // Rewinds after the copy; without it the importer would start reading at the end and
            // see an empty stream.
            buffer.Position = 0;

            var imported = await InScopeAsync(
                (services, ct) =>
                    services.GetRequiredService<IMibResolver>().ImportAsync(picked.Name, buffer, ct));

            _mibMessage =
                $"{imported.Name} was imported with {imported.ObjectCount.ToString(CultureInfo.InvariantCulture)} objects.";

            // The sort ignores case, so "ip-mib" comes before "SNMPv2-MIB", although ordinal order
            // would put the uppercase name first.
            await LoadAsync(async (services, ct) =>
            {
                var modules = await services.GetRequiredService<IRepository<MibModule>>().ListAsync(ct);
                _mibs = [.. modules.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)];
            }, false);
        }
        catch (Exception ex)
        {
            // Any failure in the read, the import or the reload ends up here; the exception text
            // becomes the shown message and is marked as a failure.
            _mibFailed = true;
            _mibMessage = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Passes force: true to the detection call and stores its result in _wireshark for the page to
    /// show.
    /// </summary>
    private Task DetectWiresharkAsync() =>
        LoadAsync(async (services, ct) =>
        {
            _wireshark = await services.GetRequiredService<IWiresharkIntegration>().DetectAsync(force: true, ct);
        }, true);

    /// <summary>
    /// The check result replaces _update; on an exception _update keeps its previous value and the
    /// message goes to a toast instead.
    /// </summary>
    private async Task CheckWiresharkUpdateAsync()
    {
        _busy = true;
        try
        {
            _update = await InScopeAsync((services, ct) =>
                services.GetRequiredService<IWiresharkIntegration>().CheckForUpdateAsync(ct));
        }
        catch (Exception ex)
        {
            Toast.Error(ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task StartWiresharkUpdateAsync()
    {
        _busy = true;
        try
        {
            var result = await InScopeAsync((services, ct) =>
                services.GetRequiredService<IWiresharkIntegration>().StartUpdateAsync(ct));
            // A failure result with no error text still produces a toast through the fallback
            // message; on success the result's Value is the toast text.
            if (result.IsFailure)
            {
                Toast.Error(result.Error ?? "The update could not be started.");
                return;
            }

            Toast.Success(result.Value);
        }
        catch (Exception ex)
        {
            Toast.Error(ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Validates locally in a fixed order (new password present, confirmation identical under
    /// ordinal comparison so case matters, known user id) and stops at the first problem, so only
    /// one error shows at a time.
    /// </summary>
    private async Task ChangePasswordAsync()
    {
        _passwordError = null;
        if (_newPassword.Length == 0)
        {
            _passwordError = "Type the new password.";
            return;
        }

        if (!string.Equals(_newPassword, _confirmPassword, StringComparison.Ordinal))
        {
            _passwordError = "The two new passwords do not match.";
            return;
        }

        // A _userId of 0 is treated as no identity, and the service is not called with it.
        if (_userId == 0)
        {
            _passwordError = "This session does not carry a user identity. Sign in again.";
            return;
        }

        _busy = true;
        try
        {
            // The fields are copied into locals before the await so the delegate works with the
            // values as they were when the user submitted.
            var userId = _userId;
            var current = _currentPassword;
            var replacement = _newPassword;
            var result = await InScopeAsync((services, ct) =>
                services.GetRequiredService<IAuthenticationService>()
                    .ChangePasswordAsync(userId, current, replacement, ct));

            if (result.IsFailure)
            {
                _passwordError = result.Error;
                return;
            }

            // All three password fields and the forced-change flag are cleared only after the
            // service reports success; on failure the typed values stay for correction.
            _currentPassword = _newPassword = _confirmPassword = string.Empty;
            _mustChangePassword = false;
            Toast.Success("Your password was changed.");
        }
        catch (Exception ex)
        {
            _passwordError = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Builds a description of the password policy by running two one-character samples through the
    /// hasher's validator and collecting every message either one produces. A lone lowercase "a"
    /// and a lone uppercase "A" break different rules, so together they surface more of the policy
    /// than one sample would. A message produced by both, even differing only in case, is kept
    /// once, in first-seen order.
    /// </summary>
    private static IReadOnlyList<string> DescribePasswordPolicy(IPasswordHasher hasher)
    {
        var messages = new List<string>();
        foreach (var sample in new[] { "a", "A" })
        {
            foreach (var message in hasher.ValidatePolicy(sample))
            {
                if (!messages.Contains(message, StringComparer.OrdinalIgnoreCase))
                {
                    messages.Add(message);
                }
            }
        }

        return messages;
    }

    /// <summary>
    /// Any credential type not listed falls through to "API token".
    /// </summary>
    private static string CredentialTypeLabel(CredentialType type) => type switch
    {
        SnmpV1V2c => "SNMP v1 or v2c",
        SnmpV3 => "SNMP v3",
        SshPassword => "SSH with a password",
        SshPrivateKey => "SSH with a private key",
        RouterOsApi => "RouterOS API",
        Telnet => "Telnet",
        HttpBasic => "HTTP basic",
        _ => "API token",
    };

    /// <summary>
    /// LogOnly and any other channel not listed show as "Log only".
    /// </summary>
    private static string ChannelLabel(NotificationChannel channel) => channel switch
    {
        NotificationChannel.Email => "E-mail",
        NotificationChannel.Webhook => "Webhook",
        NotificationChannel.Slack => "Slack",
        NotificationChannel.MicrosoftTeams => "Microsoft Teams",
        NotificationChannel.Discord => "Discord",
        NotificationChannel.Sms => "SMS",
        _ => "Log only",
    };

    /// <summary>
    /// Any trigger not listed shows as a configuration change.
    /// </summary>
    private static string TriggerLabel(NotificationTrigger trigger) => trigger switch
    {
        NotificationTrigger.AlertRaised => "An alert is raised",
        NotificationTrigger.AlertAcknowledged => "An alert is acknowledged",
        NotificationTrigger.AlertResolved => "An alert clears",
        NotificationTrigger.AlertEscalated => "An alert escalates",
        NotificationTrigger.ReportReady => "A report is ready",
        _ => "A device configuration changes",
    };

    /// <summary>
    /// Reads the mask as one bit per trigger, with the bit position equal to the trigger's numeric
    /// value. Example: mask 5 (binary 101) selects the triggers whose values are 0 and 2. Names
    /// come from ToString rather than TriggerLabel and are joined with commas, and a mask with none
    /// of those bits set gives "nothing".
    /// </summary>
    private static string TriggerSummary(int mask)
    {
        var chosen = Enum.GetValues<NotificationTrigger>()
            .Where(t => (mask & (1 << (int)t)) != 0)
            .Select(t => t.ToString())
            .ToArray();
        return chosen.Length == 0 ? "nothing" : string.Join(", ", chosen);
    }

    /// <summary>
    /// Email and SMS show their own address fields and log-only names the log, while every other
    /// channel shows WebhookUrl; a missing value shows as a dash.
    /// </summary>
    private static string DestinationSummary(NotificationRule rule) => rule.Channel switch
    {
        NotificationChannel.Email => rule.EmailTo ?? "—",
        NotificationChannel.Sms => rule.SmsTo ?? "—",
        NotificationChannel.LogOnly => "the application log",
        _ => rule.WebhookUrl ?? "—",
    };

    /// <summary>
    /// "12" becomes 12, while empty input, non-numeric text and "0" all become null, which leaves
    /// the profile tied to no instance.
    /// </summary>
    private void OnProfileInstanceChanged(ChangeEventArgs args)
    {
        var parsed = int.TryParse(
                         args.Value?.ToString(),
                         NumberStyles.Integer,
                         CultureInfo.InvariantCulture,
                         out var value)
            ? value
            : 0;
        _profile.InstanceId = parsed == 0 ? null : parsed;
    }

    /// <summary>
    /// The one-line statement of what a log profile covers: which instance, and which devices
    /// inside it. A profile that applies to all devices is described as covering every device.
    /// </summary>
    private string ProfileScope(MonitorLogProfile profile)
    {
        // The id is looked up in the loaded instances; an id missing from that list still shows,
        // for example as "instance 7".
        var instanceId = profile.InstanceId;
        var instance = instanceId is { } id
            ? _logProfileInstances.FirstOrDefault(i => i.Id == id)?.DisplayName ?? $"instance {id}"
            : null;

        if (profile.AppliesToAllDevices)
        {
            return instance is null ? "every device" : $"every device in {instance}";
        }

        // Example: with no instance, Site "HQ" and Tags "core", the result is "site HQ, tags
        // core". Device ids are only noted as "selected devices", not listed, and with no filter
        // set the result is "nothing yet".
        var parts = new List<string>();
        if (instance is not null)
        {
            parts.Add($"in {instance}");
        }

        if (!string.IsNullOrWhiteSpace(profile.Site))
        {
            parts.Add($"site {profile.Site}");
        }

        if (!string.IsNullOrWhiteSpace(profile.Tags))
        {
            parts.Add($"tags {profile.Tags}");
        }

        if (!string.IsNullOrWhiteSpace(profile.DeviceIds))
        {
            parts.Add("selected devices");
        }

        return parts.Count == 0 ? "nothing yet" : string.Join(", ", parts);
    }

    /// <summary>
    /// LogEveryProbe takes precedence, so when it is set LogFailuresOnly is not mentioned. Example:
    /// every probe plus SNMP polls gives "every probe, SNMP polls"; no flags gives "nothing".
    /// </summary>
    private static string ProfileRecords(MonitorLogProfile profile)
    {
        var parts = new List<string>();
        if (profile.LogEveryProbe)
        {
            parts.Add("every probe");
        }
        else if (profile.LogFailuresOnly)
        {
            parts.Add("failures");
        }

        if (profile.LogStatusChanges)
        {
            parts.Add("status changes");
        }

        if (profile.LogSnmpPolls)
        {
            parts.Add("SNMP polls");
        }

        if (profile.LogThresholdBreaches)
        {
            parts.Add("thresholds");
        }

        if (profile.LogDiscoveryEvents)
        {
            parts.Add("discovery");
        }

        if (profile.LogConfigBackups)
        {
            parts.Add("backups");
        }

        return parts.Count == 0 ? "nothing" : string.Join(", ", parts);
    }

    /// <summary>
    /// TimeSpan custom formats need the colon escaped to treat it as a literal. With this format
    /// 9:05 becomes "09:05" and null becomes empty, and whole days are not part of the text.
    /// </summary>
    private static string TimeText(TimeSpan? value) =>
        value is { } time ? time.ToString(@"hh\:mm", CultureInfo.InvariantCulture) : string.Empty;

    /// <summary>
    /// Reads a time-of-day typed into a <c>time</c> input. Anything that does not parse gives
    /// no time rather than a guess.
    /// </summary>
    private static TimeSpan? ParseTime(object? value)
    {
        // A null value gives null text, which TryParse rejects, so null in means null out; "7:30"
        // parses to 07:30.
        var text = value?.ToString();
        return TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Uses the invariant culture so the text does not vary with the server's culture settings.
    /// </summary>
    private static string Invariant(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>The credential being built.</summary>
    private sealed class CredentialForm
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        /// <summary>
        /// A new credential starts as SNMP v1/v2c, with the version set to V2c.
        /// </summary>
        public CredentialType Type { get; set; } = SnmpV1V2c;
        public SnmpVersion SnmpVersion { get; set; } = SnmpVersion.V2c;
        public string? ReadCommunity { get; set; }
        public string? WriteCommunity { get; set; }
        public string? SecurityName { get; set; }

        /// <summary>
        /// The getter reports true when either protocol is Auto. Setting true switches both to
        /// Auto. Setting false replaces them with SHA-1 and AES-128 only when one of them was Auto,
        /// so unchecking never overwrites protocols the user had chosen explicitly.
        /// </summary>
        public bool AutoDetectSnmp
        {
            get => AuthProtocol == SnmpAuthProtocol.Auto || PrivacyProtocol == SnmpPrivacyProtocol.Auto;
            set
            {
                if (value)
                {
                    AuthProtocol = SnmpAuthProtocol.Auto;
                    PrivacyProtocol = SnmpPrivacyProtocol.Auto;
                }
                else if (AutoDetectSnmp)
                {
                    AuthProtocol = SnmpAuthProtocol.Sha1;
                    PrivacyProtocol = SnmpPrivacyProtocol.Aes128;
                }
            }
        }

        public SnmpSecurityLevel SecurityLevel { get; set; }
        public SnmpAuthProtocol AuthProtocol { get; set; }
        public string? AuthPassphrase { get; set; }
        public SnmpPrivacyProtocol PrivacyProtocol { get; set; }
        public string? PrivacyPassphrase { get; set; }
        public string? ContextName { get; set; }
        public string? EngineId { get; set; }
        public string? Username { get; set; }
        public string? Password { get; set; }
        public string? PrivateKeyPem { get; set; }
        public string? PrivateKeyPassphrase { get; set; }
        public string? EnablePassword { get; set; }
        public string? ApiToken { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool UseInDiscovery { get; set; } = true;
        public int DiscoveryPriority { get; set; } = 100;

        /// <summary>
        /// Copies the descriptive, protocol and discovery fields of a stored credential. The
        /// communities, passphrases, password, private key, enable password and token are not
        /// copied and start as null in the form.
        /// </summary>
        public static CredentialForm From(DeviceCredential credential) => new()
        {
            Id = credential.Id,
            Name = credential.Name,
            Description = credential.Description,
            Type = credential.Type,
            SnmpVersion = credential.SnmpVersion,
            SecurityName = credential.SecurityName,
            SecurityLevel = credential.SecurityLevel,
            AuthProtocol = credential.AuthProtocol,
            PrivacyProtocol = credential.PrivacyProtocol,
            ContextName = credential.ContextName,
            EngineId = credential.EngineId,
            Username = credential.Username,
            IsEnabled = credential.IsEnabled,
            UseInDiscovery = credential.UseInDiscovery,
            DiscoveryPriority = credential.DiscoveryPriority,
        };

        /// <summary>
        /// Only Name is trimmed on the way out; every other field passes through unchanged,
        /// including secrets left null.
        /// </summary>
        public NetMon.Core.Abstractions.CredentialInput ToInput() => new()
        {
            Name = Name.Trim(),
            Description = Description,
            Type = Type,
            SnmpVersion = SnmpVersion,
            ReadCommunity = ReadCommunity,
            WriteCommunity = WriteCommunity,
            SecurityName = SecurityName,
            SecurityLevel = SecurityLevel,
            AuthProtocol = AuthProtocol,
            AuthPassphrase = AuthPassphrase,
            PrivacyProtocol = PrivacyProtocol,
            PrivacyPassphrase = PrivacyPassphrase,
            ContextName = ContextName,
            EngineId = EngineId,
            Username = Username,
            Password = Password,
            PrivateKeyPem = PrivateKeyPem,
            PrivateKeyPassphrase = PrivateKeyPassphrase,
            EnablePassword = EnablePassword,
            ApiToken = ApiToken,
            IsEnabled = IsEnabled,
            UseInDiscovery = UseInDiscovery,
            DiscoveryPriority = DiscoveryPriority,
        };
    }
}
