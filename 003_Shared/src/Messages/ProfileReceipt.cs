using Cytebex.Core.Logging;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Cytebex.Shared.IoTService.Messages
{
    /// <summary>
    /// One entry per workflow in a ProfileReceipt. Result and ContentVersion default to 0 when not
    /// set.
    /// </summary>
    public class ProfileSyncResult
    {
        /// <summary>
        /// The id of the specific workflow.
        /// </summary>
        [JsonProperty(PropertyName = "workflowId")]
        public int WorkflowId { get; set; }

        /// <summary>
        /// The version of the sync.
        /// </summary>
        [JsonProperty(PropertyName = "contentVersion")]
        public int ContentVersion { get; set; }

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

    /// <summary>
    /// Reports the outcome of one profile sync, one result per workflow.
    /// </summary>
    public class ProfileReceipt : AppLifeEvent
    {
        /// <summary>
        /// Logs only Type and AppTime, before CloudVerificationId or Results are set.
        /// </summary>
        public ProfileReceipt()
        {
            Log.Verify(LogEnum.C0771, args: new object[] { Type, AppTime });
        }

        public override string Type => "profileReceipt";

        /// <summary>
        /// The cloud verification ID of the content bundle. This should be unique for each
        /// cloud message received.
        /// </summary>
        [JsonProperty(PropertyName = "cloudVerificationId")]
        public string CloudVerificationId { get; set; }

        /// <summary>
        /// A null list is written as null. Each entry carries its own result code and description.
        /// </summary>
        [JsonProperty(PropertyName = "results")]
        public List<ProfileSyncResult> Results { get; set; }
    }
}
