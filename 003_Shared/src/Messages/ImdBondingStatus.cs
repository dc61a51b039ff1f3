using Cytebex.Core.Logging;
using Newtonsoft.Json;

namespace Cytebex.Shared.IoTService.Messages
{
    /// <summary>
    /// Send if an an IMD in the field will support bonding. IMDs not in the field
    /// will bond regardless and would not need this example. Functionality is
    /// currently under development. 
    /// </summary>
    public class ImdBondingStatus : AppLifeEvent
    {
        /// <summary>
        /// Logs before any property is assigned, so only Type and AppTime are known at this point.
        /// </summary>
        public ImdBondingStatus()
        {
            Log.Verify(LogEnum.C0771, args: new object[] { Type, AppTime });
        }

        /// <summary>
        /// The firmware version goes out under "fwVersion" here but "firmwareVersion" in
        /// WorkflowStatus, so a reader of both events has to map the two keys.
        /// </summary>
        public override string Type => "imdBondingStatus";

        /// <summary>
        /// The App version.
        /// </summary>
        [JsonProperty(PropertyName = "appVersion")]
        public string AppVersion { get; set; }

        /// <summary>
        /// The product name.
        /// </summary>
        [JsonProperty(PropertyName = "abbreviatedModelNumber")]
        public string AbbreviatedModelNumber { get; set; }

        /// <summary>
        /// The IMD public key.
        /// </summary>
        [JsonProperty(PropertyName = "signedIMDPublicKey")]
        public string SignedIMDPublicKey { get; set; }

        /// <summary>
        /// The DIM version.
        /// </summary>
        [JsonProperty(PropertyName = "dimVersion")]
        public string DimVersion { get; set; }

        /// <summary>
        /// The IMD firmware version.
        /// </summary>
        [JsonProperty(PropertyName = "fwVersion")]
        public string FirmwareVersion { get; set; }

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
    }
}
