using System.ComponentModel.DataAnnotations.Schema;

namespace NetMon.Core.Domain.Entities;

/// <summary>A person or API client who signs in to NetMon.</summary>
public class User : EntityBase
{
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Email { get; set; }

    public int RoleId { get; set; }
    public Role? Role { get; set; }

    public bool IsEnabled { get; set; } = true;

    /// <summary>The bootstrap administrator that the database is seeded with.</summary>
    public bool IsBuiltIn { get; set; }

    public bool MustChangePassword { get; set; }

    // --- Password (as IPasswordHasher.Hash returns it) ---
    public string PasswordHash { get; set; } = string.Empty;
    public string PasswordSalt { get; set; } = string.Empty;
    public string PasswordAlgorithm { get; set; } = string.Empty;
    public int PasswordIterations { get; set; }
    public DateTime? PasswordChangedUtc { get; set; }

    // --- Sign-in state ---
    public int FailedLoginCount { get; set; }
    public DateTime? LockoutEndUtc { get; set; }

    /// <summary>True while a lockout end lies in the future.</summary>
    [NotMapped]
    public bool IsLockedOut => LockoutEndUtc is { } end && end > DateTime.UtcNow;

    public DateTime? LastLoginUtc { get; set; }
    public string? LastLoginIp { get; set; }
    public int LoginCount { get; set; }

    // --- API token (only its hash is stored) ---
    public string? ApiTokenHash { get; set; }
    public DateTime? ApiTokenCreatedUtc { get; set; }
    public DateTime? ApiTokenExpiresUtc { get; set; }

    // --- Preferences ---
    public string TimeZoneId { get; set; } = "UTC";
    public string Theme { get; set; } = "system";
    public int DashboardRefreshSeconds { get; set; } = 30;
}
