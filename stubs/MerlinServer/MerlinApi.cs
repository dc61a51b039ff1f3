// Stand-in for the Merlin.net API, the CDN and the content server: the Merlin.net calls of the app (global
// configuration, patient validation, activation code, certificate refresh, push token, session records, logs).
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.Merlin;

/// <remarks>
/// A credential record (patientAppIdentityRecord, patientAppImdCredential) is base64url (no padding) of the UTF-8 of
/// {"identifier": the patient's record identifier, "credential": the certificate PEM, or base64 of the bond credential}.
/// A signed body is {signature, encodedContent}: encodedContent base64 of UTF-8 JSON, signature base64 SHA256withECDSA
/// (DER) over the UTF-8 of encodedContent, by the key of the app's identity certificate.
/// </remarks>
internal sealed class MerlinApi(MerlinServer server)
{
    /// <summary>POST /{region}/azuredata/connect/{serial}: the phone data plus deviceType → {appConfig, azureConfig}.</summary>
    public Reply Connect(string region, string serial, JObject phoneData)
    {
        var patient = Find(p => p.SerialNumber.Equals(serial, StringComparison.OrdinalIgnoreCase));
        if ((string)phoneData["deviceType"] != "ICM")
        {
            throw ApiError.BadRequest();
        }

        var merlinUrl = server.BaseUrl + "/merlin";
        var environment = new JObject
        {
            ["name"] = "standin",
            ["url"] = merlinUrl,
            ["pinning"] = server.TlsPin,
            ["publicToken"] = server.PublicToken,
            ["validate"] = "/validate",
            ["activationCode"] = "/activationCode",
            ["secureUrl"] = merlinUrl + "/secure",
            ["secureUrlPinning"] = server.TlsPin,
            ["fileUpload"] = "/fileUpload",
            ["postBondingLogUpload"] = "/logs/postbonding",
            ["certificateRefresh"] = "/certificateRefresh",
            ["certificateRefreshToken"] = server.CertificateRefreshToken,
            ["pushNotificationTokenRefresh"] = "/pushNotificationToken"
        };
        var appConfig = new JObject
        {
            ["azureId"] = patient.AzureId,
            ["minAvailableStorage"] = 100,
            ["maxQueueDepth"] = 50,
            ["complianceFreq"] = 6,
            ["pairingTimeout"] = 120,
            ["activationCodeLength"] = 6,
            ["environment"] = environment,
            ["connectivityCheckConfig"] = new JObject { ["connectivityCheckURI"] = server.BaseUrl + "/ping" },
            ["jurisdiction"] = (string)phoneData["jurisdiction"] ?? region.ToUpperInvariant(),
            ["serverRegion"] = region.ToUpperInvariant()
        };
        var azureConfig = new JObject
        {
            ["iotHubConfig"] = new JObject { ["iotHubResponseTimeout"] = 30, ["IoTHubAlwaysConnected"] = true },
            ["notificationHubConfig"] = new JObject { ["notificationHubName"] = "cytebex-standin" },
            ["logsConfig"] = new JObject
            {
                ["maxLogStorageInMB"] = 20, ["maxLogFileUploadSizeInMB"] = 5, ["logUploadBlankingPeriod"] = 60,
                ["pushNotificationTrigger"] = true, ["validateTrigger"] = true, ["pairingTrigger"] = true,
                ["bondLostTrigger"] = true, ["profileExecutionTrigger"] = true
            },
            ["certificateRefreshConfig"] = new JObject
            {
                ["certificateRefreshBlankingPeriod"] = 15, ["refreshPIRThreshold"] = 90, ["refreshRelationshipThreshold"] = 90
            },
            ["inAppUpdateConfig"] = new JObject { ["inAppUpdateBlankingPeriod"] = 1440 }
        };
        return Reply.Json(new JObject { ["appConfig"] = appConfig, ["azureConfig"] = azureConfig });
    }

    /// <summary>
    /// POST /merlin/validate {deviceSerialNumber, dateOfBirth, pkiSignatureId, platformId, publicKey}: registers the
    /// app's EC public key and, for a certificate request in pkiSignatureId, issues the app's identity record.
    /// </summary>
    public Reply Validate(JObject body)
    {
        var serial = (string)body["deviceSerialNumber"] ?? "";
        if (!DateTime.TryParseExact((string)body["dateOfBirth"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateOfBirth))
        {
            throw ApiError.BadRequest();
        }

        var patient = Find(p => p.SerialNumber.Equals(serial, StringComparison.OrdinalIgnoreCase));
        if (patient.DateOfBirth != dateOfBirth)
        {
            throw ApiError.Unauthorized();
        }

        var publicKey = (string)body["publicKey"];
        if (ServerKeys.AppPublicKey(publicKey) == null)
        {
            throw ApiError.BadRequest();
        }

        string record = null;
        var request = (string)body["pkiSignatureId"];
        if (!string.IsNullOrEmpty(request))
        {
            record = IssueIdentityRecord(patient, request);
        }

        lock (server.Lock)
        {
            patient.AppPublicKey = publicKey;
        }

        return Reply.Json(ActivationResponse(patient, new JObject
        {
            ["status"] = "validated",
            ["azureId"] = patient.AzureId,
            ["patientAppIdentityRecord"] = record,
            ["patientAppIdentityRecordIdentifier"] = patient.PatientAppIdentityRecordIdentifier,
            ["bondCredentialIdentifier"] = patient.BondCredentialIdentifier,
            ["merlinAuthPublicKey"] = server.ServerCertificatePem
        }));
    }

    /// <summary>POST /merlin/activationCode {contactType: "email" or "phone", userRecordId}: answers that a code was sent to the contact.</summary>
    public Reply RequestActivationCode(JObject body)
    {
        if (!long.TryParse((string)body["userRecordId"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var userRecordId))
        {
            throw ApiError.BadRequest();
        }

        var patient = Find(p => p.UserRecordId == userRecordId);
        var contactType = ((string)body["contactType"])?.ToLowerInvariant();
        var contact = contactType switch { "email" => patient.Email, "phone" or "sms" => patient.PhoneNumber, _ => null };
        if (string.IsNullOrEmpty(contact))
        {
            throw ApiError.BadRequest();
        }

        return Reply.Json(ActivationResponse(patient, new JObject { ["status"] = "activationCodeSent" }));
    }

    /// <summary>
    /// POST /merlin/certificateRefresh {signature, encodedContent}: "patientAppIdentityRenew" signs the request in
    /// publicKey → {patientAppIdentityRecord}; "relationshipKeyRenew" makes a bond credential → {patientAppImdCredential}.
    /// </summary>
    public Reply RefreshCertificate(JObject body)
    {
        var (patient, content) = SignedContent(body);
        switch ((string)content["type"])
        {
            case "patientAppIdentityRenew":
                return Reply.Json(new { patientAppIdentityRecord = IssueIdentityRecord(patient, (string)content["publicKey"]) });
            case "relationshipKeyRenew":
                var credential = RandomNumberGenerator.GetBytes(32);
                return Reply.Json(new { patientAppImdCredential = Record(patient.BondCredentialIdentifier, Convert.ToBase64String(credential)) });
            default:
                throw ApiError.BadRequest();
        }
    }

    /// <summary>POST /merlin/pushNotificationToken {signature, encodedContent}: keeps the token in the patient record.</summary>
    public Reply RefreshPushNotificationToken(JObject body)
    {
        var (patient, content) = SignedContent(body);
        var token = (string)content["pushNotificationDeviceToken"];
        if (string.IsNullOrEmpty(token))
        {
            throw ApiError.BadRequest();
        }

        lock (server.Lock)
        {
            patient.PushNotificationToken = token;
        }

        return Reply.Text("registered");
    }

    /// <summary>
    /// POST /merlin/secure/fileUpload?fileName={azureId}_... with the session record wrapper {content, encodedContent,
    /// signature, recordId}: checks the client certificate if one came, the signature by the app's registered key,
    /// opens the transmission key and hash (EcEncrypt) and the payload (AES-GCM), and keeps the record.
    /// </summary>
    public Reply UploadSessionRecord(string fileName, JObject wrapper, X509Certificate2 client)
    {
        var encodedContent = (string)wrapper["encodedContent"];
        var payload = Decode(encodedContent);
        if ((string)payload["type"] != "sessionRecordPayload" || (string)wrapper["recordId"] != (string)payload["recordId"])
        {
            throw ApiError.BadRequest();
        }

        var patient = Find(p => p.AzureId == (string)payload["azureId"]);
        if (client != null && (!server.Keys.IsIssued(client) || client.GetNameInfo(X509NameType.SimpleName, false) != patient.AzureId))
        {
            throw ApiError.Unauthorized();
        }

        if (string.IsNullOrEmpty(fileName) || !fileName.StartsWith(patient.AzureId + "_", StringComparison.Ordinal))
        {
            throw ApiError.BadRequest();
        }

        var appKey = ServerKeys.AppPublicKey(patient.AppPublicKey) ?? throw ApiError.NotRegistered();
        using (var verifier = ECDsa.Create(appKey))
        {
            if (!ServerKeys.Verify(verifier, encodedContent, (string)wrapper["signature"]))
            {
                throw ApiError.Unauthorized();
            }
        }

        byte[] content;
        try
        {
            var keys = server.Keys.EcDecrypt(appKey, Bytes(payload["randomSeed"]), Bytes(payload["transmissionKey"]), Bytes(payload["payloadHashValue"]));
            var encryptedPayload = Bytes(payload["payload"]);
            if (!SHA256.HashData(encryptedPayload).SequenceEqual(keys[1]))
            {
                throw ApiError.BadRequest();
            }

            content = ServerKeys.AesGcmDecrypt(keys[0], encryptedPayload);
        }
        catch (Exception ex) when (ex is CryptographicException || ex is FormatException || ex is ArgumentException)
        {
            throw ApiError.BadRequest();
        }

        var kept = new KeptSessionRecord((string)payload["azureId"], (string)payload["recordId"], content);
        lock (server.Lock)
        {
            server.KeptSessionRecords.RemoveAll(r => r.RecordId == kept.RecordId);
            server.KeptSessionRecords.Add(kept);
        }

        return Reply.Json(new { recordId = kept.RecordId });
    }

    /// <summary>Keeps an uploaded log zip with its user device info header (base64 of JSON; kept decoded).</summary>
    public Reply KeepLog(string kind, string fileName, string userDeviceInfo, byte[] zip)
    {
        if (string.IsNullOrEmpty(fileName) || zip.Length == 0)
        {
            throw ApiError.BadRequest();
        }

        try
        {
            using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
            _ = archive.Entries.Count;
        }
        catch (InvalidDataException)
        {
            throw ApiError.BadRequest();
        }

        var info = string.IsNullOrEmpty(userDeviceInfo) ? null : TryDecodeBase64(userDeviceInfo) ?? userDeviceInfo;
        lock (server.Lock)
        {
            server.KeptLogs.Add(new KeptLog(kind, fileName, info, zip));
        }

        return Reply.Json(new { fileName });
    }

    private JObject ActivationResponse(PatientRecord patient, JObject validationResponse)
    {
        return new JObject
        {
            ["userRecordId"] = patient.UserRecordId,
            ["userContacts"] = new JObject { ["email"] = Mask(patient.Email, '@'), ["phoneNumber"] = Mask(patient.PhoneNumber, null) },
            ["validationResponse"] = validationResponse
        };
    }

    private string IssueIdentityRecord(PatientRecord patient, string certificateRequest)
    {
        using var certificate = server.Keys.Issue(certificateRequest ?? "", patient.AzureId, server.CertificateValidityDays)
                                ?? throw ApiError.BadRequest();
        var pem = certificate.ExportCertificatePem();
        lock (server.Lock)
        {
            patient.PirCertificatePem = pem;
        }

        return Record(patient.PatientAppIdentityRecordIdentifier, pem);
    }

    /// <summary>Decodes a signed body and checks its signature by the key of the patient's identity certificate.</summary>
    private (PatientRecord, JObject) SignedContent(JObject body)
    {
        var encodedContent = (string)body["encodedContent"];
        var content = Decode(encodedContent);
        var patient = Find(p => p.AzureId == (string)content["azureId"]);
        var serial = (string)content["deviceSerialNumber"];
        if ((long?)content["userRecordId"] != patient.UserRecordId
            || (!string.IsNullOrEmpty(serial) && !serial.Equals(patient.SerialNumber, StringComparison.OrdinalIgnoreCase)))
        {
            throw ApiError.BadRequest();
        }

        if (patient.PirCertificatePem == null)
        {
            throw ApiError.NotRegistered();
        }

        using var certificate = X509Certificate2.CreateFromPem(patient.PirCertificatePem);
        using var key = certificate.GetECDsaPublicKey();
        if (!ServerKeys.Verify(key, encodedContent, (string)body["signature"]))
        {
            throw ApiError.Unauthorized();
        }

        return (patient, content);
    }

    /// <summary>The patient matching, or 404 App102; a withdrawn patient gives 500 App304.</summary>
    private PatientRecord Find(Func<PatientRecord, bool> match)
    {
        PatientRecord patient;
        lock (server.Lock)
        {
            patient = server.Patients.Values.FirstOrDefault(match) ?? throw ApiError.NotFound();
        }

        return patient.Enrolled ? patient : throw ApiError.NotRegistered();
    }

    private static string Record(string identifier, string credential)
    {
        var json = JsonConvert.SerializeObject(new { identifier, credential });
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static JObject Decode(string base64Json)
    {
        var json = TryDecodeBase64(base64Json);
        try
        {
            return json != null ? JObject.Parse(json) : throw ApiError.BadRequest();
        }
        catch (JsonException)
        {
            throw ApiError.BadRequest();
        }
    }

    private static string TryDecodeBase64(string text)
    {
        if (text == null)
        {
            return null;
        }

        try
        {
            var base64 = text.Replace('-', '+').Replace('_', '/');
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=')));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static byte[] Bytes(JToken token) => Convert.FromBase64String((string)token ?? "");

    private static string Mask(string contact, char? keep)
    {
        if (string.IsNullOrEmpty(contact))
        {
            return null;
        }

        var visible = keep != null && contact.IndexOf(keep.Value) > 0 ? contact.Substring(contact.IndexOf(keep.Value)) : contact[^2..];
        return contact[0] + new string('*', Math.Max(3, contact.Length - visible.Length - 1)) + visible;
    }
}
