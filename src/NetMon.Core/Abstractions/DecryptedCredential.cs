/*
 * Holds a credential's decrypted secrets and replaces the record's generated member printing, so
 * ToString shows only the id and username, with every secret written as asterisks.
 */
namespace NetMon.Core.Abstractions;

/// <summary>
/// A stored credential's real secret values, decrypted in memory only.
/// </summary>
public sealed record DecryptedCredential(
    int CredentialId,
    string? Username,
    string? Password,
    string? PrivateKeyPem,
    string? PrivateKeyPassphrase,
    string? EnablePassword,
    string? ApiToken)
{
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("CredentialId = ");
        builder.Append(CredentialId);
        builder.Append(", Username = ");
        builder.Append(Username);
        // Asterisks are written whether a secret is null or set, so ToString output does not even
        // show which secrets are present.
        builder.Append(", Password = ***, PrivateKeyPem = ***, PrivateKeyPassphrase = ***, EnablePassword = ***, ApiToken = ***");
        return true;
    }
}
