/*
 * Maps a JSON status object: allScriptsCompleted as one overall flag and scripts as a map from
 * string keys to booleans.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cytebex.Platform.IMD.Workflow.Json
{
    public class DimScriptsExecutionStatus
    {
        [JsonProperty(PropertyName = "allScriptsCompleted")]
        public bool AllScriptsCompleted
        { get; set; }

        [JsonProperty(PropertyName = "scripts")]
        public Dictionary<string, bool> ScriptExecutionStatus
        { get; set; }
    }
}
