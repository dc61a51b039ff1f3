/*
 * Implements the Android side of the KeyStorage.Platform AES path. The key store is opened once in
 * PlatformInit. The shared AesEncrypt and AesDecrypt then reach the two PlatformStoredKey methods.
 * Encryption looks up the AES key by alias in AndroidKeyStore, generating it inside the store on
 * first use, draws a fresh 12-byte IV and writes the IV followed by the GCM output. Decryption
 * reads that layout back with the stored key and does not create a key when none exists.
 */
using Android.Security.Keystore;
using Cytebex.Core.Logging;
using static Cytebex.Core.Logging.LogEnum;
using Javax.Crypto.Spec;
using Org.BouncyCastle.Security;
using Android.Security;

namespace Cytebex.Platform.Security
{
    public partial class Security : ISecurity
	{
        const string AndroidKeyStore = "AndroidKeyStore";

        /// <summary>
        /// Opened by PlatformInit from the constructor; every key lookup and import below goes
        /// through this instance, so it must be loaded before any of them run.
        /// </summary>
        Java.Security.KeyStore androidKeyStore;

        #region Private and protected methods

        /// <summary>
        /// Platform specific Stuff Do Method - Android
        /// </summary>
        private void PlatformInit()
		{
            androidKeyStore = Java.Security.KeyStore.GetInstance(AndroidKeyStore);
            // Loading with a null parameter initialises the provider-backed store; GetEntry and
            // SetEntry need it loaded.
            androidKeyStore.Load(null);
        }

        #region Aes Encryption and Decryption methods

        private EncryptionResult AesEncryptPlatformStoredKey(byte[] data, string alias)
        {
            var key = AndroidRetrieveOrGenerateAesKey(alias);    
            // A new random IV for each message; 12 bytes matches the fixed 12-byte read in
            // AesDecryptPlatformStoredKey.
            byte[] iv = AndroidGenerateIV(12);
            var cipher = AndroidGetCipher(Javax.Crypto.CipherMode.EncryptMode, key, iv);

            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream)) 
            { 
                writer.Write(iv);

                // DoFinal returns the ciphertext with the GCM tag appended; the tag is 96 bits
                // here (see AndroidGetCipher), so 10 input bytes give 12 + 10 + 12 = 34 output
                // bytes.
                var encryptedMessage = cipher.DoFinal(data);
                writer.Write(encryptedMessage);

                return new EncryptionResult(stream.ToArray());
            }
            
        }

        private byte[] AesDecryptPlatformStoredKey(byte[] encryptedData, string alias)
        {
            var key = AndroidRetrieveAesKeyFromKeyStore(alias);

            using (var stream = new MemoryStream(encryptedData))
            using (var reader = new BinaryReader(stream))      
            {
                var iv = reader.ReadBytes(12);
                var cipher = AndroidGetCipher(Javax.Crypto.CipherMode.DecryptMode, key, iv);

                // Everything after the IV is ciphertext plus tag; for a 34-byte input this reads
                // 22 bytes and yields 10 plaintext bytes.
                var encryptedMessageLength = encryptedData.Length - iv.Length;
                return cipher.DoFinal(reader.ReadBytes(encryptedMessageLength));
            }
        }

        #endregion Aes Encryption and Decryption methods

        #region AndroidKeyStore methods

        private Javax.Crypto.ISecretKey AndroidRetrieveOrGenerateAesKey(string alias)
        {
            var secretKey = AndroidRetrieveAesKeyFromKeyStore(alias);

            // A null result means the alias has no entry yet, so a key is generated inside the key
            // store and then fetched back by alias.
            if (secretKey == null)
            {
                AndroidGenerateAesKey(alias);
                secretKey = AndroidRetrieveAesKeyFromKeyStore(alias);
            }

            return secretKey;
        }

        private Javax.Crypto.ISecretKey AndroidGenerateAesKey(string alias)
        {
            var keygen = Javax.Crypto.KeyGenerator.GetInstance("AES", AndroidKeyStore);
            // Keys are restricted to GCM without padding, and turning off randomized encryption
            // lets the cipher accept the IV that AndroidGetCipher supplies in encrypt mode.
            var builder = new KeyGenParameterSpec.Builder(alias, KeyStorePurpose.Encrypt | KeyStorePurpose.Decrypt)
                .SetBlockModes(KeyProperties.BlockModeGcm)
                .SetEncryptionPaddings(KeyProperties.EncryptionPaddingNone)
                .SetKeySize(AesKeySizeInBits256)
                .SetRandomizedEncryptionRequired(false);

            keygen.Init(builder.Build());

            return keygen.GenerateKey();
        }

        private byte[] AndroidGenerateIV(int ivSize)
        {
            byte[] result = new byte[ivSize];
            var secureRandom = new Java.Security.SecureRandom();
            secureRandom.NextBytes(result);

            return result;
        }

        private Javax.Crypto.ISecretKey AndroidRetrieveAesKeyFromKeyStore(string alias)
        {
            // GetEntry yields null for an unknown alias, which the null-conditional turns into a
            // null key; an entry that is not a secret-key entry makes the cast throw.
            return ((Java.Security.KeyStore.SecretKeyEntry)androidKeyStore.GetEntry(alias, null))?.SecretKey;
        }

        private Javax.Crypto.Cipher AndroidGetCipher(Javax.Crypto.CipherMode mode, Javax.Crypto.ISecretKey key, byte[] iv)
        {
            Javax.Crypto.Cipher result = Javax.Crypto.Cipher.GetInstance("AES/GCM/NoPadding");
            // The first argument is the tag length in bits, taken as iv.Length * 8, so a 12-byte
            // IV gives a 96-bit tag.
            result.Init(mode, key, new GCMParameterSpec(iv.Length * 8, iv));

            return result;
        }

        private void AndroidStoreAesKeyInKeyStore(string alias, byte[] key)
        {
            // Imports raw key bytes under the alias with the same GCM, no-padding and caller-IV
            // rules as generated keys, so the encrypt and decrypt paths can use them.
            androidKeyStore.SetEntry(alias,
                new Java.Security.KeyStore.SecretKeyEntry(new Javax.Crypto.Spec.SecretKeySpec(key, "AES")),
                new KeyProtection.Builder(KeyStorePurpose.Encrypt | KeyStorePurpose.Decrypt)
                    .SetBlockModes(KeyProperties.BlockModeGcm)
                    .SetEncryptionPaddings(KeyProperties.EncryptionPaddingNone)
                    .SetRandomizedEncryptionRequired(false)
                    .Build());
        }

        #endregion AndroidKeyStore methods

        #endregion Private and protected methods
    }
}
