using Cytebex.Core.Logging;
using Newtonsoft.Json;

namespace Cytebex.Shared.IoTService.Messages
{
    /// <summary>
    /// Sent after a specific numbered workflow has completed and the connection to the IMD has ceased.
    /// </summary>
    public class WorkflowStatus : AppLifeEvent
    {
        /// <summary>
        /// Logs only Type and AppTime, because no workflow field is set yet.
        /// </summary>
        public WorkflowStatus()
        {
            Log.Verify(LogEnum.C0771, args: new object[] { Type, AppTime });
        }

        /// <summary>
        /// Wire value of "type". Unlike ExternalHealthDataTransmission, RecordId here has a setter
        /// and no default, so it stays null unless the caller assigns it. Unset BLE times are
        /// written as null.
        /// </summary>
        public override string Type => "workflowStatus";

        /// <summary>
        /// Start time of the workflow.
        /// </summary>
        [JsonProperty(PropertyName = "startBLETime")]
        public long? StartBleTime { get; set; }
        
        /// <summary>
        /// End time of the workflow.
        /// </summary>
        [JsonProperty(PropertyName = "endBLETime")]
        public long? EndBleTime { get; set; }

        /// <summary>
        /// The id of the specific workflow.
        /// </summary>
        [JsonProperty(PropertyName = "workflowId")]
        public int WorkflowId { get; set; }

        /// <summary>
        /// Indicates the content version number for this particular publish.
        /// </summary>
        [JsonProperty(PropertyName = "contentVersion")]
        public int ContentVersion { get; set; }

        /// <summary>
        /// The version of the DIM used for this workflow. This may appear to be null in columnar testing
        /// because we do not use version information to publish the lib to the device. In reality,
        /// these fields are expected to be populated appropriately in production runs.
        /// </summary>
        [JsonProperty(PropertyName = "dimVersion")]
        public string DimVersion { get; set; }

        /// <summary>
        /// The version of the IMD firmware. Please see DIM version
        /// for important information. 
        /// </summary>
        [JsonProperty(PropertyName = "firmwareVersion")]
        public string FirmwareVersion { get; set; }

        /// <summary>
        /// The Id of a given run of a workflow.
        /// </summary>
        [JsonProperty(PropertyName = "recordId")]
        public string RecordId { get; set; }

        /// <summary>
        /// The version name of the App.
        /// </summary>
        [JsonProperty(PropertyName = "appVersion")]
        public string AppVersion { get; set; }

        /// <summary>
        /// The number of bytes received in the packet.
        /// </summary>
        [JsonProperty(PropertyName = "numBytesReceived")]
        public int NumBytesReceived { get; set; }
        
        /// <summary>
        /// The non-secure portion of the ADV Byte.
        /// </summary>
        [JsonProperty(PropertyName = "nonSecureAdvByte")]
        public string NonSecureAdvByte { get; set; }
        
        /// <summary>
        /// The secure portion of the ADV Byte.
        /// </summary>
        [JsonProperty(PropertyName = "secureAdvByte")]
        public string SecureAdvByte { get; set; }

        /// <summary>
        /// The Script ID used for this run.
        /// </summary>
        [JsonProperty(PropertyName = "scriptID")]
        public string ScriptId { get; set; }
        
        /// <summary>
        /// The response code of the DIM.
        /// </summary>
        [JsonProperty(PropertyName = "dimResponse")]
        public string DimResponse { get; set; }

        /// <summary>
        /// The result of the DIM as an enum.
        /// Go to <see cref="DimResultEnum"/> for all enum values.
        /// The key is the result of the run.
        ///
        /// If the value is greater than zero
        /// the ResultDescription is the next 
        /// dimension key 'primaryError'
        ///
        /// otherwise see:
        ///   HEALTH_DATA_TRANSMISSION_FAILED
        ///   PATIENT_MONITORING_PREPARATION_FAILED
        ///   CLEARED
        /// </summary>
        [JsonProperty(PropertyName = "dimResult")]
        public string DimResult { get; set; }


        /// <summary>
        /// Indicates success or failure of the processing of the message.
        /// </summary>
        [JsonProperty(PropertyName = "result")]
        public int Result { get; set; }

        /// <summary>
        /// A human-readable description of the Result enum.
        /// </summary>
        [JsonProperty(PropertyName = "resultDescription")]
        public string ResultDescription { get; set; }
        
        /// <summary>
        /// Serialized under the all-lowercase key "primarykey". Changing the casing changes the
        /// wire key.
        /// </summary>
        [JsonProperty(PropertyName = "primarykey")]
        public string Primarykey { get; set; }
    }
}
