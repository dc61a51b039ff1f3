/*
 * Describes one step of a device interaction script as mapped by Newtonsoft.Json; cmdType names
 * the kind of step using one of the string constants, and the other fields are optional
 * parameters. Fields missing from the JSON keep their C# defaults of null strings, zero integers
 * and false flags, except the two initialised below.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cytebex.Platform.IMD.Workflow.Json
{
    public class Instruction
    {
        /// <summary>
        /// Possible cmdType values; the JSON must carry the string value, not the constant name.
        /// </summary>
        public const string StandardCmdType = "Standard";
        public const string GetObjectsFromAttributeCmdType = "GetObjectsFromAttribute";
        public const string GetObjectsFromEachAttributeInListCmdType = "GetObjectsFromEachAttributeInList";
        public const string SetStoredCmdType = "SetStored";
        public const string SetAttributeForEachObjectInListCmdType = "SetAttribruteForEachObjectInList";
        
        public const string GetClockAttributeCmdType = "GetClockAttribute";
        public const string StartBatchCmdType = "StartBatch";
        public const string CommitBatchCmdType = "CommitBatch";
        public const string SessionRecordDataSetNameCmdType = "SessionRecordDataSetName";
        public const string WorkflowSuccessCmdType = "WorkflowSuccess";
        public const string CommentCmdType = "Comment";
        public const string FailureHandlingCmdType = "FailureHandling";

        [JsonProperty(PropertyName = "comment")]
        public string Comment { get; set; }

        [JsonProperty(PropertyName = "cmdType")]
        public string CmdType { get; set; } = StandardCmdType;

        [JsonProperty(PropertyName = "requestType")]
        public string RequestType { get; set; }

        [JsonProperty(PropertyName = "payload")]
        public string Payload { get; set; }

        [JsonProperty(PropertyName = "headerLabel")]
        public string HeaderLabel { get; set; }

        [JsonProperty(PropertyName = "singleEntrySize")]
        public int SingleEntrySize { get; set; }

        [JsonProperty(PropertyName = "abortLastCmdOnFailure")]
        public bool AbortLastCmdOnFailure { get; set; } = true;

        [JsonProperty(PropertyName = "allowUndefined")]
        public bool AllowUndefined { get; set; }

        [JsonProperty(PropertyName = "readTimeout")]
        public int ReadTimeout { get; set; }

        [JsonProperty(PropertyName = "shouldCheckLastCmdOnFailure")]
        public bool ShouldCheckLastCmdOnFailure { get; set; }

        public override string ToString()
        {
            // Serialises all properties, nulls included, into indented JSON via JObject.
            return JObject.FromObject(this).ToString();
        }
    }
}
