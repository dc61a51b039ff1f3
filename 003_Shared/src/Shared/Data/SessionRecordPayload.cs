/*
 * JSON body for uploading one session record. It carries identifiers, a file name, a label, key
 * and hash material, an identity record and the payload string. IsValid checks only that the
 * string fields needed for an upload are present.
 */
using System;
using Newtonsoft.Json;

namespace Cytebex.Shared.SessionRecordService.Data
{
    public class SessionRecordPayload
    {
        [JsonProperty(PropertyName = "type")]
        public string Type => "sessionRecordPayload";

        [JsonProperty(PropertyName = "appTime")]
        public long AppTime { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        [JsonProperty(PropertyName = "azureId")]
        public string AzureId { get; set; }

        [JsonProperty(PropertyName = "userRecordId")]
        public long UserRecordId { get; set; }

        [JsonProperty(PropertyName = "fileName")]
        public string FileName { get; set; }

        [JsonProperty(PropertyName = "workflowId")]
        public int WorkflowId { get; set; }

        [JsonProperty(PropertyName = "payloadLabel")]
        public string PayloadLabel { get; set; }

        [JsonProperty(PropertyName = "recordId")]
        public string RecordId { get; set; }

        [JsonProperty(PropertyName = "transmissionKey")]
        public string TransmissionKey { get; set; }

        [JsonProperty(PropertyName = "randomSeed")]
        public string RandomSeed { get; set; }

        [JsonProperty(PropertyName = "payloadHashValue")]
        public string PayloadHashValue { get; set; }

        [JsonProperty(PropertyName = "patientAppIdentityRecord")]
        public string PatientAppIdentityRecord { get; set; }

        [JsonProperty(PropertyName = "payload")]
        public string Payload { get; set; }

        public override string ToString()
        {
            // Serializes every JSON property, including Type, Payload and key material, into one
            // string.
            return JsonConvert.SerializeObject(this);
        }

	    /// <summary>Checks whether contained record is valid i.e. all fields are set</summary>
	    /// <remarks>Does not check Payload length or decryption happen properly</remarks>
	    /// <returns>true if this is a valid object</returns>
	    public bool IsValid()
	    {
	        // Eight strings must be non-null and non-empty. AzureId, UserRecordId, WorkflowId and
	        // AppTime are not checked. For example, RecordId "" or PatientAppIdentityRecord null
	        // makes it return false.
	        if (string.IsNullOrEmpty(FileName) || string.IsNullOrEmpty(PayloadLabel) || string.IsNullOrEmpty(RecordId) ||
	            string.IsNullOrEmpty(TransmissionKey) || string.IsNullOrEmpty(RandomSeed) || string.IsNullOrEmpty(PayloadHashValue) ||
	            string.IsNullOrEmpty(PatientAppIdentityRecord) || string.IsNullOrEmpty(Payload))
	        {
	            return false;
	        }
	        return true;
	    }
    }
}
