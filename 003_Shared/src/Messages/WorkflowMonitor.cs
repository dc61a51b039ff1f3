using Cytebex.Core.Logging;
using Cytebex.Platform.IMD.Communication;
using Newtonsoft.Json;
using System;

namespace Cytebex.Shared.IoTService.Messages
{
    /// <summary>
    /// BLE statistics nested in WorkflowMonitor. Nullable durations and times are left null when
    /// the source reports no value.
    /// </summary>
    public class BlePerformance
    {
        /// <summary>
        /// Used for deserialization. Nullable fields stay null and counts stay 0.
        /// </summary>
        public BlePerformance()
        {
        }

        /// <summary>
        /// performanceData must not be null. discoveryDuration may be null, and then
        /// DiscoveryDuration stays null.
        /// </summary>
        public BlePerformance(PerformanceData performanceData, TimeSpan? discoveryDuration)
        {
            AvgReadSpeed = performanceData.AvgReadSpeed;
            AvgWriteSpeed = performanceData.AvgWriteSpeed;
            // -1 marks an unrecorded value in PerformanceData. Mapping it to null keeps -1 out of
            // the JSON.
            if (performanceData.ConnectDuration != -1L)
            {
                ConnectDuration = performanceData.ConnectDuration;
            }
            if (discoveryDuration != null)
            {
                // The cast truncates fractional milliseconds, for example 2.5 s becomes 2500 and
                // 1.9 ms becomes 1.
                DiscoveryDuration = (long)discoveryDuration.Value.TotalMilliseconds;
            }
            // Speeds and counts are copied as is, with no -1 check.
            MaxReadSpeed = performanceData.MaxReadSpeed;
            MaxWriteSpeed = performanceData.MaxWriteSpeed;
            MinReadSpeed = performanceData.MinReadSpeed;
            MinWriteSpeed = performanceData.MinWriteSpeed;
            ReadFailureCount = performanceData.ReadFailureCount;
            ReadSuccessCount = performanceData.ReadSuccessCount;
            // Session times use the same -1 marker and are checked one by one, so any mix of set
            // and null fields is possible.
            if (performanceData.SessionDuration != -1L)
            {
                SessionDuration = performanceData.SessionDuration;
            }
            if (performanceData.SessionEndTime != -1L)
            {
                SessionEndTime = performanceData.SessionEndTime;
            }
            if (performanceData.SessionStartTime != -1L)
            {
                SessionStartTime = performanceData.SessionStartTime;
            }
            // TotalFailures is not copied, because it is computed from the two failure counts, for
            // example 2 write + 3 read = 5.
            TelemetryBreaks = performanceData.TelemetryBreaks;
            TotalBytesRead = performanceData.TotalBytesRead;
            TotalBytesWritten = performanceData.TotalBytesWritten;
            WriteFailureCount = performanceData.WriteFailureCount;
            WriteSuccessCount = performanceData.WriteSuccessCount;
        }

        /// <summary>
        /// How long the phone took to discover the IMD.
        /// </summary>
        [JsonProperty(PropertyName = "discoveryDuration")]
        public long? DiscoveryDuration { get; set; }

        /// <summary>
        /// How long the phone took to connect to the IMD.
        /// </summary>
        [JsonProperty(PropertyName = "connectDuration")]
        public long? ConnectDuration { get; set; }

        /// <summary>
        /// Start time of the session.
        /// </summary>
        [JsonProperty(PropertyName = "sessionStartTime")]
        public long? SessionStartTime { get; set; }

        /// <summary>
        /// End time of the session.
        /// </summary>
        [JsonProperty(PropertyName = "sessionEndTime")]
        public long? SessionEndTime { get; set; }

        /// <summary>
        /// Duration of the session.
        /// </summary>
        [JsonProperty(PropertyName = "sessionDuration")]
        public long? SessionDuration { get; set; }

        /// <summary>
        /// Telemetry breaks due to lack of new telemetry.
        /// </summary>
        [JsonProperty(PropertyName = "telemetryBreaks")]
        public int TelemetryBreaks { get; set; }

        /// <summary>
        /// Number of successful write attempts.
        /// </summary>
        [JsonProperty(PropertyName = "writeSuccessCount")]
        public int WriteSuccessCount { get; set; }

        /// <summary>
        /// Number of failed write attempts.
        /// </summary>
        [JsonProperty(PropertyName = "writeFailureCount")]
        public int WriteFailureCount { get; set; }
        
        /// <summary>
        /// Number of successful read attempts.
        /// </summary>
        [JsonProperty(PropertyName = "readSuccessCount")]
        public int ReadSuccessCount { get; set; }

        /// <summary>
        /// Number of failed read attempts.
        /// </summary>
        [JsonProperty(PropertyName = "readFailureCount")]
        public int ReadFailureCount { get; set; }

        /// <summary>
        /// Combined number of failures.
        /// </summary>
        [JsonProperty(PropertyName = "totalFailures")]
        public int TotalFailures => WriteFailureCount + ReadFailureCount;

        /// <summary>
        /// Number of bytes written.
        /// </summary>
        [JsonProperty(PropertyName = "totalBytesWritten")]
        public int TotalBytesWritten { get; set; }
        
        /// <summary>
        /// Number of bytes read.
        /// </summary>
        [JsonProperty(PropertyName = "totalBytesRead")]
        public int TotalBytesRead 
        { 
            get; 
            set;
        }

        /// <summary>
        /// Minimum write speed.
        /// </summary>
        [JsonProperty(PropertyName = "minWriteSpeed")]
        public double MinWriteSpeed { get; set; }

        /// <summary>
        /// Average write speed.
        /// </summary>
        [JsonProperty(PropertyName = "avgWriteSpeed")]
        public double AvgWriteSpeed { get; set; }

        /// <summary>
        /// Maximum write speed.
        /// </summary>
        [JsonProperty(PropertyName = "maxWriteSpeed")]
        public double MaxWriteSpeed { get; set; }

        /// <summary>
        /// Minimum read speed.
        /// </summary>
        [JsonProperty(PropertyName = "minReadSpeed")]
        public double MinReadSpeed { get; set; }

        /// <summary>
        /// Average read speed.
        /// </summary>
        [JsonProperty(PropertyName = "avgReadSpeed")]
        public double AvgReadSpeed { get; set; }

        /// <summary>
        /// Maximum read speed.
        /// </summary>
        [JsonProperty(PropertyName = "maxReadSpeed")]
        public double MaxReadSpeed { get; set; }
    }

    /// <summary>
    /// Sent after a specfic numbered workflow has completed and the connection to the IMD has ceased.
    /// </summary>
    public class WorkflowMonitor : AppLifeEvent
    {
        /// <summary>
        /// Logs before WorkflowId or BlePerformance is set.
        /// </summary>
        public WorkflowMonitor()
        {
            Log.Verify(LogEnum.C0771, args: new object[] { Type, AppTime });
        }

        /// <summary>
        /// Wire value of "type". WorkflowStatusForeignkey links this event to a WorkflowStatus by
        /// that event's RecordId.
        /// </summary>
        public override string Type => "workflowMonitor";

        /// <summary>
        /// Represents the id of the workflow process (ex: 30313 - ‘DownloadData’).
        /// </summary>
        [JsonProperty(PropertyName = "workflowId")]
        public int WorkflowId { get; set; }

        /// <summary>
        /// Represents BLE performance data.
        /// </summary>
        [JsonProperty(PropertyName = "blePerformance")]
        public BlePerformance BlePerformance { get; set; }

        /// <summary>
        /// Represents the primary key of the WorkflowStatus ALE recordId.
        /// </summary>
        [JsonProperty(PropertyName = "workflowStatusForeignkey")]
        public string WorkflowStatusForeignkey { get; set; }

        /// <summary>
        /// Indicates connection mode.
        /// </summary>
        [JsonProperty(PropertyName = "connectivityMode")]
        public string ConnectivityMode { get; set; }
    }
}
