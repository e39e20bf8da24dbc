namespace NetMon.Core.Abstractions;

/// <summary>
/// Shared record carrying a router's RouterOS API credentials and the
/// connection settings used to dial it.
///
/// <para><b>Why a record?</b> Value equality lets callers see that two
/// connection descriptions are the same without relying on reference
/// equality.</para>
/// </summary>
public sealed record RouterOsConnection(
    string Host,
    int Port,
    string Username,
    string Password,
    bool UseTls = false,
    int TimeoutMs = 5000,
    bool AllowUntrustedCertificate = true);
