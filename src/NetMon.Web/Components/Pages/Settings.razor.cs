/*
 * Holds the state for the tabbed settings page. This includes permission flags for viewing and
 * editing, and the open flags and error text for the credential, notification and profile editors.
 * It also keeps credential and notification test results, MIB messages, Wireshark installation and
 * update details, and password-change state.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Web.Components.Pages;

/// <summary>
/// The Settings page, split into tabs. Per-tab access follows the signed-in user's
/// view and edit permissions.
/// </summary>
[Authorize]
[Route("/settings")]
public partial class Settings : NetMonPage, IDisposable
{
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes, which is 8 MiB.
    /// </summary>
    private const long MaxMibBytes = 8 * 1024 * 1024;
    private const string SecretPlaceholder = "•••••••• stored";

    private Tab _tab;
    private bool _busy;
    private bool _mustChangePassword;
    private bool _canViewSettings;
    private bool _canEditSettings;
    private bool _canViewCredentials;
    private bool _canEditNotifications;
    private bool _credentialOpen;
    private string? _credentialError;
    private bool _credentialTestOpen;
    private int _testCredentialId;
    private string? _testOutcome;
    private bool _testSucceeded;

    private bool _notificationOpen;
    private string? _notificationError;
    private NotificationDeliveryResult? _testDelivery;

    private bool _profileOpen;
    private string? _profileError;
    private string? _mibMessage;
    private bool _mibFailed;
    private WiresharkInstallation? _wireshark;
    private WiresharkUpdateInfo? _update;

    /// <summary>
    /// A non-nullable field with no initializer, so it stays null until something assigns it.
    /// </summary>
    private string _roleName;
    private int _userId;
    private string? _passwordError;
}
