using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cytebex.Shared.MerlinDotNetService.Data;

/// <summary>
/// What the validation of a patient (and the request of an activation code) establishes for the app: the patient's
/// Azure identity, the app's identity record issued for the certificate request it sent, the identifiers of its
/// credential records and the Merlin.net public key.
/// </summary>
public class ACValidationResponse
{
    /// <summary>
    /// "validated" after a patient validation, "activationCodeSent" after an activation code request.
    /// </summary>
    [JsonProperty(PropertyName = "status")]
    public string Status { get; set; }

    [JsonProperty(PropertyName = "azureId")]
    public string AzureId { get; set; }

    /// <summary>
    /// The patient-app identity record (base64url, see Cytebex.Shared.Utilities.CredentialExtractor) issued for the
    /// certificate request sent as pkiSignatureId; null when none was sent.
    /// </summary>
    [JsonProperty(PropertyName = "patientAppIdentityRecord")]
    public string PatientAppIdentityRecord { get; set; }

    [JsonProperty(PropertyName = "patientAppIdentityRecordIdentifier")]
    public string PatientAppIdentityRecordIdentifier { get; set; }

    [JsonProperty(PropertyName = "bondCredentialIdentifier")]
    public string BondCredentialIdentifier { get; set; }

    /// <summary>
    /// The Merlin.net public key certificate (PEM) the app stores as "AliasMerlinDotNetAuthPublicKey".
    /// </summary>
    [JsonProperty(PropertyName = "merlinAuthPublicKey")]
    public string MerlinAuthPublicKey { get; set; }

    public override string ToString() => JObject.FromObject(this).ToString(Formatting.None);
}
