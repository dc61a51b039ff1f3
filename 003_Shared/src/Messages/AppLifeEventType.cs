/*
 * Maps only the JSON "type" field of an app life event.
 */
using Newtonsoft.Json;

namespace Cytebex.Shared.IoTService.Messages
{
    public class AppLifeEventType : IAppLifeEventType
    {
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }
    }
}
