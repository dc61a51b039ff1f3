/*
 * Holds the device's push notification token and whether that token has been registered,
 * serialized to JSON under camel-case property names.
 */
using Cytebex.Core.Extensions;
using Cytebex.Shared.PushNotificationService.Data;
using Newtonsoft.Json;

namespace Cytebex.Shared.PushNotificationService.Data
{
    public class PushNotificationData : IPushNotificationData
    {
        /// <summary>
        /// Cleared whenever OnTokenRefresh stores a different token. Set only after a registration
        /// attempt succeeds for the token that is still stored.
        /// </summary>
        [JsonProperty(PropertyName = "pushNotificationTokenRegistered")]
        public bool PushNotificationTokenRegistered { get; set; }

        [JsonProperty(PropertyName = "pushNotificationToken")]
        public string PushNotificationToken { get; set; }

        public override string ToString()
        {
            // The result is the runtime type name, then "=", then whatever the PropertyList
            // extension returns for this object.
            return $"{GetType()}={this.PropertyList()}";
        }        
    }
}
