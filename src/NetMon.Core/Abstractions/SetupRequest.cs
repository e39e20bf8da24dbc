using System.Diagnostics.CodeAnalysis;

namespace NetMon.Core.Abstractions;

/// <summary>
/// First-run administrator and persisted authorisation input.
/// </summary>
/// <param name="Username">Login name for the first administrator.</param>
/// <param name="DisplayName">Display name for the first administrator.</param>
/// <param name="Email">Email address of the first administrator.</param>
/// <param name="Password">Password for the first administrator.</param>
/// <param name="AuthorizationAccepted">Whether owner or delegated usage authority was accepted.</param>
/// <param name="AuthorizedBy">Authorising person, if any.</param>
/// <param name="AuthorizedOrganisation">Authorising organisation, if any.</param>
public sealed record SetupRequest(
    string Username,
    string DisplayName,
    string Email,
    string Password,
    bool AuthorizationAccepted,
    string? AuthorizedBy,
    string? AuthorizedOrganisation);

/// <summary>
/// Immutable first-run readiness and authorisation snapshot.
/// </summary>
/// <param name="IsComplete">Whether one-time administrator and authority setup is complete.</param>
/// <param name="AdministratorExists">Whether at least one persisted administrator exists.</param>
/// <param name="AuthorizationAccepted">Whether deployment authorisation was accepted.</param>
/// <param name="CompletedUtc">UTC completion instant, or <see langword="null"/> before completion.</param>
/// <param name="AuthorizedBy">Authorising person, if any.</param>
/// <param name="AuthorizedOrganisation">Authorising organisation, if any.</param>
public sealed record SetupState(
    bool IsComplete,
    bool AdministratorExists,
    bool AuthorizationAccepted,
    DateTime? CompletedUtc,
    string? AuthorizedBy,
    string? AuthorizedOrganisation);
