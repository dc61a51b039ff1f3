using Cytebex.Core.Logging;
using Newtonsoft.Json;

namespace Cytebex.Shared.IoTService.Messages
{
    /// <summary>
    /// Notifies asynchronously about content changes in the app
    /// (down to Kevlar as well as up to the cloud).
    /// </summary>
    public class ContentUpdateReceipt : AppLifeEvent
    {
        /// <summary>
        /// Logs the creation time, not a deserialized AppTime, because setters run only after this
        /// body.
        /// </summary>
        public ContentUpdateReceipt()
        {
            Log.Verify(LogEnum.C0771, args: new object[] { Type, AppTime });
        }

        /// <summary>
        /// Wire value of "type". It must stay distinct from every other AppLifeEvent subclass.
        /// </summary>
        public override string Type => "contentUpdateReceipt";

        /// <summary>
        /// The cloud verification ID of the content bundle.
        /// </summary>
        [JsonProperty(PropertyName = "cloudVerificationId")]
        public string CloudVerificationId { get; set; }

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
