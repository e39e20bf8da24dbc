/*
 * Declares sign-in, sign-out, session and API-token validation, and password change, each
 * reporting its outcome through a Result rather than by throwing.
 */
using NetMon.Core.Common;

namespace NetMon.Core.Abstractions;

public interface IAuthenticationService
{
    /// <summary>
    /// ipAddress and userAgent are nullable, so sign-in does not depend on client details being
    /// known.
    /// </summary>
    Task<Result<AuthenticationResult>> SignInAsync(string username, string password,
        string? ipAddress, string? userAgent, CancellationToken ct = default);

    Task<Result> SignOutAsync(string? sessionToken, CancellationToken ct = default);
    Task<Result<AuthenticatedUser>> ValidateSessionAsync(string? sessionToken, CancellationToken ct = default);
    Task<Result> ChangePasswordAsync(int userId, string currentPassword, string newPassword, CancellationToken ct = default);
    Task<Result<AuthenticatedUser>> ValidateApiTokenAsync(string? token, CancellationToken ct = default);
}
