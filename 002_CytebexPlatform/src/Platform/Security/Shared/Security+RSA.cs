/*
 * Provides RSA and X.509 helpers built on .NET and BouncyCastle. They load a certificate with its
 * private key from PEM and verify SHA-256 RSA signatures against a certificate. They also build
 * RSA key parameters from Base64 numbers and do PKCS#1 v1.5 encryption and decryption of a single
 * block. The methods share no state.
 */
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using System.Security.Cryptography.X509Certificates;

namespace Cytebex.Platform.Security
{
    public partial class Security : ISecurity
    {
        public X509Certificate2 CreateX509CertificateFromPem(string certPem, string privateKeyString)
        {
            // certPem holds URL-safe Base64 of the PEM text; it is decoded and read as UTF-8
            // before being parsed together with the private key PEM.
            var certBytes = certPem.Base64UrlSafeDecode();
            var certString = System.Text.Encoding.UTF8.GetString(certBytes);

            return X509Certificate2.CreateFromPem(certString.AsSpan(), privateKeyString.AsSpan());
        }

        public bool VerifySignature(string certificatePem, byte[] content, byte[] signature)
        {
            try
            {
                // The certificate and its key are both disposed when the method returns.
                using var certificate = X509Certificate2.CreateFromPem(certificatePem);
                using var rsa = certificate.GetRSAPublicKey();

                // A certificate without an RSA key gives false; the padding is PKCS#1 v1.5 over
                // SHA-256.
                return rsa != null && rsa.VerifyData(content, signature, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                Log.Exception("Signature verification failed", ex);
                // Parsing or verification errors become false after logging.
                return false;
            }
        }

        public AsymmetricKeyParameter LoadRsaPublicKey(bool isPrivate, string mod, string exp)
        {
            // Sign 1 reads the decoded bytes as an unsigned big-endian value, so a leading 0x80
            // byte stays positive.
            var modulus = new BigInteger(1, System.Convert.FromBase64String(mod));
            var exponent = new BigInteger(1, System.Convert.FromBase64String(exp));
            // isPrivate only marks the parameters; the exponent supplied decides whether it is the
            // public or the private one.
            return new RsaKeyParameters(isPrivate, modulus, exponent);
        }

        public byte[] RsaEncrypt(AsymmetricKeyParameter keyParameters, byte[] secretMessage)
        {
            if(keyParameters == null)
            {
                throw new ArgumentException("RSA key is null");
            }

            // Null or empty input is returned unchanged.
            if (secretMessage == null || secretMessage.Length == 0)
            {
                return secretMessage;
            }

            try
            {
                var cipher = new Pkcs1Encoding(new RsaEngine());
                cipher.Init(true, keyParameters);
                // Only one block is processed: the message must fit the key size minus PKCS#1
                // padding, e.g. at most 256 - 11 = 245 bytes for a 2048-bit key.
                return cipher.ProcessBlock(secretMessage, 0, secretMessage.Length);
            }
            catch (Exception ex) when (ex is CryptoException || ex is GeneralSecurityException)
            {
                const string DetailedMessage = "Exception encountered while performing RSA encryption";
                Log.Exception(DetailedMessage, ex);
                // Crypto failures are logged and give null.
                return null;
            }            
        }

        public byte[] RsaDecrypt(AsymmetricKeyParameter keyParameters, byte[] encryptedMessage)
        {
            if (keyParameters == null)
            {
                throw new ArgumentException("RSA key is null");
            }

            if (encryptedMessage == null || encryptedMessage.Length == 0)
            {
                return encryptedMessage;
            }

            try
            {
                var cipher = new Pkcs1Encoding(new RsaEngine());
                cipher.Init(false, keyParameters);
                // Padding is checked during decryption; a failure lands in the handler below and
                // gives null.
                return cipher.ProcessBlock(encryptedMessage, 0, encryptedMessage.Length);
            }
            catch (Exception ex) when (ex is CryptoException || ex is GeneralSecurityException)
            {
                const string DetailedMessage = "Exception encountered while performing RSA decryption";
                Log.Exception(DetailedMessage, ex);
                return null;
            }
            
        }
    }
}
