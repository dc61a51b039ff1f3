using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cytebex.Shared.Utilities;

/// <summary>
/// Takes the credential out of a credential record issued by Merlin.net: the patient-app identity record
/// (patientAppIdentityRecord, the app's client certificate) or the IMD credential (patientAppImdCredential, the
/// bond credential for the implant).
/// </summary>
/// <remarks>
/// Record format. Merlin.net sends a record as base64url (no padding) of the UTF-8 of one JSON object:
/// <code>{"identifier":"...","credential":"..."}</code>
/// identifier: the identifier of the patient's record of that kind, which the app receives at activation and keeps
/// as CloudConfigData.PatientAppIdentityRecordIdentifier or CloudConfigData.BondCredentialIdentifier;
/// credential: for an identity record, the X.509 certificate in PEM that Merlin.net's CA issued for the app's key
/// "AliasPatientAppIdentityRecord" (subject CN = azureId); for a bond credential, base64 of the credential bytes.
/// The app keeps an identity record as it came (the base64url text) with ISecurity.SaveCertificate under
/// "AliasPatientAppIdentityRecord", or "PIRRefresh_AliasPatientAppIdentityRecord" until the refreshed one is provisioned.
/// </remarks>
public static class CredentialExtractor
{
    /// <summary>
    /// Checks a decoded record and returns its credential.
    /// </summary>
    /// <param name="identifier">The identifier the record must carry.</param>
    /// <param name="decodedRecord">The record's JSON (the base64url already decoded).</param>
    /// <param name="bondCredential">True for a bond credential, false for an identity record.</param>
    /// <returns>The bond credential's bytes, or the DER of the identity record's certificate; null if the record is
    /// invalid: unreadable, of another identifier, or without a credential of its kind.</returns>
    public static byte[] ExtractCredential(string identifier, string decodedRecord, bool bondCredential)
    {
        if (string.IsNullOrEmpty(identifier) || string.IsNullOrEmpty(decodedRecord))
        {
            Log.Error(LogEnum.C1720, nameof(ExtractCredential), identifier, bondCredential);
            return null;
        }

        try
        {
            var record = JObject.Parse(decodedRecord);
            var recordIdentifier = (string)record["identifier"];
            var credential = (string)record["credential"];

            if (!string.Equals(identifier, recordIdentifier, StringComparison.Ordinal) || string.IsNullOrEmpty(credential))
            {
                Log.Error(LogEnum.C1721, nameof(ExtractCredential), identifier, recordIdentifier, bondCredential);
                return null;
            }

            if (bondCredential)
            {
                var bytes = credential.Base64Decode();
                return bytes.Length > 0 ? bytes : null;
            }

            using var certificate = X509Certificate2.CreateFromPem(credential);
            return certificate.RawData;
        }
        catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is ArgumentException || ex is CryptographicException)
        {
            Log.Exception("Invalid credential record", ex);
            return null;
        }
    }
}
