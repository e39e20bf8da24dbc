/*
 * Immutable positional records carrying an interface settings update and a count stamped with a
 * time.
 */
namespace NetMon.Web.Api;

public sealed record InterfaceUpdateRequest(
    bool IsMonitored,
    bool IsUplink,
    bool AreAlertsSuppressed,
    string? Notes,
    long? SpeedOverrideBps);

public sealed record InterfaceDownCountResponse(int Count, DateTime AsOfUtc);
