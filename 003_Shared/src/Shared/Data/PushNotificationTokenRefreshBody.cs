/*
 * JSON body that pairs a signature with encoded content, under the names "signature" and
 * "encodedContent".
 */
using Newtonsoft.Json;

namespace Cytebex.Shared.PushNotificationService.Data
{
    public class PushNotificationTokenRefreshBody
    {
        [JsonProperty(PropertyName = "signature")]
        public string Signature { get; set; }

        [JsonProperty(PropertyName = "encodedContent")]
        public string EncodedContent { get; set; }
    }
}
