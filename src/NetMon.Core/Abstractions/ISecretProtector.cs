using NetMon.Core.Domain.Enums;

namespace NetMon.Core.Abstractions;

/// <summary>Protects secrets (passwords, community strings) at rest.</summary>
public interface ISecretProtector
{
    /// <summary>
    /// Reports which protection scheme this instance applies to values it protects.
    /// </summary>
    SecretProtectionMode Mode { get; }
    string Protect(string plainText);
    string Unprotect(string cipherText);
    /// <summary>
    /// Lets callers tell stored ciphertext from plain text before calling Unprotect.
    /// </summary>
    bool IsProtected(string value);
}
