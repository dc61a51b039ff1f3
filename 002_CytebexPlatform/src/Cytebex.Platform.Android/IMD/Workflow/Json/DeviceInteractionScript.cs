/*
 * Holds a device interaction script as read from or written to JSON by Newtonsoft.Json;
 * deserialising fails unless id, dimVersion, contentVersion and instructions are all present.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cytebex.Platform.IMD.Workflow.Json
{
    public class DeviceInteractionScript
    {
        [JsonProperty(PropertyName = "id", Required = Required.Always)]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "dimVersion", Required = Required.Always)]
        public string DimVersion { get; set; }

        [JsonProperty(PropertyName = "contentVersion", Required = Required.Always)]
        public int ContentVersion { get; set; } = 1;
        
        [JsonProperty(PropertyName = "instructions", Required = Required.Always)]
        public IEnumerable<Instruction> Instructions { get; set; }
        
        /// <summary>
        /// Starts with an empty list so a script built in code serialises instructions as an empty
        /// array, not null.
        /// </summary>
        public DeviceInteractionScript()
        {
            Instructions = new List<Instruction>();
        }

        public override string ToString()
        {
            return JObject.FromObject(this).ToString();
        }
    }
}
