using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using NetMon.Core.Abstractions;

namespace NetMon.Infrastructure.Security;

/// <summary>
/// PBKDF2 password hashing (HMAC-SHA-256, a random 16-byte salt per password), plus the static
/// helpers for session and API tokens. Hash, salt and algorithm are stored as text on the user, so
/// a hash keeps verifying after <see cref="Iterations"/> is raised; <see cref="NeedsRehash"/> then
/// tells the sign-in to upgrade it.
/// </summary>
public sealed class PasswordHasher : IPasswordHasher
{
    /// <summary>The algorithm name stored with every hash.</summary>
    private const string Algorithm = "PBKDF2-SHA256";

    /// <summary>PBKDF2 rounds for new hashes (the OWASP figure for HMAC-SHA-256).</summary>
    private const int Iterations = 600_000;

    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    /// <summary>The policy's length rule, the same minimum that UserInput.Password carries.</summary>
    private const int MinimumLength = 8;

    public (string Hash, string Salt, string Algorithm, int Iterations) Hash(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
        return (Convert.ToBase64String(hash), Convert.ToBase64String(salt), Algorithm, Iterations);
    }

    /// <summary>
    /// Uses the stored iterations and the stored hash's length. An unknown algorithm or damaged
    /// stored values give false, not an error.
    /// </summary>
    public bool Verify(string password, string hash, string salt, string algorithm, int iterations)
    {
        if (password is null || iterations <= 0 || string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(salt)
            || !string.Equals(algorithm, Algorithm, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        byte[] expected, saltBytes;
        try
        {
            expected = Convert.FromBase64String(hash);
            saltBytes = Convert.FromBase64String(salt);
        }
        catch (FormatException)
        {
            return false;
        }

        if (expected.Length == 0)
        {
            return false;
        }

        var actual = Rfc2898DeriveBytes.Pbkdf2(password, saltBytes, iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>True for another algorithm or for fewer rounds than new hashes get.</summary>
    public bool NeedsRehash(string algorithm, int iterations) =>
        !string.Equals(algorithm, Algorithm, StringComparison.OrdinalIgnoreCase) || iterations < Iterations;

    /// <summary>
    /// The fixed policy: at least eight characters with a lower-case letter, an upper-case letter
    /// and a digit. Each broken rule gives one sentence, worded the same for every password, so the
    /// pages can list the rules by validating "a" and "A".
    /// </summary>
    public IReadOnlyList<string> ValidatePolicy(string password)
    {
        password ??= string.Empty;
        var problems = new List<string>();
        if (password.Length < MinimumLength)
        {
            problems.Add($"Use at least {MinimumLength} characters.");
        }

        if (!password.Any(char.IsLower))
        {
            problems.Add("Include a lower-case letter.");
        }

        if (!password.Any(char.IsUpper))
        {
            problems.Add("Include an upper-case letter.");
        }

        if (!password.Any(char.IsDigit))
        {
            problems.Add("Include a digit.");
        }

        return problems;
    }

    /// <summary>A random token of <paramref name="byteCount"/> bytes, as URL-safe Base64 without padding.</summary>
    public static string GenerateToken(int byteCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(byteCount);
        return Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(byteCount));
    }

    /// <summary>
    /// The stored form of a session or API token: lower-case hex SHA-256 of its UTF-8 text. It is
    /// deterministic (no salt), since tokens are looked up by this value; the tokens themselves are
    /// random, so no salt or stretching is needed.
    /// </summary>
    public static string HashToken(string token)
    {
        ArgumentNullException.ThrowIfNull(token);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    }
}
