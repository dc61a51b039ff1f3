using Cytebex.Shared.IoTService.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cytebex.Shared.Messages
{
    /// <summary>
    /// This is the content of envelope to be published
    /// </summary>
    public class IoTHubMessage
    {
        /// <summary>
        /// Gets or sets contains base/type for the actual payload that is to be published to IoT-hub
        /// </summary>
        [JsonProperty(PropertyName = "content")]
        public IAppLifeEventType Content { get; set; }

        /// <summary>
        /// Gets or sets contains encoded string of payload(inside content) that is to be published to IoT-hub
        /// </summary>
        [JsonProperty(PropertyName = "encodedContent")]
        public string EncodedContent { get; set; }

        [JsonProperty(PropertyName = "signature")]
        public string Signature { get; set; }

        [JsonProperty(PropertyName = "cloudVerificationId")]
        public string CloudVerificationId { get; set; }

        /// <summary>
        /// To override ToString()
        /// </summary>
        /// <returns>JSON string of the class</returns>
        public override string ToString()
        {
            // Keys come from the JsonProperty names, so the removals below only work while
            // "encodedContent" and "content" keep those names.
            var writeableClass = JObject.FromObject(this);
            //remove encodedContent as it's very huge part of string and contains same values as Content
            _ = writeableClass.Remove("encodedContent");
            //Remove actual payload from the content so that it won't be contained in JSON string(Security compliance definition)
            var content = (writeableClass.GetValue("content", StringComparison.InvariantCulture) as JObject);
            // If content is null or has no payload key, nothing is replaced; otherwise the payload
            // value becomes the string "replaced".
            content?.GetValue("payload", StringComparison.InvariantCulture)?.Replace("replaced");

            // The output is single-line JSON, and Signature and CloudVerificationId stay in it
            // unchanged.
            return writeableClass.ToString(Formatting.None, Array.Empty<JsonConverter>());
        }
    }
}
