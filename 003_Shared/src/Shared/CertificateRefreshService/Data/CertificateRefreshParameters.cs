using Newtonsoft.Json;

namespace Cytebex.Shared.CertificateRefreshService.Data
{
    /// <summary>
    /// A class to hold the body of an HTTP request to MerlinDotNet service.
    /// </summary>
    public class CertificateRefreshParameters
    {
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }

        [JsonProperty(PropertyName = "azureId")]
        public string AzureId { get; set; }

        [JsonProperty(PropertyName = "appTime")]
        public long AppTime { get; set; }

        [JsonProperty(PropertyName = "userRecordId")]
        public long UserRecordId { get; set; }

        /// <summary>
        /// The C# name differs from the JSON key "deviceSerialNumber".
        /// </summary>
        [JsonProperty(PropertyName = "deviceSerialNumber")]
        public string DeviceSerialNo { get; set; }
    }

    /// <summary>
    /// Data object for PIR refresh.
    /// </summary>
    class PatientAppIdentityRecordRefreshParameters : CertificateRefreshParameters
    {
        [JsonProperty(PropertyName = "publicKey")]
        public string PublicKey { get; set; }
    }
}
