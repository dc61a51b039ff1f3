/*
 * Holds the constants shared by the partial Security class, its process-wide instance, and thin
 * wrappers over the security DAO for keys and certificates. Construction runs PlatformInit, so the
 * platform key store is ready before any method is called. Each save adds the entry and then
 * persists it through the DAO's Save.
 */
using Cytebex.Core.Data;
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Cytebex.Platform.Security.Data;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Utilities.IO.Pem;
using Org.BouncyCastle.Pkcs;

namespace Cytebex.Platform.Security
{
    public partial class Security : ISecurity
    {
        /// <summary>
        /// The 96-bit IV, 128-bit GCM tag and 256-bit keys are shared by the AES and EC paths;
        /// EcNonceSize is counted in bytes, not bits.
        /// </summary>
        private const int AesGcmIVSizeInBits = 96;
        private const int AesGcmMacSizeInBits = 128;
        private const int AesKeySizeInBits256 = 256;
        private const int EcNonceSize = 32;
        private const int EcKeySizeInBits = 256;
        private const string SigningAlgorithm = "SHA-256withECDSA";

        /// <summary>
        /// PublicationOnly lets racing threads each construct an instance, but only the first one
        /// to finish is stored and returned to all callers.
        /// </summary>
        private static Lazy<ISecurity> instance = new Lazy<ISecurity>(() => new Security(), System.Threading.LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Shared instance
        /// </summary>
        public static ISecurity SharedInstance => instance.Value;
        public string RetrieveCertificate(string alias)
        {
            return RetrieveCertificateFromDAO(alias);
        }
        public void SaveCertificate(string alias, string certificate)
        {
            SaveCertificateInDAO(alias, certificate);
        }
        public string RetrieveKey(string alias)
        {
            return RetrieveKeyFromDAO(alias);
        }

        public byte[] ComputeSHA256Hash(byte[] bytes)
        {
            // Returns the 32-byte digest of the input.
            return new SHA256Managed().ComputeHash(bytes);
        }

        #region Private and protected methods
        private string RetrieveKeyFromDAO(string alias)
        {
            return Repository.Get<ISecurityDAO>().SecurityData.GetKey(alias);
        }

        private void SaveKeyInDAO(string alias, string key)
        {
            var securityDAO = Repository.Get<ISecurityDAO>();
            securityDAO.SecurityData.AddKey(alias, key);
            // The DAO is saved right after the add, so the key is persisted when this returns.
            securityDAO.Save();
        }

        private string RetrieveCertificateFromDAO(string alias)
        {
            var securityDAO = Repository.Get<ISecurityDAO>();
            return securityDAO.SecurityData.GetCertificate(alias);
        }

        private void SaveCertificateInDAO(string alias, string certificate)
        {
            var securityDAO = Repository.Get<ISecurityDAO>();
            securityDAO.SecurityData.AddCertificate(alias, certificate);
            // Saved right after the add, as with keys.
            securityDAO.Save();
        }

        #endregion
        /// <summary>
        /// Initializes the Security class
        /// </summary>
        public Security()
        {
            // Call your platform specific init method
            PlatformInit();
        }
    }
}
