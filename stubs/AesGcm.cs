// Stand-in for System.Security.Cryptography.AesGcm, which .NET Framework (net48) lacks.
// Compiled into the core's net48 build only; it offers just what AesGcmVaultCipher calls and
// hands the work on to BouncyCastle's GCM.
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

internal sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSizeInBytes;

    /// <summary>
    /// Unlike the .NET class, this constructor checks neither key nor tag size; BouncyCastle
    /// rejects bad sizes only when Encrypt or Decrypt initialises GCM, and no 12-byte nonce is
    /// required, as .NET requires.
    /// </summary>
    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        _key = (byte[])key.Clone();
        _tagSizeInBytes = tagSizeInBytes;
    }

    private GcmBlockCipher Cipher(bool forEncryption, byte[] nonce)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(forEncryption, new AeadParameters(new KeyParameter(_key), _tagSizeInBytes * 8, nonce));
        return gcm;
    }

    public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag)
    {
        var gcm = Cipher(true, nonce);
        var output = new byte[gcm.GetOutputSize(plaintext.Length)];
        var length = gcm.ProcessBytes(plaintext, 0, plaintext.Length, output, 0);
        gcm.DoFinal(output, length);
        Array.Copy(output, 0, ciphertext, 0, plaintext.Length);
        Array.Copy(output, plaintext.Length, tag, 0, _tagSizeInBytes);
    }

    public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext)
    {
        var gcm = Cipher(false, nonce);
        var input = new byte[ciphertext.Length + tag.Length];
        Array.Copy(ciphertext, input, ciphertext.Length);
        Array.Copy(tag, 0, input, ciphertext.Length, tag.Length);
        var output = new byte[gcm.GetOutputSize(input.Length)];
        try
        {
            var length = gcm.ProcessBytes(input, 0, input.Length, output, 0);
            gcm.DoFinal(output, length);
        }
        catch (InvalidCipherTextException e)
        {
            throw new CryptographicException("The computed authentication tag did not match the input authentication tag.", e);
        }
        Array.Copy(output, plaintext, plaintext.Length);
    }

    public void Dispose() => Array.Clear(_key, 0, _key.Length);
}
