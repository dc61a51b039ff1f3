using Newtonsoft.Json;

namespace Cytebex.Shared.MerlinDotNet.Json
{
    /// <summary>Payload for establishing attributes of the LogUpload service request. Every portion of this payload is signed
    /// and encrypted so the whole JSON-formatted payload itself is also serialized</summary>
    public class LogUploadUserDeviceInfoHeaderPayload
    {
        /// <summary>
        /// No default is set here, unlike SessionRecordPayload.AppTime, so the caller must fill it
        /// in.
        /// </summary>
        [JsonProperty(PropertyName = "appTime")]
        public long AppTime { get; set; }

        [JsonProperty(PropertyName = "azureId")]
        public string AzureId { get; set; }

        /// <summary>
        /// A string here, while the other payloads use long. It is therefore written as a JSON
        /// string.
        /// </summary>
        [JsonProperty(PropertyName = "userRecordId")]
        public string UserRecordId { get; set; }

        [JsonProperty(PropertyName = "fileName")]
        public string FileName { get; set; }

        [JsonProperty(PropertyName = "appModel")]
        public string AppModel { get; set; }

        [JsonProperty(PropertyName = "appVersion")]
        public string AppVersion { get; set; }

        [JsonProperty(PropertyName = "proxyVersion")]
        public string ProxyVersion { get; set; }

        [JsonProperty(PropertyName = "osName")]
        public string OSName { get; set; }

        [JsonProperty(PropertyName = "osVersion")]
        public string OSVersion { get; set; }

        [JsonProperty(PropertyName = "connectivity")]
        public string Connectivity { get; set; }

        /// <summary>patient app identifier field</summary>
        [JsonProperty(PropertyName = "patientAppId")]
        public string PatientAppId { get; set; }

        /// <summary>Service key that encrypts payload's AES key</summary>
        /// <remarks>Base64 encoded wrapped AES key from SessionRecord</remarks>
        [JsonProperty(PropertyName = "wrappedAESKey")]
        public string WrappedAESKey { get; set; }

        /// <summary>Random seed that salts payload's hash</summary>
        [JsonProperty(PropertyName = "randomSeed")]
        public string RandomSeed { get; set; }

        /// <summary>Hash value of payload (non-base64-encoded AES-encrypted json payload)</summary>
        [JsonProperty(PropertyName = "payloadHashValue")]
        public string PayloadHashValue { get; set; }

        /// <summary>Public key of payload signer.</summary>
        [JsonProperty(PropertyName = "patientAppPublicKey")]
        public string PatientAppPublicKey { get; set; }

        /// <summary>
        /// None of these fields are checked here. Null values are written as JSON null unless the
        /// serializer settings say otherwise.
        /// </summary>
        [JsonProperty(PropertyName = "deviceSerialNumber")]
        public string DeviceSerialNumber { get; set; }

        [JsonProperty(PropertyName = "deviceModelNumber")]
        public string DeviceModelNumber { get; set; }

    }
}
