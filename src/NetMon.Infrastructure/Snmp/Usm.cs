using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using NetMon.Core.Domain.Enums;

namespace NetMon.Infrastructure.Snmp;

/// <summary>
/// The SNMPv3 User-based Security Model: key localisation (RFC 3414 A.2, with the SHA-2 hashes of
/// RFC 7860), HMAC digests (HMAC-MD5-96, HMAC-SHA-96, and HMAC-SHA-2 truncated to 24, 32 and 48
/// bytes), and privacy: DES-CBC (RFC 3414), 3DES-EDE-CBC (draft-reeder-snmpv3-usm-3desede, its key
/// extension), AES-CFB128 (RFC 3826) with 128, 192 and 256-bit keys, the longer keys extended as
/// draft-blumenthal-aes-usm-04 does (net-snmp's AES-192/AES-256). The privacy key is localised
/// with the user's authentication hash.
/// </summary>
internal sealed class Usm
{
    /// <summary>Localised keys by protocol, passphrase and engine: deriving one hashes a megabyte.</summary>
    private readonly ConcurrentDictionary<(SnmpAuthProtocol, SnmpPrivacyProtocol, string, string), byte[]> _keys = new();

    private long _salt = BinaryPrimitives.ReadInt64LittleEndian(RandomNumberGenerator.GetBytes(8));

    public static int DigestLength(SnmpAuthProtocol protocol) => protocol switch
    {
        SnmpAuthProtocol.Md5 or SnmpAuthProtocol.Sha1 => 12,
        SnmpAuthProtocol.Sha256 => 24,
        SnmpAuthProtocol.Sha384 => 32,
        SnmpAuthProtocol.Sha512 => 48,
        _ => throw new ArgumentOutOfRangeException(nameof(protocol), protocol, "Not a concrete authentication protocol.")
    };

    /// <summary>The localised authentication key (Kul) of a passphrase for one engine.</summary>
    public byte[] AuthKey(SnmpAuthProtocol auth, string passphrase, byte[] engineId) =>
        _keys.GetOrAdd((auth, SnmpPrivacyProtocol.None, passphrase, Convert.ToHexString(engineId)),
            _ => Localize(auth, PasswordToKey(auth, Encoding.UTF8.GetBytes(passphrase)), engineId));

    /// <summary>
    /// The localised privacy key, extended when the hash is shorter than the cipher needs (key and
    /// pre-IV for DES and 3DES, key for AES).
    /// </summary>
    public byte[] PrivKey(SnmpAuthProtocol auth, SnmpPrivacyProtocol privacy, string passphrase, byte[] engineId) =>
        _keys.GetOrAdd((auth, privacy, passphrase, Convert.ToHexString(engineId)), _ =>
        {
            var needed = privacy switch
            {
                SnmpPrivacyProtocol.Des or SnmpPrivacyProtocol.Aes128 => 16,
                SnmpPrivacyProtocol.Aes192 => 24,
                SnmpPrivacyProtocol.TripleDes or SnmpPrivacyProtocol.Aes256 => 32,
                _ => throw new ArgumentOutOfRangeException(nameof(privacy), privacy, "Not a concrete privacy protocol.")
            };
            var key = Localize(auth, PasswordToKey(auth, Encoding.UTF8.GetBytes(passphrase)), engineId);
            while (key.Length < needed)
            {
                // Reeder (3DES): append the key localised from the current key taken as a passphrase.
                // Blumenthal (AES-192/256): append the hash of the current key.
                var extension = privacy == SnmpPrivacyProtocol.TripleDes
                    ? Localize(auth, PasswordToKey(auth, key), engineId)
                    : Hash(auth, key);
                key = [.. key, .. extension];
            }
            return key[..needed];
        });

    /// <summary>Writes the digest of the whole message into its zero-filled msgAuthenticationParameters.</summary>
    public static void Sign(byte[] message, int authOffset, SnmpAuthProtocol auth, byte[] authKey)
    {
        var digest = Mac(auth, authKey, message);
        digest.AsSpan(0, DigestLength(auth)).CopyTo(message.AsSpan(authOffset));
    }

    /// <summary>True when the message's digest matches (it is computed with the field zeroed).</summary>
    public static bool Verify(byte[] message, int authOffset, byte[] received, SnmpAuthProtocol auth, byte[] authKey)
    {
        var length = DigestLength(auth);
        if (authOffset < 0 || received.Length != length) return false;
        var copy = (byte[])message.Clone();
        copy.AsSpan(authOffset, length).Clear();
        var digest = Mac(auth, authKey, copy);
        return CryptographicOperations.FixedTimeEquals(digest.AsSpan(0, length), received);
    }

    /// <summary>Encrypts a scoped PDU; <paramref name="privParameters"/> receives the salt the receiver needs.</summary>
    public byte[] Encrypt(SnmpPrivacyProtocol privacy, byte[] privKey, int boots, int time, byte[] plain, out byte[] privParameters)
    {
        var counter = Interlocked.Increment(ref _salt);
        privParameters = new byte[8];
        if (privacy is SnmpPrivacyProtocol.Des or SnmpPrivacyProtocol.TripleDes)
        {
            // RFC 3414 8.1.1.1: the salt is the engine boots then a local counter.
            BinaryPrimitives.WriteInt32BigEndian(privParameters, boots);
            BinaryPrimitives.WriteInt32BigEndian(privParameters.AsSpan(4), (int)counter);
            using var cipher = CreateDes(privacy, privKey, out var preIv);
            var padded = new byte[(plain.Length + 7) / 8 * 8];
            plain.CopyTo(padded, 0);
            return cipher.EncryptCbc(padded, Xor(preIv, privParameters), PaddingMode.None);
        }
        BinaryPrimitives.WriteInt64BigEndian(privParameters, counter);
        return AesCfb(privKey, AesIv(boots, time, privParameters), plain, encrypt: true);
    }

    /// <summary>Decrypts an encrypted scoped PDU; throws <see cref="CryptographicException"/> when it cannot be.</summary>
    public static byte[] Decrypt(SnmpPrivacyProtocol privacy, byte[] privKey, int boots, int time, byte[] privParameters, byte[] encrypted)
    {
        if (privParameters.Length != 8) throw new CryptographicException("msgPrivacyParameters must be 8 bytes.");
        if (privacy is SnmpPrivacyProtocol.Des or SnmpPrivacyProtocol.TripleDes)
        {
            if (encrypted.Length % 8 != 0) throw new CryptographicException("The encrypted PDU is not a whole number of blocks.");
            using var cipher = CreateDes(privacy, privKey, out var preIv);
            return cipher.DecryptCbc(encrypted, Xor(preIv, privParameters), PaddingMode.None);
        }
        return AesCfb(privKey, AesIv(boots, time, privParameters), encrypted, encrypt: false);
    }

    /// <summary>RFC 3414 A.2.1: the passphrase repeated to one megabyte, hashed.</summary>
    private static byte[] PasswordToKey(SnmpAuthProtocol auth, byte[] passphrase)
    {
        if (passphrase.Length == 0) throw new CryptographicException("An SNMPv3 passphrase cannot be empty.");
        var buffer = new byte[1_048_576];
        for (var i = 0; i < buffer.Length; i += passphrase.Length)
            passphrase.AsSpan(0, Math.Min(passphrase.Length, buffer.Length - i)).CopyTo(buffer.AsSpan(i));
        return Hash(auth, buffer);
    }

    /// <summary>RFC 3414 A.2.2: Kul = H(Ku || engineID || Ku).</summary>
    private static byte[] Localize(SnmpAuthProtocol auth, byte[] ku, byte[] engineId) => Hash(auth, [.. ku, .. engineId, .. ku]);

    private static byte[] Hash(SnmpAuthProtocol auth, byte[] data) => auth switch
    {
        SnmpAuthProtocol.Md5 => MD5.HashData(data),
        SnmpAuthProtocol.Sha1 => SHA1.HashData(data),
        SnmpAuthProtocol.Sha256 => SHA256.HashData(data),
        SnmpAuthProtocol.Sha384 => SHA384.HashData(data),
        SnmpAuthProtocol.Sha512 => SHA512.HashData(data),
        _ => throw new ArgumentOutOfRangeException(nameof(auth), auth, "Not a concrete authentication protocol.")
    };

    private static byte[] Mac(SnmpAuthProtocol auth, byte[] key, byte[] data) => auth switch
    {
        SnmpAuthProtocol.Md5 => HMACMD5.HashData(key, data),
        SnmpAuthProtocol.Sha1 => HMACSHA1.HashData(key, data),
        SnmpAuthProtocol.Sha256 => HMACSHA256.HashData(key, data),
        SnmpAuthProtocol.Sha384 => HMACSHA384.HashData(key, data),
        SnmpAuthProtocol.Sha512 => HMACSHA512.HashData(key, data),
        _ => throw new ArgumentOutOfRangeException(nameof(auth), auth, "Not a concrete authentication protocol.")
    };

    /// <summary>DES takes key bytes 0-7 and the pre-IV from 8-15; 3DES the key from 0-23 and the pre-IV from 24-31.</summary>
    private static SymmetricAlgorithm CreateDes(SnmpPrivacyProtocol privacy, byte[] privKey, out byte[] preIv)
    {
        SymmetricAlgorithm cipher;
        if (privacy == SnmpPrivacyProtocol.Des)
        {
            cipher = DES.Create();
            cipher.Key = privKey[..8];
            preIv = privKey[8..16];
        }
        else
        {
            cipher = TripleDES.Create();
            cipher.Key = privKey[..24];
            preIv = privKey[24..32];
        }
        return cipher;
    }

    /// <summary>RFC 3826 3.1.2.1: the IV is engine boots, engine time and the 64-bit salt.</summary>
    private static byte[] AesIv(int boots, int time, byte[] salt)
    {
        var iv = new byte[16];
        BinaryPrimitives.WriteInt32BigEndian(iv, boots);
        BinaryPrimitives.WriteInt32BigEndian(iv.AsSpan(4), time);
        salt.CopyTo(iv, 8);
        return iv;
    }

    /// <summary>CFB with 128-bit feedback, written out over ECB so a final partial block needs no padding.</summary>
    private static byte[] AesCfb(byte[] key, byte[] iv, byte[] input, bool encrypt)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        var output = new byte[input.Length];
        var feedback = iv;
        for (var offset = 0; offset < input.Length; offset += 16)
        {
            var stream = aes.EncryptEcb(feedback, PaddingMode.None);
            var count = Math.Min(16, input.Length - offset);
            for (var i = 0; i < count; i++) output[offset + i] = (byte)(input[offset + i] ^ stream[i]);
            feedback = (encrypt ? output : input).AsSpan(offset, count).ToArray();
            if (count < 16) break;
        }
        return output;
    }

    private static byte[] Xor(byte[] a, byte[] b)
    {
        var result = new byte[a.Length];
        for (var i = 0; i < a.Length; i++) result[i] = (byte)(a[i] ^ b[i]);
        return result;
    }
}
