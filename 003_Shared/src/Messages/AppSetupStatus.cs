using Cytebex.Core.Logging;
using Cytebex.Platform;
using Newtonsoft.Json;

namespace Cytebex.Shared.IoTService.Messages
{
    /// <summary>
    /// Sent after a successful application install. 
    /// </summary>
    public class AppSetupStatus : AppLifeEvent
    {
        public AppSetupStatus()
        {
            // AppTime is already set by its initializer here, and Type is a constant, so both can
            // be logged before any other property is assigned.
            Log.Verify(LogEnum.C0771, args: new object[] { Type, AppTime });
        }

        /// <summary>
        /// Wire value of "type". Receivers tell events apart by this string, so changing it changes
        /// the message.
        /// </summary>
        public override string Type => "appSetupStatus";

        /// <summary>
        /// Provides visibility into all version for all apps
        /// that are installed, but specific to the CommProxy.
        /// </summary>
        [JsonProperty(PropertyName = "appVersion")]
        public string AppVersion { get; set; }


        /// <summary>
        /// Provides a success or failure indication.
        /// </summary>
        [JsonProperty(PropertyName = "result")]
        public int Result { get; set; }

        /// <summary>
        /// Provides a detailed description in the event of a failure.
        /// </summary>
        [JsonProperty(PropertyName = "resultDescription")]
        public string ResultDescription { get; set; }
    }
}
