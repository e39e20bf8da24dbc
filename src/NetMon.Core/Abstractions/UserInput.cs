/*
 * Carries the fields for creating or updating a user, with validation attributes limiting lengths,
 * email format and refresh interval, and defaults for the optional settings.
 */
using System.ComponentModel.DataAnnotations;

namespace NetMon.Core.Abstractions;

/// <summary>
/// Public input shape for creating/updating users.
/// </summary>
public sealed record UserInput
{
    [Required, StringLength(64)]
    public required string Username { get; init; }

    [Required, StringLength(128)]
    public required string DisplayName { get; init; }

    [EmailAddress, StringLength(256)]
    public string? Email { get; init; }

    public int RoleId { get; init; }

    /// <summary>
    /// StringLength skips null, so a null password passes, while any non-null one needs 8 to 512
    /// characters.
    /// </summary>
    [StringLength(512, MinimumLength = 8)]
    public string? Password { get; init; }

    public bool IsEnabled { get; init; } = true;
    public bool MustChangePassword { get; init; } = true;

    [StringLength(64)]
    public string? TimeZoneId { get; init; } = "UTC";

    [StringLength(16)]
    public string? Theme { get; init; } = "system";

    /// <summary>
    /// Both bounds are inclusive: 5 and 600 pass.
    /// </summary>
    [Range(5, 600)]
    public int DashboardRefreshSeconds { get; init; } = 30;
}
