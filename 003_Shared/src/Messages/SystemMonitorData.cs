using Cytebex.Core.Logging;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Cytebex.Shared.IoTService.Messages
{
    /// <summary>
    /// Occurs per Day for the system monitor.
    /// </summary>
    public class SystemMonitorData : AppLifeEvent
    {
        /// <summary>
        /// Sizes and usage are MB as doubles. DaoData is a string, so its serialized content is
        /// nested as an escaped string, not a JSON object.
        /// </summary>
        public SystemMonitorData()
        {
            Log.Verify(LogEnum.C0771, args: new object[] { Type, AppTime });
        }

        /// <summary>
        /// Wire value of "type". The foreground and background timestamp lists are independent and
        /// need not be the same length.
        /// </summary>
        public override string Type => "systemMonitorData";

        /// <summary>
        /// The serialized instance of daoData.
        /// </summary>
        [JsonProperty(PropertyName = "daoData")]
        public string DaoData { get; set; }

        /// <summary>
        /// The cellular data usage this week in MB.
        /// </summary>
        [JsonProperty(PropertyName = "cellularDataUsageWeek")]
        public double CellularDataUsageWeek { get; set; }

        /// <summary>
        /// The cellular data usage in the past 24 hours in MB.
        /// </summary>
        [JsonProperty(PropertyName = "cellularDataUsage24Hours")]
        public double CellularDataUsage24Hours { get; set; }

        /// <summary>
        /// The wifi data usage this week in MB.
        /// </summary>
        [JsonProperty(PropertyName = "wifiDataUsageWeek")]
        public double WifiDataUsageWeek { get; set; }

        /// <summary>
        /// The wifi data usage in the past 24 hours in MB.
        /// </summary>
        [JsonProperty(PropertyName = "wifiDataUsage24Hours")]
        public double WifiDataUsage24Hours { get; set; }

        /// <summary>
        /// The disk space used by the app in MB.
        /// </summary>
        [JsonProperty(PropertyName = "documentDirectorySize")]
        public double DocumentDirectorySize { get; set; }

        /// <summary>
        /// The collection of available disk space on the device in MB.
        /// </summary>
        [JsonProperty(PropertyName = "availableDiskSpace")]
        public double AvailableDiskSpace { get; set; }

        /// <summary>
        /// The collection of epoch timestamps describing when the app was foregrounded this day.
        /// </summary>
        [JsonProperty(PropertyName = "appForegroundedTimestamps")]
        public List<long> AppForegroundedTimestamps { get; set; }

        /// <summary>
        /// The collection of epoch timestamps describing when the app was backgrounded this day.
        /// </summary>
        [JsonProperty(PropertyName = "appBackgroundedTimestamps")]
        public List<long> AppBackgroundedTimestamps { get; set; }
    }
}
