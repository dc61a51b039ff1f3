using Newtonsoft.Json;

namespace Cytebex.Platform.Data
{
    /// <summary>
    /// Platform settings that the cloud may change: the reachability check and the general HTTP request limits
    /// </summary>
    public class RemotePlatformConfigData
    {
        /// <summary>Delay before the first retry of the reachability check (ms), doubled at each retry</summary>
        [JsonProperty(PropertyName = "connectivityCheckInitialDelay")]
        public long ConnectivityCheckInitialDelay { get; set; } = 1000;

        /// <summary>Number of reachability checks; -1 retries forever</summary>
        [JsonProperty(PropertyName = "connectivityCheckRetryCount")]
        public long? ConnectivityCheckRetryCount { get; set; } = 3;

        [JsonProperty(PropertyName = "connectivityCheckURI")]
        public string ConnectivityCheckURI { get; set; } = Configuration.Configuration.DefaultConnectivityCheckURI;

        /// <summary>Timeout of one reachability check (s)</summary>
        [JsonProperty(PropertyName = "connectivityCheckTimeout")]
        public int? ConnectivityCheckTimeout { get; set; } = Configuration.Configuration.DefaultConnectivityCheckTimeout;

        /// <summary>Timeout of a general HTTP request (s)</summary>
        [JsonProperty(PropertyName = "generalHttpRequestTimeout")]
        public int? GeneralHttpRequestTimeout { get; set; } = 30;

        [JsonProperty(PropertyName = "generalHttpRequestRetryCount")]
        public int? GeneralHttpRequestRetryCount { get; set; } = 3;
    }
}
