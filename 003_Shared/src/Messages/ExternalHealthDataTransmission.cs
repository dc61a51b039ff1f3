using Cytebex.Core.Logging;
using Newtonsoft.Json;
using System;

namespace Cytebex.Shared.IoTService.Messages
{
    /// <summary>
    /// Sent any time non-Cytebex health data is sent from the app.
    /// </summary>
    public class ExternalHealthDataTransmission : AppLifeEvent
    {
        /// <summary>
        /// Unique ID to identify this ALE.
        /// </summary>
        [JsonProperty(PropertyName = "recordId")]
        public string RecordId { get; } = Guid.NewGuid().ToString();

        /// <summary>
        /// RecordId is a plain GUID without the jurisdiction suffix that PatientAppALEId carries.
        /// It has no setter, so each instance keeps the one made at construction.
        /// </summary>
        public ExternalHealthDataTransmission()
        {
            Log.Verify(LogEnum.C0771, args: new object[] { Type, AppTime });
        }

        /// <summary>
        /// The wire value is shorter than the class name. Match on this string, not on the type
        /// name.
        /// </summary>
        public override string Type => "externalHealthData";

        /// <summary>
        /// Header block in JSON format.
        /// </summary>
        [JsonProperty(PropertyName = "patientAppIdentityRecord")]
        public string PatientAppIdentityRecord { get; set; }

        /// <summary>
        /// Encrypted binary blob.
        /// </summary>
        [JsonProperty(PropertyName = "payload")]
        public string Payload { get; set; }

        /// <summary>
        /// Base64 encoded SHA256 hash of the content in the Payload field.
        /// </summary>
        [JsonProperty(PropertyName = "payloadHashValue")]
        public string PayloadHashValue { get; set; }

        /// <summary>
        /// Content known by the secure network, this allows partners to give us
        /// a plain text label so that we can safely log this data to see what kind
        /// of data is being uploaded, without divulging the protected health
        /// information.
        /// </summary>
        [JsonProperty(PropertyName = "uploadPayloadLabel")]
        public string UploadPayloadLabel { get; set; }
        
        /// <summary>
        /// Base64 encoded seed used as part of the transmission key creation process,
        /// useful for those partners who need to reproduce the transmission key offline.
        /// </summary>
        [JsonProperty(PropertyName = "randomSeed")]
        public string RandomSeed { get; set; }

        /// <summary>
        /// The result of attempting a given workflow (with whatever cached content version
        /// is currently in place on the app).
        /// </summary>
        [JsonProperty(PropertyName = "result")]
        public int Result { get; set; }

        /// <summary>
        /// A human-readable description of the Result enum.
        /// </summary>
        [JsonProperty(PropertyName = "resultDescription")]
        public string ResultDescription { get; set; }

        /// <summary>
        /// Base64 encoded AES key used to encrypt and decrypt data for a given partner over a likely-small, limited window of time.
        /// </summary>
        [JsonProperty(PropertyName = "transmissionKey")]
        public string TransmissionKey { get; set; }

        /// <summary>
        /// The ID of the workflow is unlikely to be sent in here, because we'd be emitting an ExternalHealthDataTransmission ALE.
        /// </summary>
        [JsonProperty(PropertyName = "workflowId")]
        public int WorkflowId { get; set; }
    }
}
