/*
 * Provides AES-GCM encryption keyed by alias, with the caller choosing where the key lives: the
 * platform key store, MAUI SecureStorage, the security DAO, or nowhere, in which case a one-time
 * key is returned with the ciphertext. The public AesEncrypt and AesDecrypt screen out empty
 * input, pick the storage path, and wrap any failure in EncryptionException or DecryptionException
 * after logging. The Essentials and App paths fetch a Base64 key under aesLock, creating and
 * saving a random 256-bit key when none exists. They then run the shared BouncyCastle routines,
 * whose output is payload, then IV, then ciphertext with a 128-bit tag.
 */
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Microsoft.Maui.Storage;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System.Collections.Concurrent;

namespace Cytebex.Platform.Security
{
    public partial class Security : ISecurity
	{
        /// <summary>
        /// Appended to an alias to form the DAO attribute names of EC key pairs, e.g. alias "a" is
        /// stored as "a#Public" and "a#Private".
        /// </summary>
        public const string PublicKeySuffix = "#Public";
        public const string PrivateKeySuffix = "#Private";

        /// <summary>
        /// Shared by both key-retrieval paths, so one thread's read-then-generate for an alias
        /// cannot interleave with another's and leave two different keys.
        /// </summary>
        private readonly object aesLock = new object();

        /// <summary>
        /// Uses the DAO store, the same key that KeyStorage.App encryption uses, and returns the
        /// raw key bytes.
        /// </summary>
        public byte[] RetrieveOrGenerateAesKey(string alias)
        {
            return RetrieveFromDaoOrGenerateAesKey(alias);
        }

        public EncryptionResult AesEncrypt(KeyStorage keyStorage, string alias, byte[] message)
		{
			EncryptionResult result = null;
            // Null or empty input returns a result with null bytes without touching any key store,
            // so no key is created for it.
            if (message == null || message.Length == 0)
            {
                result = new EncryptionResult(null);
            }
            else
            {
                try
                {
                    switch (keyStorage)
                    {
                        case KeyStorage.Platform:
                            result = AesEncryptPlatformStoredKey(message, alias);
                            break;

                        case KeyStorage.Essentials:
                            result = AesEncryptEssentialsStoredKey(message, alias);
                            break;

                        case KeyStorage.App:
                            result = AesEncryptAppStoredKey(message, alias);
                            break;

                        case KeyStorage.None:
                            // No key is stored; the generated key travels back inside the
                            // OneTimeEncryptionResult, which is why decryption has no
                            // KeyStorage.None path.
                            result = AesEncryptOneTimeUse(message);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the chosen path surfaces as EncryptionException, with the
                    // original kept as the inner exception.
                    Log.Exception("Logging exception before rethrowing", ex);
                    throw new EncryptionException("Encryption failed", ex);
                }
            }

            return result;
		}

        public byte[] AesDecrypt(KeyStorage keyStorage, string alias, byte[] encryptedMessage)
		{
			byte[] result = null;
            // Null or empty input skips decryption and returns null.
            if (encryptedMessage != null && encryptedMessage.Length > 0)
            {
                try
                {
                    switch (keyStorage)
                    {
                        case KeyStorage.Platform:
                            result = AesDecryptPlatformStoredKey(encryptedMessage, alias);
                            break;

                        case KeyStorage.Essentials:
                            result = AesDecryptEssentialsStoredKey(encryptedMessage, alias);
                            break;

                        case KeyStorage.App:
                            result = AesDecryptAppStoredKey(encryptedMessage, alias);
                            break;

                        case KeyStorage.None:
                            // This throw is caught by the handler below, so callers see it as a
                            // DecryptionException.
                            throw new NotImplementedException("Decryting with KeyStorage.None is not supported");
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception("Logging exception before rethrowing", ex);
                    throw new DecryptionException("Decryption failed", ex);
                }
            }

            return result;
		}

        #region Private and protected methods

        #region Encryption and Decryption Methods

        private EncryptionResult AesEncryptEssentialsStoredKey(byte[] message, string alias)
        {
            byte[] key = RetrieveFromEssentialsOrGenerateAesKey(alias);

            return AesEncrypt(message, key);
        }

        private EncryptionResult AesEncryptAppStoredKey(byte[] message, string alias)
        {
            byte[] key = RetrieveFromDaoOrGenerateAesKey(alias);

            return AesEncrypt(message, key);
        }

        private byte[] AesDecryptEssentialsStoredKey(byte[] encryptedMessage, string alias)
        {
            // A missing key is generated and saved here as well, so decrypting under an alias that
            // has no key creates one.
            byte[] key = RetrieveFromEssentialsOrGenerateAesKey(alias);

            return AesDecrypt(encryptedMessage, key);
        }

        private byte[] AesDecryptAppStoredKey(byte[] encryptedMessage, string alias)
        {
            byte[] key = RetrieveFromDaoOrGenerateAesKey(alias);

            return AesDecrypt(encryptedMessage, key);
        }

        #endregion Encryption and Decryption Methods

        #region Key Management Methods

        private byte[] RetrieveFromEssentialsOrGenerateAesKey(string alias)
		{
			byte[] key = null;

			lock (aesLock)
			{
                // SecureStorage is async; the call blocks on it so the whole lookup-or-create
                // stays inside the lock.
                string keyBase64 = SecureStorage.GetAsync(alias)
                    .GetAwaiter()
                    .GetResult();

                // Keys are held as Base64 text; a missing entry gives null and falls into
                // generation.
                key = keyBase64?.Base64Decode();

				if (key == null)
				{
					// 256 bits gives a 32-byte key, which is stored before returning so later
					// calls read the same key.
					key = GenerateAesKey(AesKeySizeInBits256);
					SecureStorage.SetAsync(alias, key.Base64Encode())
                        .GetAwaiter()
                        .GetResult();
				}
			}

			return key;
		}

        private byte[] RetrieveFromDaoOrGenerateAesKey(string alias)
        {
            byte[] key = null;

            lock (aesLock)
            {
                // Same lookup-or-create as the SecureStorage path, but SaveKeyInDAO adds the key
                // and saves the DAO, so the next call for this alias returns it.
                string keyBase64 = RetrieveKeyFromDAO(alias);

                key = keyBase64?.Base64Decode();

                if (key == null)
                {
                    key = GenerateAesKey(AesKeySizeInBits256);
                    SaveKeyInDAO(alias, key.Base64Encode());
                }
            }

            return key;
        }

        #endregion Key Management Methods

        #region Aes Utility Methods

        private byte[] GenerateAesIV(int size)
		{
            // Size is in bits and must be at least 96 and a whole number of bytes; the default 96
            // gives 12 bytes.
            if (size < 96 || size % 8 != 0)
            {
                throw new ArgumentException($"Invalid IV size: {size}");
            }

            return GenerateRandomBytes(size);
		}

		private byte[] GenerateAesKey(int size)
		{
            if (!IsValidAesKeyLength(size))
            {
                throw new ArgumentException($"Invalid key size: {size}");
            }

            Log.Info(LogEnum.P0470);

            return GenerateRandomBytes(size);
		}

        private OneTimeEncryptionResult AesEncryptOneTimeUse(byte[] data)
        {
            // A fresh 256-bit key for each call, never stored.
            byte[] key = GenerateAesKey(AesKeySizeInBits256);
            EncryptionResult result = AesEncrypt(data, key);

            return new OneTimeEncryptionResult(encryptedBytes: result.EncryptedBytes, key: key);
        }

        private EncryptionResult AesEncrypt(byte[] secretMessage, byte[] key, byte[] iv = null, bool prependIV = true, byte[] nonSecretPayload = null)
		{
            // Key length is checked in bits, so a 32-byte key passes as 256.
            if (key == null || !IsValidAesKeyLength(key.Length * 8))
            {
                throw new ArgumentException($"Invalid key length: {key?.Length * 8}");
            }

            if (secretMessage == null || secretMessage.Length == 0)
            {
                // An empty message is returned as is, unencrypted, after the key check.
                return new EncryptionResult(secretMessage); 
            }

            // The non-secret payload is authenticated as associated data and written in clear
            // ahead of the IV.
            nonSecretPayload = nonSecretPayload ?? new byte[] { };

            if (iv == null)
            {
                iv = GenerateAesIV(AesGcmIVSizeInBits);
            }

            //Using AES/GCM/NoPadding With BouncyCastle
            try
            {
                GcmBlockCipher cipher = new GcmBlockCipher(new AesEngine());
                // The 128-bit MAC size makes GCM append a 16-byte tag to the ciphertext.
                AeadParameters parameters = new AeadParameters(new KeyParameter(key), AesGcmMacSizeInBits, iv, nonSecretPayload);
                cipher.Init(true, parameters);
                //Generate Cipher Text With Auth Tag
                byte[] cipherText = new byte[cipher.GetOutputSize(secretMessage.Length)];
                // GetOutputSize covers message plus tag; ProcessBytes may write only part of it,
                // and DoFinal writes the rest and the tag starting at offset len.
                int len = cipher.ProcessBytes(secretMessage, 0, secretMessage.Length, cipherText, 0);
                cipher.DoFinal(cipherText, len);
                //Assemble Message
                using (var combinedStream = new MemoryStream())
                {
                    using (var binaryWriter = new BinaryWriter(combinedStream))
                    {
                        //Prepend Authenticated Payload
                        binaryWriter.Write(nonSecretPayload);
                        //Prepend Nonce
                        if (prependIV)
                        {
                            // When prependIV is false the caller must keep the IV, since
                            // AesDecrypt then needs it passed in.
                            binaryWriter.Write(iv);
                        }
                        //Write Cipher Text
                        binaryWriter.Write(cipherText);

                        // With the defaults, a 10-byte message gives 0 + 12 + 10 + 16 = 38 bytes.
                        return new EncryptionResult(combinedStream.ToArray());
                    }
                }
            }
            catch (Exception ex) when (ex is CryptoException || ex is GeneralSecurityException)
            {
                Log.Exception("Encryption failed", ex);
                // Crypto failures are logged and yield null rather than an exception; other
                // exception types propagate.
                return null;
            }
        }

        private byte[] AesDecrypt(byte[] encryptedMessage, byte[] key, byte[] iv = null, int ivSize = AesGcmIVSizeInBits, int nonSecretPayloadLength = 0)
        {
            if (key == null || !IsValidAesKeyLength(key.Length * 8))
            {
                throw new ArgumentException($"Invalid key length: {key?.Length * 8}");
            }

            if (encryptedMessage == null || encryptedMessage.Length == 0)
            {
                return encryptedMessage;
            }

            using (var cipherStream = new MemoryStream(encryptedMessage))
            using (var cipherReader = new BinaryReader(cipherStream))
            { 
                // The layout is read back in write order: payload, then the IV unless one is
                // passed in, then the remainder as ciphertext and tag.
                var nonSecretPayload = cipherReader.ReadBytes(nonSecretPayloadLength);
                if (iv == null)
                {
                    // ivSize is in bits; the default 96 reads 12 bytes.
                    iv = cipherReader.ReadBytes(ivSize / 8);
                }

                //Using AES/GCM/NoPadding With BouncyCastle
                try
                {
                    GcmBlockCipher cipher = new GcmBlockCipher(new AesEngine());
                    AeadParameters parameters = new AeadParameters(new KeyParameter(key), AesGcmMacSizeInBits, iv, nonSecretPayload);
                    cipher.Init(false, parameters);
                    //Decrypt Cipher Text
                    byte[] cipherText = cipherReader.ReadBytes(encryptedMessage.Length - nonSecretPayloadLength);
                    byte[] plainText = new byte[cipher.GetOutputSize(cipherText.Length)];
                    int len = cipher.ProcessBytes(cipherText, 0, cipherText.Length, plainText, 0);
                    // DoFinal checks the tag and throws on a wrong key or altered data; 26 input
                    // bytes give 10 plaintext bytes.
                    cipher.DoFinal(plainText, len);
                    return plainText;
                }
                catch (Exception ex) when (ex is CryptoException || ex is GeneralSecurityException)
                {
                    Log.Exception("Decryption failed", ex);
                    // Unlike encryption, decryption failures are logged and rethrown.
                    throw;
                }
            }
        }

        private byte[] GenerateRandomBytes(int bitSize)
        {
            // bitSize is in bits; 256 gives 32 bytes.
            var randomBytes = new byte[bitSize / 8];
            var random = new SecureRandom();

            random.NextBytes(randomBytes, 0, randomBytes.Length);
            return randomBytes;
        }

        private bool IsValidAesKeyLength(int keyLengthInBits)
        {
            // Accepts 128, 256 and 512 bits; both AES routines and GenerateAesKey reject any other
            // size.
            switch (keyLengthInBits)
            {
                case 128:
                case 256:
                case 512:
                    return true;

                default:
                    return false;
            }
        }

        #endregion Aes Utility Methods

        #endregion Private and protected methods
    }
}
