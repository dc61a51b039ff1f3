/*
 * Holds app-wide Bluetooth timing, retry and throughput settings that Newtonsoft.Json maps to and
 * from camelCase keys; unset integers stay 0 and the payload string stays null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cytebex.Platform.IMD.Data;

public class AppBluetoothConfig
{
    [JsonProperty("reconnectTimeout")]
    public int ReconnectTimeout { get; set; }

    [JsonProperty("defaultWriteTimeout")]
    public int DefaultWriteTimeout { get; set; }

    [JsonProperty("defaultReadTimeout")]
    public int DefaultReadTimeout { get; set; }

    [JsonProperty("minBytePerSecond")]
    public int MinBytePerSecond { get; set; }

    [JsonProperty("commandRetryDelay")]
    public int CommandRetryDelay { get; set; }

    [JsonProperty("maxCommandRetries")]
    public int MaxCommandRetries { get; set; }

    [JsonProperty("serviceAppConfirmationTime")]
    public int ServiceAppConfirmationTime { get; set; }

    [JsonProperty("bleSessionConfirmationPayload")]
    public string? BleSessionConfirmationPayload { get; set; }

    /// <summary>
    /// Prints the runtime type name, '=', then all properties as single-line JSON under their JSON
    /// keys, so a null payload shows as null.
    /// </summary>
    public override string ToString()
    {
        return $"{GetType()}={JObject.FromObject(this).ToString(Formatting.None)}";
    }
}
