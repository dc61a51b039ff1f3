// Stand-in for Javax.Crypto (Android): AES keys generated into the "AndroidKeyStore" and the
// AES/GCM/NoPadding cipher, done with System.Security.Cryptography.
using System.Security.Cryptography;
using Android.Security.Keystore;
using Java.Security;
using Java.Security.Spec;
using Javax.Crypto.Spec;

namespace Javax.Crypto
{
    public interface ISecretKey : IKey
    {
        byte[] GetEncoded();
    }

    public enum CipherMode
    {
        EncryptMode = 1,
        DecryptMode = 2
    }

    public class KeyGenerator
    {
        private KeyGenParameterSpec spec;

        public static KeyGenerator GetInstance(string algorithm, string provider) => new();

        public void Init(IAlgorithmParameterSpec spec) => this.spec = (KeyGenParameterSpec)spec;

        /// <summary>
        /// Generates the key and keeps it in the key store under the spec's alias
        /// </summary>
        public ISecretKey GenerateKey()
        {
            var key = RandomNumberGenerator.GetBytes(spec.KeySize / 8);
            KeyStore.Store(spec.KeystoreAlias, key);
            return new SecretKeySpec(key, "AES");
        }
    }

    public class Cipher
    {
        private CipherMode mode;
        private byte[] key;
        private GCMParameterSpec gcm;

        public static Cipher GetInstance(string transformation) => new();

        public void Init(CipherMode opmode, IKey key, IAlgorithmParameterSpec spec)
        {
            mode = opmode;
            this.key = ((ISecretKey)key).GetEncoded();
            gcm = (GCMParameterSpec)spec;
        }

        /// <summary>
        /// Encrypts to ciphertext followed by the tag, or checks the tag and decrypts
        /// </summary>
        public byte[] DoFinal(byte[] input)
        {
            var tagSize = gcm.TLen / 8;
            using var aes = new AesGcm(key, tagSize);
            if (mode == CipherMode.EncryptMode)
            {
                var output = new byte[input.Length + tagSize];
                aes.Encrypt(gcm.GetIV(), input, output.AsSpan(0, input.Length), output.AsSpan(input.Length));
                return output;
            }

            var plain = new byte[input.Length - tagSize];
            aes.Decrypt(gcm.GetIV(), input.AsSpan(0, plain.Length), input.AsSpan(plain.Length), plain);
            return plain;
        }
    }
}

namespace Javax.Crypto.Spec
{
    public class GCMParameterSpec : IAlgorithmParameterSpec
    {
        private readonly byte[] iv;

        public GCMParameterSpec(int tLen, byte[] src)
        {
            TLen = tLen;
            iv = src;
        }

        public int TLen { get; }

        public byte[] GetIV() => iv;
    }

    public class SecretKeySpec : ISecretKey
    {
        private readonly byte[] key;

        public SecretKeySpec(byte[] key, string algorithm)
        {
            this.key = key;
        }

        public byte[] GetEncoded() => key;
    }
}
