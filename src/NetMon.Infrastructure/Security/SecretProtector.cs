using System.Security.Cryptography;
using System.Text;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Enums;

namespace NetMon.Infrastructure.Security;

/// <summary>
/// AES-256-GCM with a key file kept outside the database (by default <c>secrets.key</c> in
/// <see cref="PlatformPaths.ConfigDirectory"/>). The key file is created on first use, readable
/// and writable by its owner only on Linux and macOS; losing it makes every protected value
/// unreadable. A protected value is <c>aesgcm:</c> followed by Base64 of nonce, tag and
/// ciphertext, so <see cref="IsProtected"/> can tell it from plain text.
/// </summary>
public sealed class SecretProtector : ISecretProtector
{
    private const string Prefix = "aesgcm:";
    private const int KeyBytes = 32;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    private readonly string _keyFile;
    private readonly Lazy<byte[]> _key;

    /// <summary>Uses the key file in the configuration directory.</summary>
    public SecretProtector() : this(Path.Combine(PlatformPaths.ConfigDirectory, "secrets.key"))
    {
    }

    public SecretProtector(string keyFile)
    {
        _keyFile = Path.GetFullPath(keyFile);
        _key = new Lazy<byte[]>(LoadOrCreateKey, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>Always the key file; Windows DPAPI is not implemented.</summary>
    public SecretProtectionMode Mode => SecretProtectionMode.AesKeyFile;

    /// <summary>A fresh random nonce per call, so the same text never protects to the same value.</summary>
    public string Protect(string plainText)
    {
        ArgumentNullException.ThrowIfNull(plainText);
        var plain = Encoding.UTF8.GetBytes(plainText);
        var blob = new byte[NonceBytes + TagBytes + plain.Length];
        var nonce = blob.AsSpan(0, NonceBytes);
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(_key.Value, TagBytes);
        aes.Encrypt(nonce, plain, blob.AsSpan(NonceBytes + TagBytes), blob.AsSpan(NonceBytes, TagBytes));
        return Prefix + Convert.ToBase64String(blob);
    }

    /// <summary>
    /// Throws <see cref="CryptographicException"/> for a value that is not protected, is damaged,
    /// or was protected under another key.
    /// </summary>
    public string Unprotect(string cipherText)
    {
        if (!IsProtected(cipherText))
        {
            throw new CryptographicException("The value is not a protected secret.");
        }

        byte[] blob;
        try
        {
            blob = Convert.FromBase64String(cipherText[Prefix.Length..]);
        }
        catch (FormatException ex)
        {
            throw new CryptographicException("The protected secret is damaged.", ex);
        }

        if (blob.Length < NonceBytes + TagBytes)
        {
            throw new CryptographicException("The protected secret is damaged.");
        }

        var plain = new byte[blob.Length - NonceBytes - TagBytes];
        using var aes = new AesGcm(_key.Value, TagBytes);
        aes.Decrypt(blob.AsSpan(0, NonceBytes), blob.AsSpan(NonceBytes + TagBytes), blob.AsSpan(NonceBytes, TagBytes), plain);
        return Encoding.UTF8.GetString(plain);
    }

    public bool IsProtected(string value) =>
        value is not null && value.StartsWith(Prefix, StringComparison.Ordinal);

    private byte[] LoadOrCreateKey()
    {
        if (!File.Exists(_keyFile))
        {
            CreateKeyFile();
        }

        var key = File.ReadAllBytes(_keyFile);
        if (key.Length != KeyBytes)
        {
            throw new CryptographicException($"The key file {_keyFile} does not hold a {KeyBytes * 8}-bit key.");
        }

        return key;
    }

    /// <summary>
    /// Writes the key to a temporary file and moves it into place without overwriting, so a second
    /// process starting at the same moment keeps the key that landed first.
    /// </summary>
    private void CreateKeyFile()
    {
        var directory = Path.GetDirectoryName(_keyFile)!;
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory, $".{Path.GetFileName(_keyFile)}.{Guid.NewGuid():N}.tmp");

        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        try
        {
            using (var stream = new FileStream(temporary, options))
            {
                stream.Write(RandomNumberGenerator.GetBytes(KeyBytes));
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporary, _keyFile, overwrite: false);
        }
        catch (IOException) when (File.Exists(_keyFile))
        {
            // Another process created the key first; that one is used.
        }
        finally
        {
            File.Delete(temporary);
        }
    }
}
