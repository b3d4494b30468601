/*
 * Turns a single 32-byte install key into the keys and cipher that protect the vault.
 * FileInstallKeyStore loads or creates the install key, optionally wrapping it with a platform
 * protector such as DPAPI. HkdfSha256 derives purpose-specific keys from it, each separated by an
 * info label. AesGcmVaultCipher seals data into a versioned envelope made of the nonce, the
 * ciphertext and the tag. VaultEnvironment.Live ties these together: it reads the root key once,
 * derives the vault, page-witness and apply-assist keys, and MakeVault hands the cipher and vault
 * key to a KeyGrantVault.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace PelraNor.Monocle.Core;

/// <summary>
/// The message carries the version byte only for unsupported versions, for example
/// "unsupportedVersion(2)"; every other kind uses its enum name.
/// </summary>
public sealed class VaultCipherException(
    VaultCipherErrorKind kind,
    byte version = 0)
    : Exception(kind == VaultCipherErrorKind.UnsupportedVersion
        ? "unsupportedVersion(" + version + ")"
        : kind.ToString())
{
    public VaultCipherErrorKind Kind { get; } = kind;
    public byte Version { get; } = version;
}

/// <summary>HMAC-SHA256, RFC 2104 (System.Security.Cryptography).</summary>
public static class HmacSha256
{
    public static byte[] Mac(byte[] key, byte[] message)
    {
        using var hmac = new HMACSHA256(key);
        return hmac.ComputeHash(message);
    }
}

/// <summary>
/// HKDF (RFC 5869) over HMAC-SHA256 with the empty-salt
/// convention.
/// </summary>
public static class HkdfSha256
{
    /// <summary>HKDF-Extract. An empty/absent salt is replaced by 32 zero bytes.</summary>
    public static byte[] Extract(byte[]? salt, byte[] ikm)
    {
        // Thirty-two zero bytes match the SHA-256 output length, so a null salt and an empty salt
        // derive identical keys.
        var effective = salt == null || salt.Length == 0 ? new byte[32] : salt;
        return HmacSha256.Mac(effective, ikm);
    }

    /// <summary>HKDF-Expand.</summary>
    public static byte[] Expand(byte[] prk, byte[] info, int length)
    {
        // Each block is T(i) = HMAC(prk, T(i-1) || info || i), with i starting at 1 and T(0)
        // empty. Blocks are appended until there is enough output, then the result is truncated.
        // For example, a length of 40 takes two 32-byte blocks, keeps 40 of the 64 bytes, and a
        // length of 0 returns an empty array.
        var okm = new MemoryStream();
        var previous = new byte[0];
        byte counter = 1;
        while (okm.Length < length)
        {
            var input = new MemoryStream();
            input.Write(previous, 0, previous.Length);
            input.Write(info, 0, info.Length);
            input.WriteByte(counter);
            previous = HmacSha256.Mac(prk, input.ToArray());
            okm.Write(previous, 0, previous.Length);
            counter++;
        }
        var result = okm.ToArray();
        var output = new byte[length];
        Array.Copy(result, output, length);
        return output;
    }

    /// <summary>HKDF-SHA256 derive.</summary>
    public static byte[] Derive(byte[] ikm, byte[]? salt, byte[] info, int length = 32)
    {
        var prk = Extract(salt, ikm);
        return Expand(prk, info, length);
    }
}

/// <summary>
/// Envelope encryption for the key-grant vault — AES-GCM,
/// versioned v1 envelope, 12-byte nonce, 16-byte tag.
///
/// Envelope v1:
/// <code>
/// byte 0      : 0x01 (version)
/// bytes 1..12 : nonce (12 bytes)
/// bytes 13..H : ciphertext
/// bytes H..end: AEAD tag (16 bytes)
/// </code>
/// </summary>
public sealed class AesGcmVaultCipher : IVaultCipher
{
    public const byte EnvelopeVersion = 1;

    public string CipherIdentifier => "aes-gcm";

    /// <summary>Keys must be exactly 128/192/256 bits — anything else hashes to 32.</summary>
    internal static byte[] NormalizedKey(byte[] key)
    {
        // These are the only AES key sizes. Any other length, such as a 20-byte key, is replaced
        // by its Sha256.Hash digest before use.
        if (key.Length == 16 || key.Length == 24 || key.Length == 32)
        {
            return key;
        }
        return Sha256.Hash(key);
    }

    public byte[] Encrypt(byte[] plaintext, byte[] key)
    {
        // Every Encrypt call draws a fresh random 12-byte nonce, so sealing the same plaintext
        // twice gives different envelopes.
        var nonce = RandomNumberGenerator.GetBytes(12);
        return EncryptWithNonce(plaintext, key, nonce);
    }

    /// <summary>Seal with a caller-supplied 12-byte nonce (the KAT entry point).</summary>
    internal static byte[] EncryptWithNonce(byte[] plaintext, byte[] key, byte[] nonce)
    {
        var normalized = NormalizedKey(key);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];
        using (var aesGcm = new AesGcm(normalized, 16))
        {
            aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);
        }
        // The envelope length is 1 + 12 + n + 16, so a 5-byte plaintext produces a 34-byte
        // envelope.
        var envelope = new byte[1 + nonce.Length + ciphertext.Length + tag.Length];
        envelope[0] = EnvelopeVersion;
        Array.Copy(nonce, 0, envelope, 1, nonce.Length);
        Array.Copy(ciphertext, 0, envelope, 1 + nonce.Length, ciphertext.Length);
        Array.Copy(tag, 0, envelope, 1 + nonce.Length + ciphertext.Length, tag.Length);
        return envelope;
    }

    public byte[] Decrypt(byte[] ciphertext, byte[] key)
    {
        // Twenty-nine bytes is the smallest valid envelope, holding the version, the nonce, the
        // tag and an empty ciphertext.
        if (ciphertext.Length < 1 + 12 + 16)
        {
            throw new VaultCipherException(VaultCipherErrorKind.MalformedEnvelope);
        }
        // The version byte is checked before any key work, so an envelope from another format
        // fails as UnsupportedVersion rather than as an authentication error.
        var version = ciphertext[0];
        if (version != EnvelopeVersion)
        {
            throw new VaultCipherException(VaultCipherErrorKind.UnsupportedVersion, version);
        }
        var normalized = NormalizedKey(key);
        try
        {
            var nonce = new byte[12];
            Array.Copy(ciphertext, 1, nonce, 0, 12);
            // The ciphertext length is whatever remains after the header and the trailing tag; a
            // 34-byte envelope yields 5 bytes.
            var ctLength = ciphertext.Length - 1 - 12 - 16;
            var ct = new byte[ctLength];
            Array.Copy(ciphertext, 13, ct, 0, ctLength);
            var tg = new byte[16];
            Array.Copy(ciphertext, 13 + ctLength, tg, 0, 16);
            var result = new byte[ctLength];
            using (var aesGcm = new AesGcm(normalized, 16))
            {
                // A tag mismatch throws CryptographicException here, and the catch below turns it
                // into AuthenticationFailed. A wrong key and tampered bytes therefore surface as
                // the same kind.
                aesGcm.Decrypt(nonce, ct, tg, result);
            }
            return result;
        }
        catch (CryptographicException)
        {
            throw new VaultCipherException(VaultCipherErrorKind.AuthenticationFailed);
        }
    }
}

/// <summary>Install-key failures.</summary>
public sealed class InstallKeyException(int byteCount) : Exception("corruptKeyFile(byteCount: " + byteCount + ")")
{
    public int ByteCount { get; } = byteCount;
}

/// <summary>
/// Windows DPAPI, CurrentUser scope, with a fixed application entropy.
/// </summary>
public sealed class DpapiInstallKeyProtector : IInstallKeyProtector
{
    /// <summary>
    /// Protect and Unprotect must use this same entropy, or previously wrapped key files stop
    /// unwrapping.
    /// </summary>
    private static readonly byte[] Entropy =
        System.Text.Encoding.UTF8.GetBytes("pelranor-monocle/install-key/v1");

    public byte[] Protect(byte[] key)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("DPAPI is available on Windows only");
        }
        return ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser);
    }

    public byte[] Unprotect(byte[] wrapped)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("DPAPI is available on Windows only");
        }
        return ProtectedData.Unprotect(wrapped, Entropy, DataProtectionScope.CurrentUser);
    }
}

/// <summary>
/// Versioned install.key file format: any non-empty file NOT starting
/// with the wrapped magic is a legacy raw 32-byte key, so an existing
/// install upgrades in place on first load.
/// </summary>
public sealed class FileInstallKeyStore : IInstallKeyStore
{
    /// <summary>
    /// A wrapped file is this 4-byte prefix followed by the protector's output.
    /// </summary>
    private static readonly byte[] WrappedMagic = { 0x4D, 0x4E, 0x4B, 0x31 }; // "MNK1"
    private readonly IInstallKeyProtector? _protector;

    public string FilePath { get; }

    /// <summary>
    /// On platforms other than Windows no protector is supplied, so the key is written raw.
    /// </summary>
    public FileInstallKeyStore(string filePath)
        : this(filePath, OperatingSystem.IsWindows() ? new DpapiInstallKeyProtector() : null)
    {
    }

    public FileInstallKeyStore(string filePath, IInstallKeyProtector? protector)
    {
        FilePath = filePath;
        _protector = protector;
    }

    public byte[] LoadOrCreateInstallKey()
    {
        if (File.Exists(FilePath))
        {
            // A file starting with the magic is unwrapped. Any other file is treated as a raw key
            // and must be exactly 32 bytes; a 31-byte file throws InstallKeyException(31).
            var bytes = File.ReadAllBytes(FilePath);
            if (HasWrappedMagic(bytes))
            {
                if (_protector == null)
                {
                    throw new InvalidOperationException(
                        "install key file is platform-wrapped but no key protector is available on this platform");
                }
                // The magic prefix is removed before unwrapping, and the unwrapped key must also
                // be exactly 32 bytes.
                var data = _protector.Unprotect(bytes.AsSpan(WrappedMagic.Length).ToArray());
                if (data.Length != 32)
                {
                    throw new InstallKeyException(data.Length);
                }
                return data;
            }
            if (bytes.Length != 32)
            {
                throw new InstallKeyException(bytes.Length);
            }
            if (_protector != null)
            {
                // Legacy raw key, in place: rewrite platform-wrapped. The
                // key itself is unchanged (vault/witness keys derived from
                // it stay valid); a write failure keeps the raw file.
                try { Persist(bytes); } catch { }
            }
            return bytes;
        }
        // A first run creates 32 random bytes and the parent directory before writing the key.
        var key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
        Persist(key);
        return key;
    }

    private void Persist(byte[] key)
    {
        if (_protector != null)
        {
            var wrapped = _protector.Protect(key);
            var rendered = new byte[WrappedMagic.Length + wrapped.Length];
            Array.Copy(WrappedMagic, rendered, WrappedMagic.Length);
            Array.Copy(wrapped, 0, rendered, WrappedMagic.Length, wrapped.Length);
            File.WriteAllBytes(FilePath, rendered);
        }
        else
        {
            File.WriteAllBytes(FilePath, key);
        }
        // On platforms other than Windows the file is limited to owner read and write.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(FilePath,
                UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    /// <summary>Strict "wrapped" classification: magic prefix + more bytes.</summary>
    private static bool HasWrappedMagic(byte[] bytes)
    {
        // A file holding only "MNK1" is not classed as wrapped; it then fails the raw 32-byte
        // check with a count of 4.
        if (bytes.Length <= WrappedMagic.Length)
        {
            return false;
        }
        for (var index = 0; index < WrappedMagic.Length; index++)
        {
            if (bytes[index] != WrappedMagic[index])
            {
                return false;
            }
        }
        return true;
    }

    public byte[] DeriveStoreKey(string info)
    {
        // Every call reads the install key again, or creates it when the file is missing.
        var ikm = LoadOrCreateInstallKey();
        return HkdfSha256.Derive(ikm, null, System.Text.Encoding.UTF8.GetBytes(info));
    }
}

/// <summary>The vault cipher + derived keys the host wires into a vault.</summary>
public sealed class VaultEnvironment
{
    public IVaultCipher Cipher { get; }
    public byte[] VaultKey { get; }
    public byte[] PageWitnessKey { get; }
    public byte[] ApplyAssistKey { get; }

    public VaultEnvironment(IVaultCipher cipher, byte[] vaultKey, byte[] pageWitnessKey, byte[] applyAssistKey)
    {
        Cipher = cipher;
        VaultKey = vaultKey;
        PageWitnessKey = pageWitnessKey;
        ApplyAssistKey = applyAssistKey;
    }

    /// <summary>
    /// All three keys come from one root read and differ only by their info labels. With no salt,
    /// each key is the default 32 bytes.
    /// </summary>
    public static VaultEnvironment Live(IInstallKeyStore keyStore)
    {
        var root = keyStore.LoadOrCreateInstallKey();
        return new VaultEnvironment(
            new AesGcmVaultCipher(),
            HkdfSha256.Derive(root, null, System.Text.Encoding.UTF8.GetBytes(StoreKeyInfo.Vault)),
            HkdfSha256.Derive(root, null, System.Text.Encoding.UTF8.GetBytes(StoreKeyInfo.PageWitness)),
            HkdfSha256.Derive(root, null, System.Text.Encoding.UTF8.GetBytes(StoreKeyInfo.ApplyAssist)));
    }

    public KeyGrantVault MakeVault(ReceiptStore store)
    {
        // Only VaultKey reaches the vault; the witness and assist keys stay available on the
        // environment for other callers.
        return new KeyGrantVault(store, Cipher, VaultKey);
    }
}
