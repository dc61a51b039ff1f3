/*
 * JSON content object whose only field is the fixed type "sessionRecordPayload".
 */
using Newtonsoft.Json;

namespace Cytebex.Shared.SessionRecordService.Data
{
    public class SessionRecordPayloadWrapperContent
    {
        [JsonProperty(PropertyName = "type")]
        public string Type => "sessionRecordPayload";
    }
}
