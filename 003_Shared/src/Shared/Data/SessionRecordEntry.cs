/*
 * Persisted record of one session record file and its send state. SessionRecordDAO stores these in
 * a list, finds them by exact RecordId, and replaces an entry on Insert.
 */
using System;
using Newtonsoft.Json;

namespace Cytebex.Shared.SessionRecordService.Data
{
    /// <summary>Serializable SessionRecordEntry class holds chunk sequence and data in a JSON payload</summary>
    public class SessionRecordEntry
    {
        [JsonProperty(PropertyName = "workflowId")]
        public int WorkflowId { get; set; }

        [JsonProperty(PropertyName = "recordId")]
        public string RecordId { get; set; }

        [JsonProperty(PropertyName = "fileName")]
        public string FileName { get; set; }

        [JsonProperty(PropertyName = "filePath")]
        public string FilePath { get; set; }

        [JsonProperty(PropertyName = "timestamp")]
        public DateTimeOffset Timestamp { get; set; }

        /// <summary>
        /// A null value means the entry was never sent.
        /// SessionRecordDAO.GetAllPendingSessionRecordEntries picks entries that are ReadyToSend
        /// and either null here or last sent more than 24 hours ago.
        /// </summary>
        [JsonProperty(PropertyName = "lastSentTimestamp")]
        public DateTimeOffset? LastSentTimestamp { get; set; }

        [JsonProperty(PropertyName = "readyToSend")]
        public bool ReadyToSend { get; set; }

        public override string ToString()
        {
            // Lists every field, including FilePath, in one line.
            return $"SessionRecordEntry [WorkflowId={WorkflowId} RecordId={RecordId} FileName={FileName} FilePath={FilePath} Timestamp={Timestamp} LastSentTimeStamp={LastSentTimestamp} ReadyToSend={ReadyToSend}]";
        }
    }
}
