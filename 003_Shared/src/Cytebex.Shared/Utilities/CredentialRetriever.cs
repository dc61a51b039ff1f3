using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Cytebex.Core.Data;
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Platform.Security;
using Cytebex.Shared.Data;

namespace Cytebex.Shared.Utilities;

/// <summary>
/// The app's patient-app identity record (PIR) as an X.509 certificate with its private key, and the expiry checks
/// of its credentials.
/// </summary>
public static class CredentialRetriever
{
    /// <summary>
    /// The PIR certificate paired with the EC private key of "AliasPatientAppIdentityRecord".
    /// </summary>
    /// <param name="patientAppIdentityRecord">A PIR record (base64url, see <see cref="CredentialExtractor"/>) to use
    /// instead of the stored one; null to read the stored one.</param>
    /// <param name="refreshed">True to read the refreshed record "PIRRefresh_AliasPatientAppIdentityRecord" instead of
    /// "AliasPatientAppIdentityRecord".</param>
    /// <returns>The certificate with its private key; null if there is no valid record or no key.</returns>
    public static X509Certificate2 RetrievePatientAppIdentityRecordX509Certificate(string patientAppIdentityRecord = null, bool refreshed = false)
    {
        try
        {
            var security = ServiceUtil.Get<ISecurity>();
            var record = patientAppIdentityRecord ?? security.RetrieveCertificate(refreshed
                ? SharedConstants.PIRRefresh_AliasPatientAppIdentityRecord
                : SharedConstants.AliasPatientAppIdentityRecord);

            if (string.IsNullOrEmpty(record))
            {
                Log.Debug(LogEnum.C1722, nameof(RetrievePatientAppIdentityRecordX509Certificate), refreshed);
                return null;
            }

            var identifier = Repository.Get<ICloudConfigDataDAO>()?.CloudConfigData?.PatientAppIdentityRecordIdentifier;
            var certificate = CredentialExtractor.ExtractCredential(identifier, record.Base64UrlSafeDecode().Utf8Decode(), false);
            var privateKey = security.GetPrivateKeyAsString(SharedConstants.AliasPatientAppIdentityRecord);

            if (certificate == null || string.IsNullOrEmpty(privateKey))
            {
                Log.Error(LogEnum.C1723, nameof(RetrievePatientAppIdentityRecordX509Certificate), refreshed, certificate != null);
                return null;
            }

            var certificatePem = new string(PemEncoding.Write("CERTIFICATE", certificate));
            return security.CreateX509CertificateFromPem(certificatePem.Utf8Encode().Base64UrlSafeEncode(), privateKey);
        }
        catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is CryptographicException)
        {
            Log.Exception("Failed to retrieve the patient app identity record certificate", ex);
            return null;
        }
    }

    /// <summary>
    /// Whether a credential expiring at <paramref name="notAfter"/> is within <paramref name="days"/> days of its
    /// expiry, or past it. A local time (as X509Certificate2.NotAfter gives) is compared with the local clock, any
    /// other with UTC.
    /// </summary>
    public static bool IsWithinExpirationThreshold(DateTime notAfter, int days)
    {
        return Now(notAfter) >= notAfter.AddDays(-days);
    }

    /// <summary>
    /// Whether a credential expiring at <paramref name="notAfter"/> has expired.
    /// </summary>
    public static bool IsExpired(DateTime notAfter)
    {
        return Now(notAfter) > notAfter;
    }

    private static DateTime Now(DateTime reference)
    {
        return reference.Kind == DateTimeKind.Local ? DateTime.Now : DateTime.UtcNow;
    }
}
