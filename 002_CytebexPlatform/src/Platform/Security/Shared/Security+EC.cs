/*
 * Manages per-alias elliptic-curve key pairs kept as PEM in the security DAO, and uses them to
 * sign, to build certificate requests, and to encrypt or decrypt with a key derived from ECDH.
 * RetrieveOrGenerateEcKeyPair is where every method here gets its keys: under ecLock it loads both
 * PEM halves and, if either is missing, creates and saves a fresh pair. Encryption combines our
 * private key with a peer certificate stored under its own alias, a fixed prefix and a random
 * seed, hashes them with SHA-256 into an AES-256 key, and seals each item with AES-GCM. The seed
 * is returned because EcDecrypt needs it to rebuild the same key.
 */
using Cytebex.Core.Data;
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Cytebex.Platform.Security.Data;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System.Collections.Concurrent;
using PemObject = Org.BouncyCastle.Utilities.IO.Pem.PemObject;

namespace Cytebex.Platform.Security
{
	public partial class Security : ISecurity
	{
        /// <summary>
        /// Serialises key-pair lookup and creation so two threads cannot generate and save
        /// different pairs for one alias.
        /// </summary>
        private readonly object ecLock = new object();

        public string KeyPairPkcs10(string alias, string azureId)
		{
            string certName = String.Empty;

            // Without an id no request is built and null is returned, before any key pair is
            // loaded or created.
            if (!String.IsNullOrEmpty(azureId))
            {
                certName = String.Format("CN={0}", azureId);
            }
            else
            {
                Log.Info(LogEnum.P0464);
                return null; // azure id could be null in the first time app install, since we cannot retrieve the certificates from user XML, users need to request for new certs based on the azureID
            }
            // Creates and saves a key pair for the alias if none exists, so the request carries
            // the same public key that later Sign calls use.
            var kp = RetrieveOrGenerateEcKeyPair(alias);
			// The request is self-signed with ECDSA over SHA-256 using the private half.
			ISignatureFactory signatureFactory = new Asn1SignatureFactory(X9ObjectIdentifiers.ECDsaWithSha256.Id, kp.Private);
			var name = new X509Name(certName);

			var pkcs10 = new Pkcs10CertificationRequest(
				signatureFactory,
				name,
				kp.Public,
				null);
			// The DER-encoded request is returned as Base64.
			return pkcs10.GetDerEncoded().Base64Encode();
		}
        public EcEncryptionResult EcEncrypt(string privateKeyAlias, string publicKeyAlias, byte[][] data)
		{
			// EcNonceSize gives a 32-byte seed, shared by all items in this call.
			var randomSeed = GenerateEcRandomSeed(EcNonceSize);
			var relationshipKey = GenerateEcRelationshipKey(privateKeyAlias, publicKeyAlias, randomSeed);

            var encryptedData = new byte[data.Length][];
			for (int i=0; i<data.Length; i++)
			{
				// Each item gets its own 12-byte IV under the one relationship key.
				var iv = GenerateEcIV(AesGcmIVSizeInBits);
				// There is no associated data, and the 128-bit MAC adds a 16-byte tag.
				var parameters = new AeadParameters(new KeyParameter(relationshipKey), AesGcmMacSizeInBits, iv, null);
				GcmBlockCipher cipher = new GcmBlockCipher(new AesEngine());
				cipher.Init(true, parameters);

				var plainBytes = data[i];
				var cipherText = new byte[cipher.GetOutputSize(plainBytes.Length)];
				int len = cipher.ProcessBytes(plainBytes, 0, plainBytes.Length, cipherText, 0);
				cipher.DoFinal(cipherText, len);

				// Prepend nonce to the encrypted data
				var encryptedBytes = iv.Concat(cipherText).ToArray();

				// Each entry is the IV followed by ciphertext and tag, e.g. 10 plaintext bytes
				// become 12 + 10 + 16 = 38 bytes, the layout EcDecrypt expects.
				encryptedData[i] = encryptedBytes;
			}

            // The derived key is returned along with the seed and the ciphertexts.
            return new EcEncryptionResult(randomSeed, encryptedData, relationshipKey);
        }

        public byte[] EcDecrypt(string privateKeyAlias, string publicKeyAlias, byte[] randomSeed, byte[] encryptedData)
        {
            // Derivation must use the seed returned by EcEncrypt, or the key differs and DoFinal
            // fails its tag check.
            var relationshipKey = GenerateEcRelationshipKey(privateKeyAlias, publicKeyAlias, randomSeed);

            // 96 bit iv
            const int IvSize = 12;
            var iv = new byte[IvSize];
            // The first 12 bytes are the IV written by EcEncrypt; the rest is ciphertext and tag,
            // so a 38-byte entry decrypts to 10 bytes.
            Array.Copy(sourceArray: encryptedData, sourceIndex: 0,
                destinationArray: iv, destinationIndex: 0,
                length: IvSize);

            var parameters = new AeadParameters(new KeyParameter(relationshipKey), AesGcmMacSizeInBits, iv, null);
            GcmBlockCipher cipher = new GcmBlockCipher(new AesEngine());
            cipher.Init(false, parameters);
            byte[] plainText = new byte[cipher.GetOutputSize(encryptedData.Length - IvSize)];
            int len = cipher.ProcessBytes(encryptedData, IvSize, encryptedData.Length - IvSize, plainText, 0);
            // DoFinal verifies the tag and throws on mismatch instead of returning data.
            cipher.DoFinal(plainText, len);

            return plainText;
        }

        public byte[] Sign(string alias, byte[] message)
        {
            var keyPair = RetrieveOrGenerateEcKeyPair(alias);

            // SigningAlgorithm names ECDSA over SHA-256; the key pair is loaded, or created, for
            // the alias first.
            var signer = SignerUtilities.GetSigner(SigningAlgorithm);
            signer.Init(true, (ECPrivateKeyParameters)keyPair.Private);
            signer.BlockUpdate(message, 0, message.Length);

            return signer.GenerateSignature();
        }

        /// <summary>
        /// Gets the Ec Private Key
        /// </summary>
        /// <param name="alias">Alias</param>
        /// <returns>byte array of an EC private key in raw format</returns>
        public byte[] EcPrivateKey(string alias)
		{
			var pair = RetrieveOrGenerateEcKeyPair(alias);

			var parameters = pair.Private as ECPrivateKeyParameters;
			// D is written big-endian and left-padded to 256 / 8 = 32 bytes, so a scalar with
			// leading zero bytes still gives a fixed length.
			return Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(EcKeySizeInBits / 8, parameters.D);
		}

		/// <summary>
		/// Gets the raw public key
		/// </summary>
		/// <param name="alias">Alias of the public key</param>
		/// <returns>base64 string encoding of a raw EC public key</returns>
		public string EcRawPublicKey(string alias)
		{
			var keyPair = RetrieveOrGenerateEcKeyPair(alias);
			var publicKey = (ECPublicKeyParameters)keyPair.Public;

			// GetEncoded without arguments gives the uncompressed point, 65 bytes for a 256-bit
			// curve, before Base64 encoding.
			return System.Convert.ToBase64String(publicKey.Q.GetEncoded());
		}

        public string GetPrivateKeyAsString(string alias)
        {
            var keyAttribute = alias + PrivateKeySuffix;
            // Returns the stored PEM text without parsing it and without generating a pair.
            return Repository.Get<ISecurityDAO>().SecurityData.GetKey(keyAttribute);
        }

		private byte[] GenerateEcRelationshipKey(string privateKeyAlias, string publicKeyAlias, byte[] randomSeed)
		{
			// Retrieve keys
			var ourKeys = RetrieveOrGenerateEcKeyPair(privateKeyAlias);
			// The peer's key comes from a certificate saved under publicKeyAlias, not from an EC
			// key pair.
			var pubKey = RetrieveCertificateFromDAO(publicKeyAlias);
            return GenerateEcRelationshipKey(ourKeys.Private, pubKey, randomSeed);
		}

        private AsymmetricCipherKeyPair RetrieveOrGenerateEcKeyPair(string alias)
        {
            AsymmetricCipherKeyPair keyPair;

            lock (ecLock)
            {

                var publicKeyAttribute = alias + PublicKeySuffix;
                var privateKeyAttribute = alias + PrivateKeySuffix;
				var securityDao = Repository.Get<ISecurityDAO>();
				var pubKeyStringPem = securityDao.SecurityData.GetKey(publicKeyAttribute);
				var privKeyStringPem = securityDao.SecurityData.GetKey(privateKeyAttribute);

                AsymmetricKeyParameter pubKey = ConvertPemToPublicKey(pubKeyStringPem);
                AsymmetricKeyParameter privKey = ConvertPemToPrivateKey(privKeyStringPem);

                // If either half is missing, a new pair replaces both, so a leftover half is
                // overwritten.
                if (pubKey is null || privKey is null)
                {
                    keyPair = GenerateEcKeyPair();
					pubKey = keyPair.Public;
					privKey = keyPair.Private;
					pubKeyStringPem = ConvertPublicKeyToPem(keyPair.Public);
					securityDao.SecurityData.AddKey(publicKeyAttribute, pubKeyStringPem);
					securityDao.SecurityData.AddKey(privateKeyAttribute, ConvertPrivateKeyToPem(keyPair.Private));
					// Save persists both new entries before the pair is returned and used.
					securityDao.Save();
					Log.Verify(LogEnum.C0711, alias, pubKeyStringPem.RemoveLineBreaks());
                }
                else
                {
                    Log.Debug(LogEnum.C0712, alias, pubKeyStringPem.RemoveLineBreaks());
                    keyPair = new AsymmetricCipherKeyPair(pubKey, privKey);
                }

            }

            return keyPair;

        }

        private AsymmetricCipherKeyPair GenerateEcKeyPair()
        {
            // With only a strength given, BouncyCastle picks a default named curve for 256 bits.
            var curveParam = new KeyGenerationParameters(new SecureRandom(), EcKeySizeInBits);
            var generator = new Org.BouncyCastle.Crypto.Generators.ECKeyPairGenerator();

            generator.Init(curveParam);

            return generator.GenerateKeyPair();
        }

        private string ConvertPublicKeyToPem(AsymmetricKeyParameter publicKey)
        {
            using (var pubkeyWriter = new StringWriter())
            {
                var kinfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey);
                var writer = new PemWriter(pubkeyWriter);
                // Writes the SubjectPublicKeyInfo DER under a "PUBLIC KEY" header, which
                // ConvertPemToPublicKey reads back.
                PemObject po = new PemObject("PUBLIC KEY", kinfo.GetEncoded());
                writer.WriteObject(po);
                writer.Writer.Flush();

                return pubkeyWriter.ToString();
            }
        }

        private string ConvertPrivateKeyToPem(AsymmetricKeyParameter privateKey)
        {
            using (var stringWriter = new StringWriter())
            {
                // Without a password the generator emits an unencrypted PKCS#8 object.
                var generator = new Pkcs8Generator(privateKey);
                var pemWriter = new PemWriter(stringWriter);
                pemWriter.WriteObject(generator.Generate());
                pemWriter.Writer.Flush();

                return stringWriter.ToString();
            }
        }

        private AsymmetricKeyParameter ConvertPemToPublicKey(string pem)
        {
            // Null or empty PEM maps to null, which tells RetrieveOrGenerateEcKeyPair to generate
            // a pair.
            if (string.IsNullOrEmpty(pem))
            {
                return null;
            }

            using (var stringReader = new StringReader(pem))
            {
                // Only the first PEM object in the text is read.
                var key = new PemReader(stringReader).ReadPemObject();

                return PublicKeyFactory.CreateKey(key.Content);
            }

        }

        private AsymmetricKeyParameter ConvertPemToPrivateKey(string pem)
        {
            if (string.IsNullOrEmpty(pem))
            {
                return null;
            }

            var  pReader = new PemReader(new StringReader(pem));
            var key = pReader.ReadPemObject();
            var privKey = PrivateKeyFactory.CreateKey(key.Content);
            pReader.Reader.Close();
            
            return privKey;
        }

 		private byte[] GenerateEcRandomSeed(int size)
		{
			var randomSeed = new byte[size];
			var random = new SecureRandom();
			random.NextBytes(randomSeed);

			return randomSeed;
		}

		private byte[] GenerateEcRelationshipKey(AsymmetricKeyParameter ecPrivateKey, string publicKeyCertificatePem, byte[] randomSeed)
		{
			// Diffie-Hellman
			var agreement = AgreementUtilities.GetBasicAgreement("ECDH");
			agreement.Init(ecPrivateKey);

			var parser = new X509CertificateParser();
            // The certificate PEM text is handed to the parser as ASCII bytes.
            var c = parser.ReadCertificate(System.Text.Encoding.ASCII.GetBytes(publicKeyCertificatePem));
            // ToByteArrayUnsigned drops leading zero bytes, so the shared secret may be shorter
            // than 32 bytes.
            var dhKey = agreement.CalculateAgreement(c.GetPublicKey()).ToByteArrayUnsigned();

            var fixedKey = new byte[32];
            // Left-pads into 32 bytes: a 31-byte secret is copied from offset 1, leaving byte 0
            // zero.
            Array.Copy(dhKey, 0, fixedKey, fixedKey.Length - dhKey.Length, dhKey.Length);

			// Combine the key w/ the fixed prefix, the known key exchange parameters, and the random seed
			var combinedBytes = "AAAAAQ==".Base64Decode()
                .Concat(fixedKey)
				.Concat(randomSeed)
				.ToArray();

			// Take the SHA-256 of the preceding
			var relationshipKey = new byte[32];
			// The SHA-256 of prefix, padded secret and seed is the 32-byte AES-256 key, so a new
			// seed gives a new key for the same key pair.
			var sha256Digest = new Org.BouncyCastle.Crypto.Digests.Sha256Digest();
			sha256Digest.BlockUpdate(combinedBytes, 0, combinedBytes.Length);
			sha256Digest.DoFinal(relationshipKey, 0);

			return relationshipKey;
		}

        private byte[] GenerateEcIV(int sizeInBits)
        {
            // Size is in bits; 96 gives 12 bytes.
            var iv = new byte[sizeInBits / 8];
            var random = new SecureRandom();
            random.NextBytes(iv);

            return iv;
        }
    }
}
