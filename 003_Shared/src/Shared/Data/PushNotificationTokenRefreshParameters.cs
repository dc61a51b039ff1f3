/*
 * Request fields for refreshing the push notification token.
 * PushNotificationService.GetPNTokenRefreshParameters fills them, and the result is
 * JSON-serialized and then UTF-8 and Base64 encoded.
 */
using Newtonsoft.Json;

namespace Cytebex.Shared.PushNotificationService.Data
{
    public class PushNotificationTokenRefreshParameters
    {
        [JsonProperty(PropertyName = "azureId")]
        public string AzureId { get; set; }

        /// <summary>
        /// Unix time in milliseconds, taken when the parameters are built.
        /// </summary>
        [JsonProperty(PropertyName = "appTime")]
        public long AppTime { get; set; }

        [JsonProperty(PropertyName = "userRecordId")]
        public long UserRecordId { get; set; }

        [JsonProperty(PropertyName = "pushNotificationDeviceToken")]
        public string PushNotificationDeviceToken { get; set; }

        [JsonProperty(PropertyName = "osName")]
        public string OsName { get; set; }

        [JsonProperty(PropertyName = "notificationHubName")]
        public string NotificationHubName { get; set; }
    }
}
