using Newtonsoft.Json;

namespace Cytebex.Shared.MerlinDotNet.Data
{
    /// <summary>Payload for establishing attributes of the trust service request. Every portion of this payload is signed
    /// and encrypted so the whole JSON-formatted payload itself is also serialized</summary>
    public class HeaderPayload
    {
        /// <summary>
        /// Each PropertyName is the JSON field name, so these strings must match what the receiver
        /// expects.
        /// </summary>
        [JsonProperty(PropertyName = "appVersion")]
        public string AppVersion { get; set; }

        [JsonProperty(PropertyName = "appModelNumber")]
        public string AppModelNumber { get; set; }

        [JsonProperty(PropertyName = "manufacturer")]
        public string Manufacturer { get; set; }

        [JsonProperty(PropertyName = "osName")]
        public string OSName { get; set; }

        /// <summary>
        /// The wire name is "registrationCode" while the property is RegId; renaming the property
        /// leaves the JSON unchanged, but changing PropertyName changes what is sent.
        /// </summary>
        [JsonProperty(PropertyName = "registrationCode")]
        public string RegId { get; set; }

        [JsonProperty(PropertyName = "locale")]
        public string Locale { get; set; }

        [JsonProperty(PropertyName = "publicToken")]
        public string PublicToken { get; set; }

        [JsonProperty(PropertyName = "publicKey")]
        public string PublicKey { get; set; }

        [JsonProperty(PropertyName = "azureId")]
        public string AzureId { get; set; }
    }
}
