using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Platform.Configuration;
using Cytebex.Shared.Data;
using Newtonsoft.Json;
using System;

namespace Cytebex.Shared.IoTService.Messages
{
    /// <summary>
    /// Sent across various shared microobjects for further processing.
    /// </summary>
    public abstract class AppLifeEvent : IAppLifeEvent
    {
        /// <summary>
        /// Type is a JSON format which must be implemented by all subclasses
        /// to indicate the exact type of ALE the object is.
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public abstract string Type { get; }

        /// <summary>
        /// Azure ID.
        /// </summary>
        [JsonProperty(PropertyName = "azureId")]
        public string AzureId { get; set; }

        /// <summary>
        /// User record ID
        /// </summary>
        [JsonProperty(PropertyName = "userRecordId")]
        public long UserRecordId { get; set; }

        /// <summary>
        /// The unique key for the ALE object.
        /// </summary>
        [JsonProperty(PropertyName = "patientAppALEId")]
        public string PatientAppALEId { get; set; } = $"{Guid.NewGuid()}{ServiceUtil.Get<IConfiguration>().ApplicationJurisdiction}";

        /// <summary>
        /// The OS local time.
        /// </summary>
        [JsonProperty(PropertyName = "appTime")]
        public long AppTime { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// Property initializers run before this body and before any derived constructor body, so
        /// every new event, including one built by deserialization, resolves IConfiguration and
        /// gets a new key and AppTime. Deserialized values then overwrite them. The key is a
        /// 36-character GUID followed directly by the jurisdiction, with no separator.
        /// </summary>
        protected AppLifeEvent()
        {
        }
    }
}
