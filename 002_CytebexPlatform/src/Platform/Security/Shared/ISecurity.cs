using System.Security.Cryptography.X509Certificates;

namespace Cytebex.Platform.Security
{
    /// <summary>
    /// The app's keys, certificates and cryptography
    /// </summary>
    public interface ISecurity
    {
        string RetrieveCertificate(string alias);

        void SaveCertificate(string alias, string certificate);

        byte[] ComputeSHA256Hash(byte[] bytes);

        EncryptionResult AesEncrypt(KeyStorage keyStorage, string alias, byte[] message);

        byte[] AesDecrypt(KeyStorage keyStorage, string alias, byte[] encryptedMessage);

        string KeyPairPkcs10(string alias, string azureId);

        EcEncryptionResult EcEncrypt(string privateKeyAlias, string publicKeyAlias, byte[][] data);

        byte[] EcDecrypt(string privateKeyAlias, string publicKeyAlias, byte[] randomSeed, byte[] encryptedData);

        byte[] Sign(string alias, byte[] message);

        byte[] EcPrivateKey(string alias);

        string EcRawPublicKey(string alias);

        string GetPrivateKeyAsString(string alias);

        X509Certificate2 CreateX509CertificateFromPem(string certPem, string privateKeyString);

        /// <summary>
        /// Verifies a SHA256withRSA signature with the public key of a PEM certificate
        /// </summary>
        /// <returns>true only for a valid signature</returns>
        bool VerifySignature(string certificatePem, byte[] content, byte[] signature);
    }
}
